/*
 * Writes, checks or logs the four one-time-programmable lock bytes at addresses 0x10 to 0x13 of
 * the secure silicon region, chosen by the job operation in the shared settings. Run programs and
 * then verifies, verifies alone, or reads and logs. Every read fetches all four bytes in one call,
 * so ResponseData indices 0 to 3 match addresses 0x10 to 0x13. Expected values come from
 * OtpLockBits0X10 to OtpLockBits0X13 in the reference settings, cast to byte. Validate replaces
 * the Enabled value set by the constructor with the settings flag. A failed check or write throws
 * ViperException with VerifyError or ProgramError.
 */
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using System;
using System.Collections.ObjectModel;
using System.Threading;
using ViperExceptions;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Driver.SpecialFeature;
using MelmeTro.AlgoS25FS512S;

namespace MelmeTro.AlgoS25FS512S
{
    [Serializable]
    public class AlgoS25FS512SSsrLockBits : IRun, IOperation
    {
        #region Private fields
        /// <summary>
        /// Device interface that carries every read and write this class makes.
        /// </summary>
        private IAlgoFpgaV04 _api;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        /// <summary>
        /// Shared settings. JobOperation picks the branch in Run, Support4ByteAddressing shapes
        /// each command array, and Ref.SecureSiliconRegion supplies the four expected lock bytes
        /// and the enable flag that Validate reads.
        /// </summary>
        AlgoS25FS512SAlgorithmSettings _parms;

        public bool Optional
        {
            get { return true; }
        }

