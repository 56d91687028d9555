/*
 * Handles the lock bytes of the Secure Silicon Region at addresses 0x10 to 0x13. What it does
 * depends on the job operation: it can write all four bytes from the reference settings and read
 * them back to compare, only compare them, or only read and log them. The expected values come
 * from _parms.Ref.SecureSiliconRegionV04, whose SsrLockBitProgrammingEnabled flag Validate copies
 * into Enabled. Reads use command 0x4B and writes use 0x42, both built by
 * AlgoS25FLxxSData.GetCommandByteArray with the part's addressing width. Programming sends write
 * enable 0x06 first and clears the status register afterwards if the programming error bit is set.
 */
using System;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Driver.SpecialFeature;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ViperExceptions;
using MelmeTro.AlgoS25FL512S;

namespace MelmeTro.AlgoS25FLxxS
{
    [Serializable]
    public class AlgoS25FLxxSSsrLockBitsV04 : IRun
    {
        /// <summary>
        /// Used after programming to test and clear the programming error status bit.
        /// </summary>
        private AlgoS25FLxxSData _dataHelper;

        private IAlgoFpgaV04 _api;
        /// <summary>
        /// Supplies the job operation, the addressing width and, through Ref, the lock byte values
        /// to write and expect.
        /// </summary>
        private AlgoS25FL512SAlgorithmSettings _parms;

        /// <summary>
        /// Enabled starts true in the constructor, but Validate overwrites it from the region
        /// setting.
        /// </summary>
        public bool Optional { get { return true; } }
        public string Name { get { return @"Secure Silicon Region Settings"; } }
        public bool ModifiesDevice { get { return true; } }
        public bool RunSerial { get { return false; } }
        public bool Enabled { get; set; }

        public AlgoS25FLxxSSsrLockBitsV04(IAlgoFpgaV04 apiV04,
            AlgoS25FL512SAlgorithmSettings algoParameter,
            AlgoS25FLxxSData dataHelper)
        {
            _api = apiV04;
            _parms = algoParameter;
            _dataHelper = dataHelper;
            Enabled = true;
        }

