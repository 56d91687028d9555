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

        public bool Optional => true;

        public string Name => "Disable QPI Mode";

        public bool ModifiesDevice => false;

        public bool RunSerial => false;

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

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] data)
        {
            return null;
        }

        public byte[] PutData(byte[] data)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }
    }
}
