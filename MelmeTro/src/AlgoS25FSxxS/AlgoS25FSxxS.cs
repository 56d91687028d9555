/*
 * Configures one 128-Mbit serial NOR flash part on top of the AlgoS25FS512S algorithm. The
 * constructor replaces the base class's identity, geometry, timing and default register values,
 * and builds the FootNotes help text, which includes PPB register counts computed for six sector
 * layouts. Init turns the adapter and part-name strings into lists and casts FpgaApi to the v04
 * API. It then builds one settings object from the fields the constructor set and initializes the
 * shared AlgoS25FS512SData with it. Last, it registers the memory regions, the power operations,
 * the ordered pre- and post-region operations and the erase operation, which all receive that same
 * Parameters object.
 */
using System;
using System.Collections.Generic;
using MelmeTro.AlgoS25FS512S;
using AlgoDioBase;
using AlgoDioBase.StdOperations;
using AlgoFoundation;
using AlgoApi;
using DataIO.Viper.DriverInterface.Driver;

namespace MelmeTro.AlgoS25FSxxS
{
    /// <summary>
    /// The device variant is expressed purely as data: every value and operation that differs from
    /// AlgoS25FS512S is supplied by the constructor and by Init below.
    /// </summary>
    public class AlgoS25FSxxS : AlgoS25FS512S.AlgoS25FS512S
    {
        /// <summary>
        /// base() runs first, so each assignment below replaces whatever the base constructor
        /// stored in the same property.
        /// </summary>
        public AlgoS25FSxxS() : base()
        {
            Name = "Cypress Support";
            DriverFeature = "Status,Configuration 1,2,3 and 4,Password,Data Learning, ASP Registers, Advanced Sector Protection, Variable Sector Size";
            Keywords = "Serial NOR Flash";
            AlgoTypeVersion = 1;
            Version = 1;
            AlgoFlavor = 0;
            DeviceId = 38488;
            MemorySize = "128-MBit";
            DeviceMenuName = "S25FS128SAGMFI10";
            PartNamesString = "S25FS128SAGMFI10,S25FS128SAGMFV10,S25FS128SAGMFA10,S25FS128SAGMFB10,S25FS128SAGMFM10,S25FS128SDSMFI10,S25FS128SDSMFV10,S25FS128SDSMFA10,S25FS128SDSMFB10,S25FS128SDSMFM10";
            Manufacturer = ManufacturerList.Spansion;
            DevicePackage = "SO8";
            AdapterListString = "130104";
            // 32768 pages × 512-byte PageSize = 16,777,216 bytes, which is 134,217,728 bits, the
            // 128 Mbit given in MemorySize; the same product is passed to PpbRegistersCount below
            // and fits in an int.
            NumUserPages = 32768;
            ChipId = new byte[] { 0x1, 0x20, 0x18 };
            IoVoltage = VoltageLevel.Volt1800;
            // Must come after DeviceId, Version, AlgoTypeVersion and AlgoFlavor are assigned,
            // because CalculateDriverId reads them here and does not pick up later changes.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            PageSize = 512;
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;
            ClockSpeed = ClockFrequency.ClockSpeed10MHz;

            // Default register values for the five registers described in FootNotes;
            // NonVolatileConfReg2 = 8 gives bits 3-0 = 1000, the 8-cycle read latency that
            // FootNotes lists as the default.
            StatusReg = 0;
            NonVolatileConfReg1 = 0;
            NonVolatileConfReg2 = 8;
            NonVolatileConfReg3 = 0;
            NonVolatileConfReg4 = 0x10;

            // The help text is one concatenated literal with \r\n line breaks; its last line
            // introduces the first layout, and the PPB summaries appended below continue it in the
            // same order as the six combinations it announces.
            FootNotes = "Device Register description:\r\n" +
                        "Non-volatile Status Register 1:\r\n" +
                        "  Bit        Name                            Settings:    \r\n" +
                        "   7         Status Reg Write Disable(SRWD)  0: Disabled 1: Enabled\r\n" +
                        "   6         Programming Error               (Default 0) Read Only\r\n" +
                        "   5         Erase Error                     (Default 0) Read Only\r\n" +
                        "  4-2        BP[2:0]                         (Default 000) See Protected Area table\r\n" +
                        "   1         Write Enable Latch              (Default 0) Read Only\r\n" +
                        "   0         Write In Progress               (Default 0) Read Only\r\n" +
                        "\r\n" +
                        "Non-volatile Configuration Register 1:\r\n" +
                        "  Bit        Name                            Settings:    \r\n" +
                        "  7-6        Reserved for future use         (Default 0) Reserved\r\n" +
                        "   5         BP Start (TBPROT)               0: BP starts at top(Default), 1: BP starts at bottom(OTP)\r\n" +
                        "   4         Reserved for future use         (Default 0) Reserved\r\n" +
                        "   3         BP Non-Volatile (BPNV)          0: BP is Non-Volatile(Default), 1: BP is Volatile(OTP)\r\n" +
                        "   2         Pram sector Location (TBPRAM)   0: 4Kb sectors at bottom(Default), 1: 4Kb sectors at top(OTP)\r\n" +
                        "   1         Quad I/O Mode                   0: Disabled(Default), 1: Enabled\r\n" +
                        "   0         BP Lock status (FREEZE)         (Default 0) Read Only\r\n" +
                        "\r\n" +
                        "Non-volatile Configuration Register 2:\r\n" +
                        "  Bit        Name                            Settings:    \r\n" +
                        "   7         Address Length (AL)             0: 4-byte address(Default), 1: 3-byte address(OTP)\r\n" +
                        "   6         QPI (QA)                        0: Disabled(Default), 1: QPI Mode Enabled(OTP)\r\n" +
                        "   5         IO3 Reset (IO3R)                0: Disabled(Default), 1: Enabled(OTP)\r\n" +
                        "   4         Reserved for future use         (Default 0) Reserved\r\n" +
                        "  3-0        Read Latency (dummy cycles)     (Default 1000, 8 cycles) See dummy cycles table...(OTP)\r\n" +
                        "\r\n" +
                        "Non-volatile Configuration Register 3:\r\n" +
                        "  Bit        Name                            Settings:    \r\n" +
                        "  7-6        Reserved for future use         (Default 00) Reserved(OTP)\r\n" +
                        "   5         Blank Check During Erase (BC)   0: Disabled(Default), 1: Enabled(OTP)\r\n" +
                        "   4         Page Buffer Wrap (02)           0: Wrap at 256 bytes(Default), 1: Wrap at 512 bytes(OTP)\r\n" +
                        "   3         4Kb Erase (20)                  0: Enabled(Default), 1: Disabled(OTP)(Uniform Sector)\r\n" +
                        "   2         Clear Status / Resume (30)      0: Clear Status(Default), 1: Erase/Resume(OTP)\r\n" +
                        "   1         Block Erase Size                0: 64KB(Default) 1: 256KB(OTP)\r\n" +
                        "   0         Software Reset (F0)             0: Disabled(Default), 1: Enabled(OTP)\r\n" +
                        "\r\n" +
                        "Non-volatile Configuration Register 4:\r\n" +
                        "  Bit        Name                            Settings:    \r\n" +
                        "  7-5        Output Impedance                (Default 000) See output impedance table...(OTP)\r\n" +
                        "   4         Wrap Enable (WE)                0: Wrap Enabled(Default), 1: Wrap Disabled(OTP)\r\n" +
                        "  3-2        Reserved for future use         (Default 0) Reserved(OTP)\r\n" +
                        "  1-0        Wrap Length (WL)                (Default 00) (00:8-byte wrap, 01:16-byte wrap, 10:32-byte wrap, 11:64-byte wrap)(OTP)\r\n" +
                        "\r\n" +
                        "Advanced Sector Protection Register:\r\n" +
                        "  Bit        Name                            Settings:\r\n" +
                        " 15-3        Reserved for future use         (Default 1) Reserved(OTP)\r\n" +
                        "   2         Password Protection Mode        0: Enabled(OTP), 1: Disabled(Default)\r\n" +
                        "   1         Persistent Protection Mode      0: Enabled(OTP), 1: Disabled(Default)\r\n" +
                        "   0         Reserved for future use         (Default 1) Reserved(OTP)\r\n" +
                        "\r\n" +
                        "Data Learning Register\r\n" +
                        "  Bit        Name                            Settings:    \r\n" +
                        "  7-0        Data Learning Pattern (NVDLP)   Data Learning Pattern\r\n" +
                        "\r\n" +
                        "Password Register:\r\n" +
                        "  Bit        Name                            Settings:    \r\n" +
                        " 63-0        64 bit hidden password          64-bit Password (OTP)\r\n" +
                        "\r\n" +
                        "1024-byte OTP Address Space (Secure Silicon Region):\r\n" +
                        "    The OTP address space is divided into 32, individually lockable, 32-byte regions, indexed (31-0).\r\n" +
                        "    Regions 31-1 are blank when shipped from the factory and function as 32-byte, lockable OTP areas.\r\n" +
                        "    Region 0 contains a 128 bit random number and the lock bits for regions (31-0).\r\n" +
                        "    The lowest 16 bytes in region 0 (address 0xF - 0x0) contain a 128 bit random number programmed by Cypress.\r\n" +
                        "    The next 4 bytes in region 0 (address 0x13 - 0x10) are the Lock bits for OTP regions 31-0.\r\n" +
                        "    The remaining 12 bytes in region 0 (address 0x1F - 0x14) are (Reserved for future use).\r\n" +
                        "    Only the 4 Lock bytes in region 0 (address 0x13 - 0x10) can be programmed, any other data provided for region 0 will be ignored.\r\n" +
                        "\r\n" +
                        "TBPROT & TBPARM:\r\n" +
                        "The desired state of the TBPROT & TBPARM bits must be selected during the initial configuration of the device,\r\n" +
                        "before the first program or erase operation on the main flash array. \r\n" +
                        "The TBPROT & TBPARM bits must not be programmed after programming or erasing is done in the main flash array. \r\n" +
                        "\r\n" +
                        "Advanced Sector Protection Register:\r\n" +
                        "    Once the Advanced Sector Protection register has been programmed (a protection mode has been selected) the following\r\n" +
                        "    registers are permanently locked and attempts programming the registers will fail.\r\n" +
                        "\r\n" +
                        "    CR1NV[5:2] - Configuration Register 1 Non-volatile - bits 5 - 2\r\n" +
                        "    CR2NV - Configuration Register 2 Non-volatile\r\n" +
                        "    CR3NV - Configuration Register 3 Non-volatile\r\n" +
                        "    CR4NV - Configuration Register 4 Non-volatile\r\n" +
                        "    ASPR - Advanced Sector Protection Register\r\n" +
                        "    PASS - Password Register\r\n" +
                        "    NVDLR - Non-volatile Data Learning Register\r\n" +
                        "\r\n" +
                        "Advanced Sector Protection:\r\n" +
                        "    In the devices default state a Persistent Protection bit register is assigned to each 64KB sector in the main memory with the exception of the Bottom\r\n" +
                        "    64KB's which is comprised of 8 x 4KB sectors followed by 1 x 32KB sector.\r\n" +
                        "\r\n" +
                        "    There are 3 settings which affect the location and number of Persistent Protection bit registers, the TBPARM bit (CR1NV[2]),\r\n" +
                        "    4KB Erase Disable bit (CR3NV[3]) and Block Erase Size bit (CR3NV[1]).\r\n" +
                        "\r\n" +
                        "    If CR1NV[2] = 0 Parameter Sector located at the Bottom (default) or if CR1NV[2] = 1 Parameter Sector located at the Top.\r\n" +
                        "    If CR3NV[3] = 0 Hybrid Sector Architecture (default) or if CR3NV[3] = 1 Uniform Sector Architecture (disables the Parameter Sector).\r\n" +
                        "    If CR3NV[1] = 0 64KB Sector Size (default) or if CR3NV[1] = 1 256KB Sector Size.\r\n" +
                        "\r\n" +
                        "    The 6 valid combinations of these options are defined below:\r\n" +
                        "\r\n" +
                        "    (CR1NV[2] = 0, Bottom) (CR3NV[3] = 0, Hybrid Sector) (CR3NV[1] = 0, 64KB Sectors) (Default):";

            // Counts the PPB registers from the 16,777,216-byte array size, sector structure and
            // sector size; the count feeds both the total and the highest index, count - 1, in the
            // text.
            long ppbRegistersCount = AlgoS25FS512SPpbSettings.PpbRegistersCount(NumUserPages * PageSize, S25XSectorStructureType.BottomHybridConfiguration, S25XSectorSize.Sectors64Kb);
            FootNotes += "\r\n    " + ppbRegistersCount + " PPB registers total, indexed 0 - " + (ppbRegistersCount - 1) + ", Parameter Sector at Bottom, Parameter Sector divided into 8 x 4KB Sectors followed by 1 x 32KB sector.";

            FootNotes += "\r\n\r\n    (CR1NV[2] = 1, Top) (CR3NV[3] = 0, Hybrid Sector) (CR3NV[1] = 0, 64KB Sectors):";
            // Reuses the bottom-hybrid count instead of calling PpbRegistersCount again, so the
            // top-hybrid 64KB layout always reports the same total as the bottom one.
            FootNotes += "\r\n    " + ppbRegistersCount + " PPB registers total, indexed 0 - " + (ppbRegistersCount - 1) + ", Parameter Sector at Top, Parameter Sector divided into 1 x 32KB sector followed by 8 x 4KB sectors.";

            FootNotes += "\r\n\r\n    (CR3NV[3] = 1, Uniform Sector) (CR3NV[1] = 0, 64KB Sectors):";
            // Recomputed because uniform sectors drop the parameter sector, so the count can
            // differ from the hybrid layouts.
            ppbRegistersCount = AlgoS25FS512SPpbSettings.PpbRegistersCount(NumUserPages * PageSize, S25XSectorStructureType.UniformSectors, S25XSectorSize.Sectors64Kb);
            FootNotes += "\r\n    " + ppbRegistersCount + " PPB registers total, indexed 0 - " + (ppbRegistersCount - 1) + ", Parameter Sector disabled.";

            FootNotes += "\r\n\r\n    (CR1NV[2] = 0, Bottom) (CR3NV[3] = 0, Hybrid Sector) (CR3NV[1] = 1, 256KB Sectors):";
            // Same array and bottom-hybrid structure, but with 256KB sectors; the parameter sector
            // is described as 8 × 4KB plus 1 × 224KB, which together make up one 256KB sector.
            ppbRegistersCount = AlgoS25FS512SPpbSettings.PpbRegistersCount(NumUserPages * PageSize, S25XSectorStructureType.BottomHybridConfiguration, S25XSectorSize.Sectors256Kb);
            FootNotes += "\r\n    " + ppbRegistersCount + " PPB registers total, indexed 0 - " + (ppbRegistersCount - 1) + ", Parameter Sector at Bottom, Parameter Sector divided into 8 x 4KB Sectors followed by 1 x 224KB sector.";

            FootNotes += "\r\n\r\n    (CR1NV[2] = 1, Top)(CR3NV[3] = 0, Hybrid Sector) (CR3NV[1] = 1, 256KB Sectors):";
            // As with the 64KB pair, the top-hybrid 256KB line reuses the bottom-hybrid 256KB
            // count computed just above.
            FootNotes += "\r\n    " + ppbRegistersCount + " PPB registers total, indexed 0 - " + (ppbRegistersCount - 1) + ", Parameter Sector at Top, Parameter Sector divided into 1 x 224KB sector followed by 8 x 4KB sectors.";

            FootNotes += "\r\n\r\n    (CR3NV[3] = 1, Uniform Sector) (CR3NV[1] = 1, 256KB Sectors):";
            ppbRegistersCount = AlgoS25FS512SPpbSettings.PpbRegistersCount(NumUserPages * PageSize, S25XSectorStructureType.UniformSectors, S25XSectorSize.Sectors256Kb);
            FootNotes += "\r\n    " + ppbRegistersCount + " PPB registers total, indexed 0 - " + (ppbRegistersCount - 1) + ", Parameter Sector disabled.";

            // Documents the PPB index input syntax: a single index, a low-high range joined by a
            // hyphen, or a comma-separated mix of both, for example 13,22-27,31-40,47.
            FootNotes += "\r\n\r\n    To set a single PPB register, enter its index\r\n    Example: To set PPB at index 13, enter 13\r\n" +
                         "\r\n    To set a range of PPB registers, separate the low and high register indexes with a hyphen\r\n    Example: To set PPB at indexes 3-17, enter 3-17\r\n" +
                         "\r\n    To specify multiple indexes or ranges, separate the indexes or ranges with a comma\r\n    Example: To set PPB at indexes 13, 22-27, 31-40 and 47, enter 13,22-27,31-40,47";

            PinResourceFilter = new[] { "EX1 &SKIP", "EX9", "EX10", "EX11", "EX12", "EX18&SKIP" };
            // The "spi_V04" tag matches the AlgoFpgaApiv04 interface that Init casts FpgaApi to.
            AlgoVersioning = new AlgoVersioning("spi_V04");
            // A fresh data object per instance; Init hands it the API and settings, and the same
            // reference is later shared by the erase and several region operations.
            AlgoS25FS512SData = new AlgoS25FS512SData();
        }