        public void Run()
        {
            // Only Program, Verify and Read act; any other operation leaves the device untouched.
            // Program always verifies right after writing, so a byte that did not take surfaces as
            // a verification error.
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    ProgramLockBytes();
                    VerifyLockBytes();
                    break;
                case JobOperation.Verify:
                    VerifyLockBytes();
                    break;

                case JobOperation.Read:
                    var cmd = AlgoS25FLxxSData.GetCommandByteArray(0x4B, 0x10, _parms.Support4ByteAddressing, true);
                    // The second argument is the byte count, so four bytes come back in address
                    // order: ResponseData[0] is byte 0x10 and ResponseData[3] is byte 0x13.
                    var resp = _api.ReadSpecialMemory(cmd, 4, 4, 8, 1);
                    // Each byte is logged with its address; nothing is compared on this path.
                    Logger.Info("Lock byte value at address 0x{0:X} - 0x:{1:X}", 0x10, resp.ResponseData[0]);
                    Logger.Info("Lock byte value at address 0x{0:X} - 0x:{1:X}", 0x11, resp.ResponseData[1]);
                    Logger.Info("Lock byte value at address 0x{0:X} - 0x:{1:X}", 0x12, resp.ResponseData[2]);
                    Logger.Info("Lock byte value at address 0x{0:X} - 0x:{1:X}", 0x13, resp.ResponseData[3]);
                    return;
            }
        }
        /// <summary>
        /// Reads all four lock bytes in one call and compares each with its configured value,
        /// stopping at the first mismatch. For example, if 0x11 is configured as 0xFE but reads
        /// 0xFF, the error reports Expected:0xFE Actual:0xFF, and 0x12 and 0x13 are not checked.
        /// </summary>
        private void VerifyLockBytes()
        {
            var cmd = AlgoS25FLxxSData.GetCommandByteArray(0x4B, 0x10, _parms.Support4ByteAddressing, true);
            var resp = _api.ReadSpecialMemory(cmd, 4, 4, 8, 1);
            // The configured feature value is cast to byte, so only its low eight bits take part
            // in the comparison.
            if(resp.ResponseData[0] != (byte) _parms.Ref.SecureSiliconRegionV04.OtpLockBits0X10.Value)
            {
                throw new ViperException(ErrorCodes.ProgrammingVerificationError, 
                    string.Format("Lock Byte at Address 0x{0:X}, Bit:[7-0] - Expected:0x{1:X} - Actual:0x{2:X} ", 
                    0x10, (byte)_parms.Ref.SecureSiliconRegionV04.OtpLockBits0X10.Value, resp.ResponseData[0]));
            }

            if (resp.ResponseData[1] != (byte)_parms.Ref.SecureSiliconRegionV04.OtpLockBits0X11.Value)
            {
                throw new ViperException(ErrorCodes.ProgrammingVerificationError,
                    string.Format("Lock Byte at Address 0x{0:X}, Bit:[7-0] - Expected:0x{1:X} - Actual:0x{2:X} ",
                    0x11, (byte)_parms.Ref.SecureSiliconRegionV04.OtpLockBits0X11.Value, resp.ResponseData[1]));
            }

            if (resp.ResponseData[2] != (byte)_parms.Ref.SecureSiliconRegionV04.OtpLockBits0X12.Value)
            {
                throw new ViperException(ErrorCodes.ProgrammingVerificationError,
                    string.Format("Lock Byte at Address 0x{0:X}, Bit:[7-0] - Expected:0x{1:X} - Actual:0x{2:X} ",
                    0x12, (byte)_parms.Ref.SecureSiliconRegionV04.OtpLockBits0X12.Value, resp.ResponseData[2]));
            }

            if (resp.ResponseData[3] != (byte)_parms.Ref.SecureSiliconRegionV04.OtpLockBits0X13.Value)
            {
                throw new ViperException(ErrorCodes.ProgrammingVerificationError,
                    string.Format("Lock Byte at Address 0x{0:X}, Bit:[7-0] - Expected:0x{1:X} - Actual:0x{2:X} ",
                    0x13, (byte)_parms.Ref.SecureSiliconRegionV04.OtpLockBits0X13.Value, resp.ResponseData[3]));
            }

        }

        private void ProgramLockBytes()
        {
            uint response;

            // When SendCommand returns true, the status is only printed and programming still goes
            // ahead.
            if (_api.SendCommand(out response, 0x06))
            {
                Console.WriteLine("Write Enable Command Failed Status Value = {0}", response);
            }

            // A single 0x42 write at 0x10 sends the four bytes in the order 0x10 to 0x13, the same
            // layout that VerifyLockBytes reads back.
            var cmd = AlgoS25FLxxSData.GetCommandByteArray(0x42, 0x10, _parms.Support4ByteAddressing);
            _api.WriteSpecialMemory(cmd,
                                    new byte[] { (byte)_parms.Ref.SecureSiliconRegionV04.OtpLockBits0X10.Value,
                                                 (byte)_parms.Ref.SecureSiliconRegionV04.OtpLockBits0X11.Value, 
                                                 (byte)_parms.Ref.SecureSiliconRegionV04.OtpLockBits0X12.Value, 
                                                 (byte)_parms.Ref.SecureSiliconRegionV04.OtpLockBits0X13.Value
                },
                4,
                8);

            // No error is raised here. A byte that failed to program shows up as a mismatch in the
            // VerifyLockBytes call that Run makes next.
            if (_dataHelper.ProgrammingErrorBitIsSet())
            {
                _dataHelper.ResetStatusRegister();
            }

        }



        /// <summary>
        /// Always returns false and adds no errors. Its only effect is to make Enabled follow the
        /// user's lock byte programming setting.
        /// </summary>
        public bool Validate(Collection< DriverValidationError> errors)
        {
            Enabled = _parms.Ref.SecureSiliconRegionV04.SsrLockBitProgrammingEnabled;
            return false;
        }

        /// <summary>
        /// This method and the data and string methods below are stubs that return false or null.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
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
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

    }
}
