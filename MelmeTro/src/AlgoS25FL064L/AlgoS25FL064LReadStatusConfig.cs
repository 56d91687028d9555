/*
 * Reads the status register and configuration registers 1, 2 and 3 from the device, logs each
 * value, and stores each one in the shared settings' Ref as VerifyStatusReg and VerifyConfigReg1
 * to VerifyConfigReg3. The register setup step's Verify case compares its configured bytes against
 * these stored values, so this step has to run before it in a verify job. It sends only read
 * commands, and its Validate and Test report no errors.
 */
using AlgoApi;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;

namespace MelmeTro.AlgoS25FL064L
{
    [Serializable()]
    public class AlgoS25FL064LReadStatusConfig : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoFpgaV04 _api;
        private AlgoS25FL064LAlgorithmSettings _parms;

        #region Implementation of IRun
        public bool Optional => true;
        public string Name => "Read Status and Configuration Registers";
        public bool ModifiesDevice => true;
        public bool RunSerial => false;
        public bool Enabled { get; set; }
        #endregion


        public AlgoS25FL064LReadStatusConfig(IAlgoFpgaV04 api, AlgoS25FL064LAlgorithmSettings algoParameter)
        {
            _api = api;
            _parms = algoParameter;
            Enabled = true;
        }


        #region IRun Members
        public void Run()
        {
            // Each command reads one byte with no address, and only the first byte of each
            // returned array is used.
            SQspiCommandParameters rStatusCmd = new SQspiCommandParameters("Read Status Register", 0x05, 1, 0, 1, 0, 0, 0);
            SQspiCommandParameters rConfigCmd1 = new SQspiCommandParameters("Read Configuration Register 1", 0x35, 1, 0, 1, 0, 0, 0);
            SQspiCommandParameters rConfigCmd2 = new SQspiCommandParameters("Read Configuration Register 2", 0x15, 1, 0, 1, 0, 0, 0);
            SQspiCommandParameters rConfigCmd3 = new SQspiCommandParameters("Read Configuration Register 3", 0x33, 1, 0, 1, 0, 0, 0);

            _api.ReadDataFifo(rStatusCmd, 0, 1, 1, out byte[] statusReg);
            _api.ReadDataFifo(rConfigCmd1, 0, 1, 1, out byte[] config1Reg);
            _api.ReadDataFifo(rConfigCmd2, 0, 1, 1, out byte[] config2Reg);

            // when power up QPI mode is enabled, read back of config2 register won't have it set
            if (_parms.Ref.QpiPowerUp)
                config2Reg[0] |= 0x08;

            _api.ReadDataFifo(rConfigCmd3, 0, 1, 1, out byte[] config3Reg);

            Logger.Info($"Read - Status Register: 0x{statusReg[0]:X2}");
            Logger.Info($"Read - Configuration Register 1: 0x{config1Reg[0]:X2}");
            Logger.Info($"Read - Configuration Register 2: 0x{config2Reg[0]:X2}");
            Logger.Info($"Read - Configuration Register 3: 0x{config3Reg[0]:X2}");

            // Overwrites the Ref values on every run. Ref is reached through the shared settings
            // object, which is how the register setup step sees these values as the device's
            // actual contents.
            _parms.Ref.VerifyStatusReg = statusReg[0];
            _parms.Ref.VerifyConfigReg1 = config1Reg[0];
            _parms.Ref.VerifyConfigReg2 = config2Reg[0];
            _parms.Ref.VerifyConfigReg3 = config3Reg[0];
        }
        #endregion

        #region IOperation Members
        /// <summary>
        /// Has nothing to check, so it adds no errors and returns false.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }
        #endregion

        public byte[] GetData(byte[] dat) { return null; }
        public byte[] PutData(byte[] dat) { return null; }
        public string Get(string msg) { return null; }
        public string Put(string cmd) { return null; }
    }
}