        public string Name
        {
            get { return "Secure Silicon Region Settings"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        public bool RunSerial
        {
            get { return false; }
        }

        /// <summary>
        /// Starts as true in the constructor. Once Validate has run, it follows
        /// SsrLockBitProgrammingEnabled.
        /// </summary>
        public bool Enabled { get; set; }


        public AlgoS25FS512SSsrLockBits(IAlgoFpgaV04 api, AlgoS25FS512SAlgorithmSettings algoParameter)
        {
            _api = api;
            _parms = algoParameter;
            Enabled = true;
        }

        #endregion

        #region Methods
        /// <summary>
        /// A program is followed by a verify, so a write that reports success but leaves different
        /// bytes still fails with VerifyError. An operation value that matches no case falls
        /// through the switch and does nothing.
        /// </summary>
        public void Run()
        {
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    ProgramLockBytes();
                    VerifyLockBytes();
                    break;
                case JobOperation.Verify:
                    VerifyLockBytes();
                    break;
                // A read only logs the current lock bytes and never fails on their value, so a
                // partly locked device still passes this step.
                case JobOperation.Read:
                    // Uses the same read command as VerifyLockBytes. ResponseData must hold at
                    // least four entries for the logging below.
                    byte[] cmdArray = AlgoS25FS512SData.GetCommandByteArray(0x4B, 0x10, _parms.Support4ByteAddressing, true);
                    apiResponseDetails responseDetails = _api.ReadSpecialMemory(cmdArray, 4, 4, 8, 1);
                    // {1:X} prints the byte without padding, so a value of 0x05 is logged as "5"
                    // after the literal "0x:".
                    Logger.Info("Lock byte value at address 0x{0:X} - 0x:{1:X}", (byte)0x10, responseDetails.ResponseData[0]);
                    Logger.Info("Lock byte value at address 0x{0:X} - 0x:{1:X}", (byte)0x11, responseDetails.ResponseData[1]);
                    Logger.Info("Lock byte value at address 0x{0:X} - 0x:{1:X}", (byte)0x12, responseDetails.ResponseData[2]);
                    Logger.Info("Lock byte value at address 0x{0:X} - 0x:{1:X}", (byte)0x13, responseDetails.ResponseData[3]);
                    break;
            }
        }

        private void VerifyLockBytes()
        {
            // Builds the read command with the last flag set to true, as the Read branch does.
            // ProgramLockBytes builds its command with false.
            byte[] cmdArray = AlgoS25FS512SData.GetCommandByteArray(0x4B, 0x10, _parms.Support4ByteAddressing, true);
            apiResponseDetails responseDetails = _api.ReadSpecialMemory(cmdArray, 4, 4, 8, 1);

            // Bytes are compared in address order and the first mismatch throws, so a later
            // mismatch is reported only once the earlier bytes match. Example: if 0xFF is expected
            // at 0x10 and 0xFE is read, the message is "Lock Byte at Address 0x10, Bit:[7-0] -
            // Expected:0xFF - Actual:0xFE".
            if (responseDetails.ResponseData[0] != (byte)_parms.Ref.SecureSiliconRegion.OtpLockBits0X10.Value)
            {
                throw new ViperException(ErrorCodes.VerifyError, string.Format("Lock Byte at Address 0x{0:X}, Bit:[7-0] - Expected:0x{1:X} - Actual:0x{2:X} ",
                    (byte)0x10, (byte)_parms.Ref.SecureSiliconRegion.OtpLockBits0X10.Value, responseDetails.ResponseData[0]));
            }
            if (responseDetails.ResponseData[1] != (byte)_parms.Ref.SecureSiliconRegion.OtpLockBits0X11.Value)
            {
                throw new ViperException(ErrorCodes.VerifyError, string.Format("Lock Byte at Address 0x{0:X}, Bit:[7-0] - Expected:0x{1:X} - Actual:0x{2:X} ",
                    (byte)0x11, (byte)_parms.Ref.SecureSiliconRegion.OtpLockBits0X11.Value, responseDetails.ResponseData[1]));
            }
            if (responseDetails.ResponseData[2] != (byte)_parms.Ref.SecureSiliconRegion.OtpLockBits0X12.Value)
            {
                throw new ViperException(ErrorCodes.VerifyError, string.Format("Lock Byte at Address 0x{0:X}, Bit:[7-0] - Expected:0x{1:X} - Actual:0x{2:X} ",
                    (byte)0x12, (byte)_parms.Ref.SecureSiliconRegion.OtpLockBits0X12.Value, responseDetails.ResponseData[2]));
            }
            if (responseDetails.ResponseData[3] != (byte)_parms.Ref.SecureSiliconRegion.OtpLockBits0X13.Value)
            {
                throw new ViperException(ErrorCodes.VerifyError, string.Format("Lock Byte at Address 0x{0:X}, Bit:[7-0] - Expected:0x{1:X} - Actual:0x{2:X} ",
                    (byte)0x13, (byte)_parms.Ref.SecureSiliconRegion.OtpLockBits0X13.Value, responseDetails.ResponseData[3]));
            }
        }

        /// <summary>
        /// Sends write enable, then writes all four expected lock bytes in one transfer starting at
        /// 0x10, in the same order that VerifyLockBytes compares them. The write-enable result is
        /// only printed to the console and does not stop the write.
        /// </summary>
        private void ProgramLockBytes()
        {
            uint cmdStatus;
            // Enable Write - Send Command 
            if (_api.SendCommand(out cmdStatus, 0x06))
            {
                Console.WriteLine("Write Enable Command Failed Status Value = {0}", cmdStatus);
            }

            //  Command : PROGRAM_OTP_ARRAY
            byte[] cmdArray = AlgoS25FS512SData.GetCommandByteArray(0x42, 0x10, _parms.Support4ByteAddressing, false);

            // Data to Program to the OTP_Array
            byte[] programLockBytes = { 
                    (byte)_parms.Ref.SecureSiliconRegion.OtpLockBits0X10.Value, 
                    (byte)_parms.Ref.SecureSiliconRegion.OtpLockBits0X11.Value, 
                    (byte)_parms.Ref.SecureSiliconRegion.OtpLockBits0X12.Value, 
                    (byte)_parms.Ref.SecureSiliconRegion.OtpLockBits0X13.Value };

            // A failed transfer throws ProgramError. The status is printed as eight hex digits, so
            // 0x1F appears as 0x0000001F.
            spiApiResponse respSpi = _api.WriteSpecialMemory(cmdArray, programLockBytes, 4, 8);
            if (respSpi.Fail)
            {
                // Failed
                throw new ViperException(ErrorCodes.ProgramError, string.Format(" Failed to write SSR Lock Bytes - Status:0x{0:X8} - {1}  ",
                    respSpi.ResponseValue, respSpi.ResponseString));
            }
        }
        #endregion
        #region
        /// <summary>
        /// Enables this operation when SSR lock bit programming is selected
        /// </summary>
        /// <param name="errors">List of errors to be filled. Empty if no errors.</param>
        /// <returns>true if there are validation errors. false otherwise.</returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // This is the only effect of Validate. It returns false and adds nothing to errors, so
            // validation never blocks the job, and a false setting turns this step off.
            Enabled = _parms.Ref.SecureSiliconRegion.SsrLockBitProgrammingEnabled;

            return false;
        }

        /// <summary>
        /// Validates SSR lock bit test settings
        /// </summary>
        /// <param name="errors">List of errors to be filled. Empty if no errors.</param>
        /// <returns>true if there are validation errors. false otherwise.</returns>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            // No test checks are done here; returning false reports no errors.
            return false;
        }


        /// <summary>
        /// GetData
        /// </summary>
        /// <param name="dat">byte[]</param>
        /// <returns>null</returns>
        public byte[] GetData(byte[] dat)
        {
            // The data and message hooks carry nothing for this operation and return null whatever
            // the input.
            return null;
        }

        /// <summary>
        /// PutData
        /// </summary>
        /// <param name="dat">byte[]</param>
        /// <returns>null</returns>
        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Get
        /// </summary>
        /// <param name="msg">string</param>
        /// <returns>null</returns>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// Put
        /// </summary>
        /// <param name="cmd">string</param>
        /// <returns>null</returns>
        public string Put(string cmd)
        {
            return null;
        }
        #endregion
    }
}
