/*
 * Describes the Secure Silicon Region as a memory region of otpPages pages, each
 * parameters.OtpPageSize bytes long. It exposes a user switch for lock byte programming and four
 * lock byte settings, one per byte 0x10 to 0x13. Per the attribute text, each lock byte covers
 * eight regions, one bit per region. The constructor builds write, read and verify operations plus
 * a separate blank check, all sharing the same API and settings. The write operation gets
 * writeCommand; the other three get readCommand.
 */
using System;
using System.Collections.Generic;
using AlgoApi;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Driver.SpecialFeature;
using ViperExceptions;
using MelmeTro.AlgoS25FL512S;

namespace MelmeTro.AlgoS25FLxxS
{
    public class AlgoS25FLxxSSsrV04 : MemoryRegionV4
    {



        /// <summary>
        /// Gates the lock byte step; if nothing assigns it, the auto-property stays false.
        /// </summary>
        [Configurable("Lock Byte Programming Enable", ConfigurationAccess.UserReadWrite, "Enables the programming and verification of the lock bytes in the Secure Silicon Region",
            ConfigurationPresentation.Symbol)]
        public bool SsrLockBitProgrammingEnabled { get; set; }

        /// <summary>
        /// Bit n of this byte stands for region n, listed from Region 7 down to Region 0.
        /// </summary>
        [Configurable("Region Lock Bits - Byte 0x10 (Region 7 - 0): ", ConfigurationAccess.UserReadWrite, "Bit7 will lock Region 7, Bit6 - Region 6 ... Bit0 will lock Region 0",
            ConfigurationPresentation.Dependent)]
        public ImageSpecialFeature OtpLockBits0X10 { get; set; }

        [Configurable("Region Lock Bits - Byte 0x11 (Region 15 - 8): ", ConfigurationAccess.UserReadWrite, "Bit7 will lock Region 15, Bit6 - Region 14 ... Bit0 will lock Region 8",
      ConfigurationPresentation.Dependent)]
        public ImageSpecialFeature OtpLockBits0X11 { get; set; }

        [Configurable("Region Lock Bits - Byte 0x12 (Region 23 - 16): ", ConfigurationAccess.UserReadWrite, "Bit7 will lock Region 23, Bit6 - Region 22 ... Bit0 will lock Region 16",
      ConfigurationPresentation.Dependent)]
        public ImageSpecialFeature OtpLockBits0X12 { get; set; }

        [Configurable("Region Lock Bits - Byte 0x13 (Region 31 - 24): ", ConfigurationAccess.UserReadWrite, "Bit7 will lock Region 31, Bit6 - Region 30 ... Bit0 will lock Region 24",
      ConfigurationPresentation.Dependent)]
        public ImageSpecialFeature OtpLockBits0X13 { get; set; }

        /// <summary>
        /// The page size comes from parameters.OtpPageSize, the same value the operations built
        /// below use for their page arithmetic.
        /// </summary>
        public AlgoS25FLxxSSsrV04(string name,
       long otpPages,
       IDictionary<string, string> regionFeature,
       IAlgoFpgaV04 apiV04,
       AlgoS25FL512SAlgorithmSettings parameters,
       SQspiCommandParameters readCommand,
       SQspiCommandParameters writeCommand)
            : base(name, otpPages, parameters.OtpPageSize, 0, 0xFF, parameters.OtpPageSize, false, 0, regionFeature)
        {
            // There is one feature per lock byte, each constructed with 0xFF and the number that
            // matches its property name.
            OtpLockBits0X10 = new ImageSpecialFeature(0xFF, 0x10, 1);
            OtpLockBits0X11 = new ImageSpecialFeature(0xFF, 0x11, 1);
            OtpLockBits0X12 = new ImageSpecialFeature(0xFF, 0x12, 1);
            OtpLockBits0X13 = new ImageSpecialFeature(0xFF, 0x13, 1);


            // Verify and blank check reuse readCommand; only the write operation receives
            // writeCommand.
            SsrWriteOperationV04 ssrWrite = new SsrWriteOperationV04(apiV04, parameters, writeCommand);
            SsrReadOperationV04 ssrRead = new SsrReadOperationV04(apiV04, parameters, readCommand);
            SsrVerifyOperationV04 ssrVerify = new SsrVerifyOperationV04(apiV04, parameters, readCommand);
            SsrBlankCheckOperationV04 ssrBlankCheck = new SsrBlankCheckOperationV04(apiV04, parameters, readCommand);


            // The blank check goes into BlankCheckOperation rather than Operations, so it is
            // registered apart from write, read and verify.
            Operations.Add(ssrWrite);
            Operations.Add(ssrRead);
            Operations.Add(ssrVerify);

            BlankCheckOperation.Add(ssrBlankCheck);            
        }
    }

    
}
