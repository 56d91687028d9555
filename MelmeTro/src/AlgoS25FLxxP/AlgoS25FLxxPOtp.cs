using System.Collections.Generic;

using AlgoApi;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Driver.SpecialFeature;


namespace MelmeTro.AlgoS25FLxxP
{
    /// <summary>
    /// Defines the OTP memory region of the S25FLxxP series
    /// </summary>
    public class AlgoS25FLxxPOtp : MemoryRegionV4
    {
        /// <summary>
        /// Whether to program OTP lock betys
        /// </summary>
        [Configurable("Lock Byte Programming Enable", ConfigurationAccess.ReadWrite, "Enables the programming and verification of the lock bytes in the Otp Region", ConfigurationPresentation.Boolean)]
        public bool OtpLockBitProgrammingEnabled { get; set; }

        /// <summary>
        /// OTP lock bytes - Address 0x100 (Region 1-2)
        /// </summary>
        [Configurable("Region Lock Bits - Byte 0x100 (ESN Regions 2 - 1): ", ConfigurationAccess.ReadWrite, "Bit1 will lock ESN Region 1, Bit0 will lock ESN Region 2", ConfigurationPresentation.HexadecimalString)]
        public ImageSpecialFeature OtpLockBits0X100 { get; set; }

        /// <summary>
        /// OTP lock bytes - Address 0x112 (Region 3-10)
        /// </summary>
        [Configurable("Region Lock Bits - Byte 0x112 (Region 8 - 1): ", ConfigurationAccess.ReadWrite, "Bit7 will lock Region 8, Bit6 - Region 7 ... Bit0 will lock Region 1", ConfigurationPresentation.HexadecimalString)]
        public ImageSpecialFeature OtpLockBits0X112 { get; set; }

        /// <summary>
        /// OTP lock bytes - Address 0x113 (Region 11-18)
        /// </summary>
        [Configurable("Region Lock Bits - Byte 0x113 (Region 16 - 9): ", ConfigurationAccess.ReadWrite, "Bit7 will lock Region 16, Bit6 - Region 15 ... Bit0 will lock Region 9", ConfigurationPresentation.HexadecimalString)]
        public ImageSpecialFeature OtpLockBits0X113 { get; set; }

        /// <summary>
        /// OTP lock bytes - Address 0x214 (Region 19-26)
        /// </summary>
        [Configurable("Region Lock Bits - Byte 0x214 (Region 24 - 17): ", ConfigurationAccess.ReadWrite, "Bit7 will lock Region 24, Bit6 - Region 23 ... Bit0 will lock Region 17", ConfigurationPresentation.HexadecimalString)]
        public ImageSpecialFeature OtpLockBits0X214 { get; set; }

        /// <summary>
        /// OTP lock bytes - Address 0x215 (Region 27-34)
        /// </summary>
        [Configurable("Region Lock Bits - Byte 0x215 (Region 31 - 25): ", ConfigurationAccess.ReadWrite, "Bit6 will lock Region 31, Bit5 - Region 30 ... Bit0 will lock Region 25", ConfigurationPresentation.HexadecimalString)]
        public ImageSpecialFeature OtpLockBits0X215 { get; set; }


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">Name of the region</param>
        /// <param name="otpPages">Number of OTP  pages</param>
        /// <param name="regionFeature">Feature(s) of the region</param>
        /// <param name="api">Reference to <see cref="IAlgoApi"/>"/></param>
        /// <param name="parameters">Reference to <see cref="AlgoS25FLxxPAlgorithmSettings"/>"/></param>
        public AlgoS25FLxxPOtp(string name, long otpPages, IDictionary<string, string> regionFeature, IAlgoApi api, AlgoS25FLxxPAlgorithmSettings parameters)
            : base(name, otpPages, parameters.OtpPageSize,
                   0, 0xFF, parameters.OtpPageSize,
                   false, 256, regionFeature)
        {
            // Each lock byte starts at 0xFF, a width of one byte at its fixed address. An all-ones
            // default leaves every lock bit at its unprogrammed level.
            OtpLockBits0X100 = new ImageSpecialFeature(0xFF, LockByteAddress.LOCK_BYTE_ADDRESS0_X100, 1);
            OtpLockBits0X112 = new ImageSpecialFeature(0xFF, LockByteAddress.LOCK_BYTE_ADDRESS0_X112, 1);
            OtpLockBits0X113 = new ImageSpecialFeature(0xFF, LockByteAddress.LOCK_BYTE_ADDRESS0_X113, 1);
            OtpLockBits0X214 = new ImageSpecialFeature(0xFF, LockByteAddress.LOCK_BYTE_ADDRESS0_X214, 1);
            OtpLockBits0X215 = new ImageSpecialFeature(0xFF, LockByteAddress.LOCK_BYTE_ADDRESS0_X215, 1);

            // Operations are added in write, read, verify order, and the region relies on that
            // order.
            Operations.Add(new OtpWriteOperation(api, parameters));
            // S25FL128S ER-51:OTP Read/OTP Verify errors look same
            Operations.Add(new OtpReadOperation(api, parameters));
            // Verify shares the same api and settings as write, so a sector or job mode set
            // earlier in the run applies here too.
            Operations.Add(new OtpVerifyOperation(api, parameters));

            // Blank check is kept separate from Operations, so it runs only when the flow asks for
            // it.
            BlankCheckOperation.Add(new OtpBlankCheckOperation(api, parameters));
        }

        /// <summary>
        /// Builds a command array using standard five byte command.
        /// </summary>
        /// <param name="command">A 1 byte command</param>
        /// <param name="address">A 24 bit address</param>
        /// <param name="includeDummyByte">True if a dummy byte should be added</param>
        /// <returns></returns>
        public static byte[] GetCommandByteArray(byte command, uint address, bool includeDummyByte = false)
        {
            // The address is split most significant byte first; bits above 23 are dropped. For
            // example, 0x000215 becomes 00 02 15.
            byte addressLSByte = (byte)(address & 0xFF);
            byte addressMidByte = (byte)((address >> 8) & 0xFF);
            byte addressMsByte = (byte)((address >> 16) & 0xFF);

            // Without the dummy byte the frame is 4 bytes long: the command followed by 3 address
            // bytes.
            if (!includeDummyByte)
            {
                // The command byte always comes first, then the address with the most significant
                // byte first.
                return new byte[] { command, addressMsByte, addressMidByte, addressLSByte };
            }

            // The fifth byte, 0xFF, is the dummy byte, needed by commands that expect one dummy
            // byte after the address.
            return new byte[] { command, addressMsByte, addressMidByte, addressLSByte, 0xFF};
        }
    }
}
