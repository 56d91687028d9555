/*
 * Removes Individual Block Lock protection before programming. Run reads the IRP register. When
 * its password-mode bit is clear, it sends the password from the shared settings and confirms the
 * unlock through the Protection Register. Then, if bit 4 of the last byte read is set, it issues a
 * Global IBL Unlock. A failed FPGA call or a failed unlock check throws a ViperException and stops
 * the remaining steps.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using AlgoApi;
using MelmeTro.AlgoS25FL064L;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace MelmeTro.AlgoS25FL064L
{
    [Serializable]
    public class AlgoS25FL064LClearIbl: IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private IAlgoFpgaV04 _api;
        private AlgoS25FL064LAlgorithmSettings _parms;

        public bool Optional => false;
        public string Name => "Check Individual Block Lock Protection";
        public bool ModifiesDevice => false;
        public bool RunSerial => false;
        public bool Enabled { get; set; }


        public AlgoS25FL064LClearIbl(IAlgoFpgaV04 apiV04, AlgoS25FL064LAlgorithmSettings parameter)
        {
            _api = apiV04;
            _parms = parameter;
            Enabled = true;
        }

        /// <summary>
        ///     Clear Individual Block Lock Protection
        /// </summary>
        public void Run()
        {
            // The password comes from the shared settings, where the password operation's Validate
            // stores the configured value, so that Validate must have succeeded for the intended
            // password to be sent.
            var password = _parms.Ref.Password;

            var cmd_Cfg2 = new SQspiCommandParameters("Read Configuration Register 2", 0x15, 1, 0, 1, 0, 0, 0);
            if (_api.ReadDataFifo(cmd_Cfg2, 0, 1, 1, out var cfg2).Fail)
                throw new ViperException(ErrorCodes.ReadFail, string.Format("Fail to Read Configuration Register 2"));

            var cmd = new SQspiCommandParameters("Read IRP Register", 0x2B, 1, 1, 1, 0, 0, 1);
            if (_api.ReadDataFifo(cmd, 0, 1, 1, out var irp).Fail)
                throw new ViperException(ErrorCodes.ReadFail, string.Format("Fail to Read IRP Register"));
            
            // Check if password protection mode bit of IRP register is cleared
            if ((irp[0] & 0x4) == 0)
            {
                //Unlock Password
                cmd = new SQspiCommandParameters("Password Unlock", 0xEA, 1, 0, 1,0,0,0,5,6, 0xFFFFFFFE,0, 0xFFFFFFFF);
                // The configured bytes are reversed before sending, so the last array element goes
                // out first; for example, {0x01 … 0x08} is sent starting with 0x08. This matches
                // the reversal the password operation uses when it writes and reads the register.
                if (_api.WriteCmdFifoData(cmd, 0, password.Reverse().ToArray(), false).Fail)
                    throw new ViperException(ErrorCodes.FpgaFail, "Unlock Password Fail");
                
                //Verify Password unlock
                cmd = new SQspiCommandParameters("Protection Register Read", 0xA7, 1, 0, 1, 0, 0, 1);
                // irp is reused here, so from this point it holds the Protection Register byte
                // rather than the IRP byte.
                if (_api.ReadDataFifo(cmd, 0, 1,1,out irp).Fail)
                    throw new ViperException(ErrorCodes.ReadFail, string.Format("Fail to Read Protection Register"));
                // Bit 0 of the Protection Register must read 1 after the unlock; otherwise the run
                // stops before any IBL command.
                if ((irp[0] & 1) != 1)
                    throw new ViperException(ErrorCodes.VerifyFail, string.Format("Password Unlock Fails to Unprotect Security Register 2 and 3 and Pointer Region"));
            }

            // Skip if GBLK is not set
            if ((irp[0] & 0x10) == 0)
            {
                // Returning here skips the global unlock. The bit tested comes from the IRP byte
                // when the password branch was skipped, and from the Protection Register byte when
                // that branch ran.
                return;
            }

            // Unlock all IBL
            var cmd_GBLKU = new SQspiCommandParameters("Global IBL Unlock", 0x98, 1, 0, 0, 0, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
            // The unlock command carries no data bytes and asks for a status check, so a failure
            // reported in the response surfaces as Fail and throws.
            if (_api.WriteCmdFifoData(cmd_GBLKU, 0, new byte[] {}, checkStatus:true).Fail)
                throw new ViperException(ErrorCodes.FpgaFail, string.Format("Fail to Program Global IBL Unlock"));



        }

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
