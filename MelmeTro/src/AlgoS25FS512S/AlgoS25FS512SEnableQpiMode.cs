using System;
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;

namespace MelmeTro.AlgoS25FS512S
{
    /// <summary>
    /// Switches the device into QPI, so that the main flash is accessed with 4-line commands.
    /// </summary>
    [Serializable]
    public class AlgoS25FS512SEnableQpiMode : IRun
    {
        private readonly AlgoS25FS512SData _dataHelper;

        public string Name => "Enable QPI Mode";

        public bool Enabled { get; set; }

        public AlgoS25FS512SEnableQpiMode(AlgoS25FS512SData dataHelper)
        {
            _dataHelper = dataHelper;
            Enabled = true;
        }

        public void Run()
        {
            _dataHelper.EnableQpiMode();
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }
    }
}
