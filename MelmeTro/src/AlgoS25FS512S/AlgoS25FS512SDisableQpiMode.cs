using System;
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;

namespace MelmeTro.AlgoS25FS512S
{
    /// <summary>
    /// Switches the device back to SPI, which the single-line register and SSR commands need.
    /// </summary>
    [Serializable]
    public class AlgoS25FS512SDisableQpiMode : IRun
    {
        private readonly AlgoS25FS512SData _dataHelper;

        public string Name => "Disable QPI Mode";

        public bool Enabled { get; set; }

        public AlgoS25FS512SDisableQpiMode(AlgoS25FS512SData dataHelper)
        {
            _dataHelper = dataHelper;
            Enabled = true;
        }

        public void Run()
        {
            _dataHelper.DisableQpiMode();
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }
    }
}