        /// <summary>
        /// Reads AdapterListString, PartNamesString, the geometry and timing fields, and the
        /// AlgoS25FS512SData set in the constructor, so those values must be final before this
        /// runs.
        /// </summary>
        public override void Init()
        {
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
            // The as-cast yields null when FpgaApi is not an AlgoFpgaApiv04, and that null is what
            // every object below that takes FpgaApiV04 would receive.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            // The quad read command: the four 4 values occupy the same positions as in the page
            // program below, and a read takes eight arguments with no busy-poll tail.
            SQspiCommandParameters commandReadQuadOutput = new SQspiCommandParameters(
            "Read Quad", 0xEB, 4, 4, 4, 4, 0, 10);

            // This is a 4-line page program with 4-byte addresses. The last five arguments describe
            // the busy poll run after each program, using the same values as the single-line OTP
            // program below.
            SQspiCommandParameters commandQuadPageProgram = new SQspiCommandParameters
            ("Page Programming", 0x12, 0x4, 0x4, 4, 4, 0, 0, 5, 6, 252, 0, 191);

            // Single-line counterpart of the read above, with 1 in each position where the quad
            // read has 4 and the same address value of 4; the secure silicon region uses it.
            SQspiCommandParameters commandRead4ByteOutput = new SQspiCommandParameters(
            "Read 4 Byte Addressing", 0x4B, 1, 1, 1, 4, 0, 8);

            // Despite its name, this uses 1 in the positions where the quad page program uses 4;
            // it is the single-line OTP program referred to above and shares that program's five
            // busy-poll values.
            SQspiCommandParameters commandProgram4ByteQuadInput = new SQspiCommandParameters
            ("Write 4 Byte Addressing", 0x42, 1, 1, 1, 4, 0, 0, 5, 6, 252, 0, 191);

            // The settings object copies this instance's fields; fields not assigned in this
            // class, such as DutId, DataWidth, DataMode, EraseTimeoutMs and BlankState, come in as
            // the base left them. Each register mask keeps exactly the bits that FootNotes does
            // not mark reserved or read-only: for example, status mask 156 = b10011100 keeps SRWD
            // (bit 7) and BP[2:0] (bits 4-2), while mask 3 = b00111111 drops reserved bits 7-6.
            Parameters = new AlgoS25FS512SAlgorithmSettings(this)
            {
                DutId = DutId,
                PageSize = PageSize,
                NumUserPages = NumUserPages,
                ClockSpeed = ClockSpeed,
                DataWidth = DataWidth,
                DataMode = DataMode,
                IoVoltage = IoVoltage,
                InitTimeoutMs = InitTimeoutMs,
                BusyTimeoutMs = BusyTimeoutMs,
                EraseTimeoutMs = EraseTimeoutMs,
                ChipId = ChipId,
                BlankState = BlankState,
                OtpPageSize = 32,
                StatusRegisterMask = 156,    // b10011100
                ConfigurationRegisterMask1 = 46,    // b00101110
                ConfigurationRegisterMask2 = 239,   // b11101111
                ConfigurationRegisterMask3 = 63,    // b00111111
                ConfigurationRegisterMask4 = 243,   // b11110011
                InterfaceMode = S25XInterfaceMode.Spi,
                SectorSetup = S25XSectorStructureType.BottomHybridConfiguration,
                SectorSize = S25XSectorSize.Sectors64Kb,
                SectorSizeIsVariable = true,
                Support4ByteAddressing = true,
                ProtectionMode = ProtectionType.DefaultPersistentProtection,
                OptimalVolatileRegisterSetup = new byte[] { 0x00, 0x02, 0x88, 0x30, 0x10 }
            };

            // Binds the shared data object to the v04 API and these settings; the erase and
            // several pre- and post-region operations below receive this same instance.
            AlgoS25FS512SData.Init(FpgaApiV04, Parameters);

            Dictionary<string, string> regionParametersCrc = new Dictionary<string, string>();
            // 8,388,608 bytes is exactly half of the 16,777,216-byte array; the value is passed as
            // a string because the properties dictionary is string-to-string.
            regionParametersCrc.Add("MaxSubRangeSize", "8388608");

            // The main array as a CRC32 region of NumUserPages pages; the same quad read command
            // is passed in both read positions, followed by the quad page program.
            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, regionParametersCrc, FpgaApiV04, Parameters, commandReadQuadOutput, commandReadQuadOutput, commandQuadPageProgram);
            MemoryRegions.Add(FlashCrc32);

