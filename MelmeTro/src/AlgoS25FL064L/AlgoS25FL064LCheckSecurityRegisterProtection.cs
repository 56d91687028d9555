/*
 * Rejects a job when a Security Register chosen for programming is already locked. Run reads
 * Status Register 2 once and compares bits 2 through 5 of that byte with the same bits of the OTP
 * data flags from the shared settings. It only reads the device, and it throws a verify failure on
 * the first bit that is set in both values.
 */
using System;
using AlgoApi;
using MelmeTro.AlgoS25FL064L;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace MelmeTro.AlgoS25FL064L
{
    [Serializable]
    public class AlgoS25FL064LCheckSecurityRegisterProtection : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private IAlgoFpgaV04 _api;
        private AlgoS25FL064LAlgorithmSettings _parms;

        public bool Optional => false;
        public string Name => "Check Security Register Protection";
        public bool ModifiesDevice => false;
        public bool RunSerial => false;
        public bool Enabled { get; set; }
        

        public AlgoS25FL064LCheckSecurityRegisterProtection(IAlgoFpgaV04 apiV04, AlgoS25FL064LAlgorithmSettings parameter)
        {
            _api = apiV04;
            _parms = parameter;
            Enabled = true;
        }

        /// <summary>
        ///     Check if any programming enabled Security Register is already protected
        /// </summary>
        public void Run()
        {
            // These flags are compared bit for bit against Status Register 2, so both values must
            // use bits 2 to 5 for the same registers.
            var otp = _parms.Ref.OtpDataFlags;

            var cmd_srp2 = new SQspiCommandParameters("Read Status Register 2", 0x35, 1, 0, 1, 0, 0, 0);
            _api.ReadDataFifo(cmd_srp2, 0, 1, 1, out var srp2);

            // Over four passes the mask takes the values 0x04, 0x08, 0x10 and 0x20, covering bits
            // 2 to 5, the same bits as the 0x3C mask in the message. For example, otp 0x08 with
            // status 0x0C matches on the second pass and throws, while otp 0x30 with status 0x0C
            // passes all four.
            byte flag = 0x4;
            for (int i = 0; i < 4; i++)
            {
                if ((otp & flag) != 0 && (srp2[0] & flag) != 0)
                    throw new ViperException(ErrorCodes.VerifyFail, string.Format("One or more programming enabled Security Register is already protected" + 
                        " - Programming enabled Security Register: 0x{0:X2} - LB 3-0: 0x{1:X2} ", otp, (srp2[0] & 0x3C) ));

                flag <<= 1;
            }
        }

        /// <summary>
        /// Adds no errors and returns false; the other operations return true only when they have
        /// added an error.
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
