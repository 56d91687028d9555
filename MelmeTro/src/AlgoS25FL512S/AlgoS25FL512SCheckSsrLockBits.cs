/*
 * Checks that the user's four Region Lock Bits bytes are still reachable from what the device
 * holds and that region 0 is not blocked. Run reads four bytes starting at address 0x10 with
 * command 0x4B and logs them next to the matching reference bytes RegionLockBits0X10 to 0X13. It
 * then compares each pair and raises a verify-fail ViperException on the first mismatch. Nothing
 * is written to the device.
 */
using System;
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;
using AlgoApi;
using ViperExceptions;
using AlgoFoundation;

namespace MelmeTro.AlgoS25FL512S
{
    [Serializable]
    public class AlgoS25FL512SCheckSsrLockBits : IRun, IOperation
	{
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private IAlgoFpgaV04 _api;
		private AlgoS25FL512SAlgorithmSettings _parms;

        // For IRun
        public bool Optional => true;
        public string Name { get { return "Secure Silicon Region Locking Bits"; } }
		public bool ModifiesDevice { get{ return true; } }
		public bool Enabled { get; set; }
		public bool RunSerial { get { return false; } }
		
        #region IRun Initialize
        public AlgoS25FL512SCheckSsrLockBits(AlgoApi.IAlgoFpgaV04 api, AlgoS25FL512SAlgorithmSettings parameter)
		{
			_api = api;
			_parms = parameter;

			// -- Initialize IRun Parameters
			Enabled = true;
        }
        #endregion // IRun Initialize
        #region IRun Run/Validate/Test

        public void Run()
		{
            // The start address 0x10 passed to the read below selects the first of the four lock
            // bytes.
            SQspiCommandParameters srRegCmd = new SQspiCommandParameters("Read Region Lock Bits",
                                                            0x4B,
                                                            1, 1, 1, 3, 0, 8);
            
            AlgoApi.spiApiResponse response;
            byte[] results;

            response = _api.ReadDataFifo(srRegCmd, 0x10, 1, 4, out results);

            if (response.Fail)
                throw new ViperException(ErrorCodes.ReadFail, $"Fail to Read Region Lock Bits (0x10-0x13) - {response.ResponseString} - {response.ResponseValue}");

            byte userRegionLockBits0 = _parms.Ref.RegionLockBits0X10;
            byte userRegionLockBits1 = _parms.Ref.RegionLockBits0X11;
            byte userRegionLockBits2 = _parms.Ref.RegionLockBits0X12;
            byte userRegionLockBits3 = _parms.Ref.RegionLockBits0X13;

            Logger.Info($"User Region Lock Bits (0x10-0x13): {userRegionLockBits0:X2} {userRegionLockBits1:X2} {userRegionLockBits2:X2} {userRegionLockBits3:X2}");
            Logger.Info($"Device Region Lock Bits (0x10-0x13): {results[0]:X2} {results[1]:X2} {results[2]:X2} {results[3]:X2}");

            // A user byte passes only if each of its 1 bits is still 1 on the device, since a
            // cleared device bit counts as programmed OTP that cannot return to default. For
            // example, user 0xFF against device 0xFE gives 0xFE and fails, while user 0xFE against
            // device 0xFF passes.
            if ((userRegionLockBits0 & results[0]) != userRegionLockBits0)
                throw new ViperException(ErrorCodes.VerifyFail, $"Unable to write already programmed OTP Bit to default. Region Lock Bits 0x10 - Expected: {userRegionLockBits0:X2} - Actual: {results[0]:X2}");

            if ((userRegionLockBits1 & results[1]) != userRegionLockBits1)
                throw new ViperException(ErrorCodes.VerifyFail, $"Unable to write already programmed OTP Bit to default. Region Lock Bits 0x11 - Expected: {userRegionLockBits1:X2} - Actual: {results[1]:X2}");

            if ((userRegionLockBits2 & results[2]) != userRegionLockBits2)
                throw new ViperException(ErrorCodes.VerifyFail, $"Unable to write already programmed OTP Bit to default. Region Lock Bits 0x12 - Expected: {userRegionLockBits2:X2} - Actual: {results[2]:X2}");

            if ((userRegionLockBits3 & results[3]) != userRegionLockBits3)
                throw new ViperException(ErrorCodes.VerifyFail, $"Unable to write already programmed OTP Bit to default. Region Lock Bits 0x13 - Expected: {userRegionLockBits3:X2} - Actual: {results[3]:X2}");

            // When bit 0 of the first device byte is 0, region 0 counts as blocked, and the check
            // passes only if all four device bytes equal the user bytes exactly. When that bit is
            // 1, no exact match is needed.
            if ((results[0] & 0x01) == 0)
            {
                // The single & evaluates every comparison; with plain boolean operands it gives
                // the same result as &&.
                if (!((results[0] == userRegionLockBits0)
                    & (results[1] == userRegionLockBits1)
                    & (results[2] == userRegionLockBits2)
                    & (results[3] == userRegionLockBits3)))
                {
                    throw new ViperException(ErrorCodes.VerifyFail, $"Region 0 is Blocked from Programming. Region Lock Bits 0x10 Bit 0: {results[0] & 0x01}");
                }
            }
        }

        /// <summary>
        /// This operation has no configurable values, so validation reports nothing and does not
        /// abort.
        /// </summary>
        public bool Validate (Collection<DriverValidationError> errors)
		{
            return false;
        }

		public virtual bool Test (Collection<DriverValidationError> errors)
		{
            return false;
		}
        #endregion // IRun Run/Validate/Test
        #region IRun Utility

        public byte[]	GetData(byte[] dat)
			{ return null; }
		public byte[]	PutData(byte[] dat)
			{ return null; }
		public string	Get(string msg)
			{ return null; }
		public string	Put(string cmd)
			{ return null; }
		#endregion // IRun Utility
	}

}
