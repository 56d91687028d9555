using AlgoDioBase;

namespace MelmeTro.AlgoS25FS512S
{
    /// <summary>
    /// Settings shared by the regions and operations of the S25FS512S family. Ref gives the
    /// operations the register values the user set on the algorithm.
    /// </summary>
    public class AlgoS25FS512SAlgorithmSettings : StdSpiAlgorithmSettings
    {
        public AlgoS25FS512S Ref;

        public byte ConfigurationRegisterMask1 { get; set; }
        public byte ConfigurationRegisterMask2 { get; set; }
        public byte ConfigurationRegisterMask3 { get; set; }
        public byte ConfigurationRegisterMask4 { get; set; }

        /// <summary>
        /// The interface the device answers in now; the register steps keep it in step with the device.
        /// </summary>
        public S25XInterfaceMode InterfaceMode { get; set; }
        public S25XAddressLengthByte AddressLengthByte { get; set; }

        public S25XSectorStructureType SectorSetup { get; set; }
        public S25XSectorSize SectorSize { get; set; }

        /// <summary>
        /// True when configuration register 3 selects the sector size.
        /// </summary>
        public bool SectorSizeIsVariable { get; set; }

        public ProtectionType ProtectionMode { get; set; }

        /// <summary>
        /// Values of the volatile registers SR1V, CR1V, CR2V, CR3V and CR4V while programming.
        /// </summary>
        public byte[] OptimalVolatileRegisterSetup { get; set; }

        public AlgoS25FS512SAlgorithmSettings(AlgoS25FS512S classRef)
        {
            Ref = classRef;
        }
    }
}
