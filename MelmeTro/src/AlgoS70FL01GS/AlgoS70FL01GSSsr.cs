/*
 * Describes one die's secure silicon region as a memory region whose pages are handled by
 * dedicated write, read, verify and blank-check operations. The constructor passes the page count
 * and OTP page size to the base region and sets up four lock-byte features at offsets 0x10 to
 * 0x13. It then registers the operations: the read command is shared by read, verify and blank
 * check, and the write command is used only by write.
 */
using AlgoApi;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Driver.SpecialFeature;
using System.Collections.Generic;

namespace MelmeTro.AlgoS70FL01GS
{
    public class AlgoS70FL01GSSsr : MemoryRegionV4
    {
        [Configurable("Lock Byte Programming Enable",
            ConfigurationAccess.Write,
            "Enables the programming and verification of the lock bytes in the Secure Silicon Region",
            ConfigurationPresentation.Normal | ConfigurationPresentation.ReadOnly | ConfigurationPresentation.EnableDisable)]
        public bool SsrLockBitProgrammingEnabled { get; set; }

        [Configurable("Region Lock Bits - Byte 0x10 (Region 7 - 0): ",
            ConfigurationAccess.Write,
            "Bit7 will lock Region 7, Bit6 - Region 6 ... Bit0 will lock Region 0 (Region 0 is the lock byte region)",
            ConfigurationPresentation.Array)]
        public ImageSpecialFeature OtpLockBits0X10 { get; set; }

        [Configurable("Region Lock Bits - Byte 0x11 (Region 15 - 8): ",
            ConfigurationAccess.Write,
            "Bit7 will lock Region 15, Bit6 - Region 14 ... Bit0 will lock Region 8",
            ConfigurationPresentation.Array)]
        public ImageSpecialFeature OtpLockBits0X11 { get; set; }

        [Configurable("Region Lock Bits - Byte 0x12 (Region 23 - 16): ",
            ConfigurationAccess.Write,
            "Bit7 will lock Region 23, Bit6 - Region 22 ... Bit0 will lock Region 16",
            ConfigurationPresentation.Array)]
        public ImageSpecialFeature OtpLockBits0X12 { get; set; }

        [Configurable("Region Lock Bits - Byte 0x13 (Region 31 - 24): ",
           ConfigurationAccess.Write,
           "Bit7 will lock Region 31, Bit6 - Region 30 ... Bit0 will lock Region 24",
           ConfigurationPresentation.Array)]
        public ImageSpecialFeature OtpLockBits0X13 { get; set; }


        public AlgoS70FL01GSSsr(string name, long otpPages, DieIndex dieIndex, IDictionary<string, string> regionFeature,
                                IAlgoFpgaV04 api, AlgoS70FL01GSAlgorithmSettings parameters, 
                                SQspiCommandParameters readCommand, SQspiCommandParameters writeCommand,
                                byte lockByte0x10DefaultValue = 0xFF)
            : base(name, otpPages, parameters.OtpPageSize, 0, 0xFF, parameters.OtpPageSize, false, 0, regionFeature)
        {
            // Only byte 0x10's default can be chosen by the caller; the other three lock bytes
            // always start at 0xFF. The second argument matches the byte offset named in each
            // property's label.
            OtpLockBits0X10 = new ImageSpecialFeature(lockByte0x10DefaultValue, 0x10, 0x01);
            OtpLockBits0X11 = new ImageSpecialFeature(0xFF, 0x11, 0x01);
            OtpLockBits0X12 = new ImageSpecialFeature(0xFF, 0x12, 0x01);
            OtpLockBits0X13 = new ImageSpecialFeature(0xFF, 0x13, 0x01);

            // Operations are added in write, read, verify order, and blank check goes into its own
            // list.
            Operations.Add(new SsrWriteOperation(api, parameters, writeCommand, dieIndex));   
            Operations.Add(new SsrReadOperation(api, parameters, readCommand, dieIndex));
            Operations.Add(new SsrVerifyOperation(api, parameters, readCommand, dieIndex));
            BlankCheckOperation.Add(new SsrBlankCheckOperation(api, parameters, readCommand, dieIndex));
        }
    }
}
