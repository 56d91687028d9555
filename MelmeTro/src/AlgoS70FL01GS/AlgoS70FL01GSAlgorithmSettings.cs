using System.Diagnostics;
using AlgoApi;
using AlgoDioBase;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using Debug = System.Diagnostics.Debug;

namespace MelmeTro.AlgoS70FL01GS
{
    /// <summary>
    /// The AlgorithmSettings Class for the S70FL01GS Algorithm
    /// </summary>
    public class AlgoS70FL01GSAlgorithmSettings : StdSpiAlgorithmSettings
    {
        #region Config Register Bit Masks

        /// <summary>
        /// Bitwise mask for Configuration Register
        /// </summary>
        public byte ConfigurationRegisterMask { get; set; }

        #endregion

        #region Sector Structure Settings

        /// <summary>
        /// Selected sector structure for Die0
        /// </summary>
        public S25XSectorStructureType SectorSetupDie0 { get; set; }

        /// <summary>
        /// Selected sector structure for Die1
        /// </summary>
        public S25XSectorStructureType SectorSetupDie1 { get; set; }
        
        /// <summary>
        /// Selected sector size for Die0
        /// </summary>
        public S25XSectorSize SectorSizeDie0 { get; set; }
        
        /// <summary>
        /// Selected sector size for Die1
        /// </summary>
        public S25XSectorSize SectorSizeDie1 { get; set; }

        #endregion

        #region AutoBoot Settings

        /// <summary>
        /// The OTP enabled bits of the autoboot register
        /// </summary>
        public uint AutoBootRegisterMask { get; set; }

        #endregion
        
        #region Collect Device Info Variables

        /// <summary>
        /// Unique ID read from die 1. CollectDeviceInfo reports it next to UniqueId, which it uses
        /// for die 0.
        /// </summary>
        public byte[] UniqueIdDie1 { get; set; }

        #endregion
        
        /// <summary>
        /// Back reference to the algorithm that created these settings, set once in the
        /// constructor.
        /// </summary>
        public AlgoS70FL01GS Ref;

        /// <summary>
        /// Number of pages per die
        /// </summary>
        public uint NumUserPagePerDie;
        
        /// <summary>
        /// Creates the settings for the given algorithm
        /// </summary>
        /// <param name="classRef">The owning algorithm</param>
        public AlgoS70FL01GSAlgorithmSettings(AlgoS70FL01GS classRef)
        {
            // Only the owner is stored here. Everything else is filled in by the object
            // initializer in AlgoS70FL01GS.Init.
            Ref = classRef;
        }

    }
}
