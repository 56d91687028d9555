/*
 * Writes, verifies or reads the one-byte Data Learning Register, chosen by the job operation in
 * the shared settings. Program writes DLReg and then reads it back through VerifyRegister. Verify
 * only reads the register back and compares it. Read copies the device value into DLReg, so the
 * configurable property reflects the device. Any other job operation matches no case and does
 * nothing.
 */
using System;
using AlgoApi;
using MelmeTro.AlgoS25FL064L;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System.Runtime.InteropServices;
using ViperExceptions;

namespace MelmeTro.AlgoS25FL064L
{
    [Serializable]
    public class AlgoS25FL064LDataLearningRegister: IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private IAlgoFpgaV04 _api;
        private AlgoS25FL064LAlgorithmSettings _parms;

        public bool Optional => true;
        public string Name => "Device Register Setup";
        public bool ModifiesDevice => true;
        public bool RunSerial => false;
        public bool Enabled { get; set; }

        /// <summary>
        /// Program sends this value and Verify compares against it; Read overwrites it with the
        /// device byte. The constructor starts it at 0.
        /// </summary>
        [Configurable(name: "Data Learning Register (Bit: 7-0)", 
            access: ConfigurationAccess.DEVICE | ConfigurationAccess.WRITEONLY, 
            note: "See Notes for more info... ", 
            presentation:ConfigurationPresentation.Hexadecimal)]
        public byte DLReg { get; set; }

        public AlgoS25FL064LDataLearningRegister(IAlgoFpgaV04 api, AlgoS25FL064LAlgorithmSettings algoParameter)
        {
            _api = api;
            _parms = algoParameter;
            DLReg = 0;
            Enabled = true;
        }

        /// <summary>
        ///     Setup and Read Data Learning Register
        /// </summary>
        public void Run()
        {
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    var writeCommand = new SQspiCommandParameters("Write Data Learning Register", 0x43, 1, 0, 1, 0, 0, 0,5,6, 0xFFFFFFFE,0, 0xFFFFFFFF);
                    // The payload is the single DLReg byte; the failure message includes the
                    // status value and text from the response.
                    var ret = _api.WriteCmdFifoData(writeCommand, 0, new byte[] { DLReg });
                    if (ret.Fail)
                        throw new ViperException(ErrorCodes.FpgaFail, string.Format(" Failed to Write Data Learning Register - Status:0x{0:X8} - {1}  ", ret.ResponseValue, ret.ResponseString));

                    // Reading back right after the write turns a write the device ignored into a
                    // verify failure instead of a silent pass.
                    VerifyRegister();
                    break;

                case JobOperation.Verify:
                    VerifyRegister();
                    break;
                 
                case JobOperation.Read:
                    var cmd = new SQspiCommandParameters("Read Data Learning Register", 0x41, 1, 0, 1, 0, 0, 1);
                    // Only the first returned byte is used: it is logged and then stored into
                    // DLReg, replacing the configured value.
                    if (_api.ReadDataFifo(cmd, 0, 1, 2, out var dlr).Fail)
                        throw new ViperException(ErrorCodes.ReadFail, string.Format("Fail to Read Data Learning Register"));
                    Logger.Info($"Read - Data Learning Register: 0x{dlr[0]:X2}");
                    DLReg = dlr[0];
                    break;
            }
        }

        /// <summary>
        /// Reads the register and throws a verify failure when its first byte differs from DLReg.
        /// For example, DLReg 0x34 with a device value of 0x30 reports Expected:0x34 Actual:0x30.
        /// </summary>
        private void VerifyRegister()
        {
            var cmd = new SQspiCommandParameters("Read Data Learning Register", 0x41, 1, 0, 1, 0, 0, 1);
            if (_api.ReadDataFifo(cmd, 0, 1, 2, out var v).Fail)
                throw new ViperException(ErrorCodes.ReadFail, string.Format("Fail to Read Data Learning Register"));
            if (v[0] != DLReg)
                throw new ViperException(ErrorCodes.VerifyFail, String.Format("Verify Error: Data Learning Register - Bit:[7-0] - Expected:0x{0:X2} - Actual:0x{1:X2} ", DLReg, v[0]));
        }

        /// <summary>
        /// Adds no errors and returns false, so this operation never blocks validation.
        /// </summary>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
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
