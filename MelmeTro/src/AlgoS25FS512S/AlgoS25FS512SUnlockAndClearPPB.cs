/*
 * Reads a protection register, stores the detected protection mode in the shared settings, and
 * during a program job clears the persistent protection bits. In password protection mode it first
 * sends the reference password. Mode detection runs on every Run, so ProtectionMode is refreshed
 * even for jobs that are not program jobs. After the password write, the data helper's programming
 * error bit shows whether the unlock succeeded. Each failure throws ViperException with
 * ProgramError.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using ViperExceptions;
using DataIO.Viper.DriverInterface.Driver;
using MelmeTro.AlgoS25FS512S;

namespace MelmeTro.AlgoS25FS512S
{
    [Serializable]
    public class AlgoS25FS512SUnlockAndClearPPB : IRun, IOperation
    {
        #region Private fields
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        /// <summary>
        /// Used only after the password write, to check whether the device flagged a programming
        /// error.
        /// </summary>
        private AlgoS25FS512SData _dataHelper;
        private IAlgoApi _api;
        /// <summary>
        /// Shared settings. SetProtectionMode writes ProtectionMode here, and Run then reads it
        /// together with JobOperation and Ref.Password.
        /// </summary>
        AlgoS25FS512SAlgorithmSettings _parms;


        public bool Optional
        {
            get { return true; }
        }

        public string Name
        {
            get { return "Device Setup"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        public bool RunSerial
        {
            get { return false; }
        }

        public bool Enabled { get; set; }


        public AlgoS25FS512SUnlockAndClearPPB(IAlgoApi api, AlgoS25FS512SAlgorithmSettings algoParameter, AlgoS25FS512SData dataHelper)
        {
            _api = api;
            _parms = algoParameter;
            _dataHelper = dataHelper;
            Enabled = true;

        }


        #endregion

        #region Methods
        /// <summary>
        /// Mode detection must come first because the program branch below decides on the value it
        /// stores. Apart from that read, only a program job touches the device.
        /// </summary>
        public void Run()
        {
            SetProtectionMode();
            
            if (_parms.JobOperation == JobOperation.Program)
            {

                if (_parms.ProtectionMode == ProtectionType.PasswordProtectionMode)
                {
                   
                    // Enable Write - Send Command 
                    uint cmdStatus;
                    if (_api.SendCommand(out cmdStatus, 0x06))
                    {
                        Console.WriteLine("Write Enable Command Failed Status Value = {0}", cmdStatus);
                    }
                    //write password:0xE9
                    byte[] password = _parms.Ref.Password.Reverse().ToArray();
                    // The password bytes go out in reverse order. For example, a reference
                    // password holding 0x01 to 0x08 is sent with 0x08 first and 0x01 last.
                    spiApiResponse respUnlockPPB = _api.WriteSpecialMemory(new byte[] { 0xE9 }, password, 10,8);
                    // Fail covers only the transfer itself. Whether the device accepted the
                    // password is checked separately below.
                    if (respUnlockPPB.Fail)
                    {
                        // Failed
                        throw new ViperException(ErrorCodes.ProgramError, string.Format("Password unlock command failed - Status:0x{0:X8} - {1}  ",
                           respUnlockPPB.ResponseValue, respUnlockPPB.ResponseString));
                    }
                    //check if unlock passed or not
                    if (_dataHelper.ProgrammingErrorBitIsSet())
                    {
                        // The transfer succeeded but the programming error bit is set, so the
                        // unlock is treated as failed. The message includes the configured
                        // password, formatted by CreateStringFromBuffer.
                        throw new ViperException(ErrorCodes.ProgramError, string.Format("Device is in Password Protection Mode, Password unlock command failed using Password: {0} ",
                            _api.CreateStringFromBuffer("password: ", _parms.Ref.Password)));
                    }

                }

                //clear PPB
                var cmdParamsClearPPB = new SQspiCommandParameters("Clear PPB", 0xE4, 1, 1, 1, 0, 0, 0, 5, 6, 0xFC, 0, 0xBF);
                // Clearing runs in every program job: after the unlock in password mode, and
                // directly in the other two modes. The status is printed in hex without padding.
                spiApiResponse respClearPPB = _api.WriteRegister(cmdParamsClearPPB, 0, 0);
                if (respClearPPB.Fail)
                {
                    // Failed
                    throw new ViperException(ErrorCodes.ProgramError, string.Format(" Failed to clear Persistent Protection Bits - Status: {0:X}  ",
                       respClearPPB.ResponseValue));
                }

            }
        }

        //read password protection and persistent protection modes status
        public void SetProtectionMode()
        {
            // Default is set first so that it remains when neither bit test below matches.
            _parms.ProtectionMode = ProtectionType.DefaultPersistentProtection;
            // Only the first returned byte is used.
            var resp = _api.ReadSpecialData(0x2B, 1, 10, 0);
            // x | 0xFB equals 0xFB only when bit 2 (0x04) of x is clear. Example: 0xF9 | 0xFB
            // gives 0xFB, so password mode. 0xFF gives 0xFF and moves on to the next test. Bit 2
            // is tested first, so a byte with both bit 1 and bit 2 clear counts as password mode.
            if((resp.ResponseData[0] | 0xFB) == 0xFB)
            {
                _parms.ProtectionMode = ProtectionType.PasswordProtectionMode;
            }
            else if ((resp.ResponseData[0] | 0xFD) == 0xFD)
            {
                // Reached when bit 2 is set and bit 1 (0x02) is clear. For example, 0xFD | 0xFD
                // gives 0xFD.
                _parms.ProtectionMode = ProtectionType.PersistentProtectionMode;
            }
        }

        /// <summary>
        /// Adds nothing to errors and does not change Enabled.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }


        /// <summary>
        /// GetData
        /// </summary>
        /// <param name="dat">byte[]</param>
        /// <returns>null</returns>
        public byte[] GetData(byte[] dat)
        {
            // These hooks carry no data for this operation and return null whatever the input.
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