            Dictionary<string, string> regionPropertiesSsr = new Dictionary<string, string>();
            // Thirty-two entries here together with OtpPageSize = 32 give the 32 × 32 = 1024 bytes
            // that FootNotes gives for the OTP space; the region uses the single-line read and
            // program commands.
            SecureSiliconRegion = new AlgoS25FS512SSsr("Secure Silicon Region", 32, regionPropertiesSsr, FpgaApiV04, Parameters,
                commandRead4ByteOutput, commandProgram4ByteQuadInput);
            MemoryRegions.Add(SecureSiliconRegion);

            // These two take the untyped FpgaApi rather than the v04 cast, so they do not depend
            // on that cast succeeding.
            PowerUp = new PowerUpOperation(FpgaApi, Parameters);
            PowerDown = new PowerDownOperation(FpgaApi, Parameters);

            // Operations are appended in this sequence: identity check and device setup first,
            // then PPB unlock and clear, status and configuration, unique ID, and the two QPI mode
            // operations.
            PreRegionOperations.Add(new AlgoS25FS512SIdCheckAndDeviceSetup(FpgaApiV04, Parameters, AlgoS25FS512SData));
            PreRegionOperations.Add(new AlgoS25FS512SUnlockAndClearPPB(FpgaApiV04, Parameters, AlgoS25FS512SData));
            PreRegionOperations.Add(new AlgoS25FS512SPreRegionStatusAndConfig(Parameters, AlgoS25FS512SData));
            PreRegionOperations.Add(new AlgoS25FS512SReadUniqueId(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoS25FS512SEnableQpiMode(AlgoS25FS512SData));
            PreRegionOperations.Add(new AlgoS25FS512SDisableQpiMode(AlgoS25FS512SData));
            // Post-region work is appended in this sequence, starting with the secure silicon lock
            // bits, then status and configuration, PPB, data learning and password registers.
            PostRegionOperations.Add(new AlgoS25FS512SSsrLockBits(FpgaApiV04, Parameters));
            PostRegionOperations.Add(new AlgoS25FS512SPostRegionStatusAndConfig(Parameters, AlgoS25FS512SData, 0));
            PostRegionOperations.Add(new AlgoS25FS512SPpbSettings(FpgaApiV04, Parameters));
            PostRegionOperations.Add(new AlgoS25FS512SDataLearningRegister(FpgaApiV04, Parameters, 0));
            PostRegionOperations.Add(new AlgoS25FS512SPasswordRegister(FpgaApiV04, Parameters));
            // Appended last; FootNotes states that programming the ASP register permanently locks
            // CR1NV[5:2], CR2NV to CR4NV, the password and the data learning registers. If the
            // list runs in order, moving this earlier would make the later register writes fail.
            PostRegionOperations.Add(new AlgoS25FS512SAspRegister(FpgaApiV04, Parameters));

            // The erase operation shares the same API, settings and data object as the regions and
            // operations above.
            EraseOperation = new AlgoS25FS512SErase(FpgaApiV04, Parameters, AlgoS25FS512SData);
        }
    }
}
