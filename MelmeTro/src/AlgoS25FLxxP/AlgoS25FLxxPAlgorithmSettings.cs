using MelmeTro.AlgoS25FL128P;
using DataIO.Viper.DriverInterface.Driver;

namespace MelmeTro.AlgoS25FLxxP
{
    /// <summary>
    /// A container for parameters used throughout the Algo implementation
    /// </summary>
    public class AlgoS25FLxxPAlgorithmSettings : AlgoS25FL128PAlgorithmSettings
    {
        /// <summary>
        /// Reference to <see cref="AlgoS25FLxxP"/>
        /// </summary>
        public new AlgoS25FLxxP Ref;

        /// <summary>
        /// A mask to apply to the Configuration Register
        /// </summary>
        public byte ConfigurationRegisterMask = 0x00;

        /// <summary>
        /// Constuctor
        /// </summary>
        /// <param name="classRef">Reference to <see cref="AlgoS25FLxxP"/>"/></param>
        public AlgoS25FLxxPAlgorithmSettings(AlgoS25FLxxP classRef)
            : base(classRef)
        {
            // A new field hides the base class Ref, so code that sees this object through the base
            // type reads the base field instead.
            Ref = classRef;
        }
    }

    /// <summary>
    /// Values of JobProcessEnum: a program job (All) or a verify-only job.
    /// </summary>
    public enum RunOperationsEnum
    {
        All    = 0,
        Verify = 1,
    }

    /// <summary>
    /// Values of JobBceProcessEnum: 1 erase, 2 blank check, 3 erase and blank check, 4 blank check,
    /// erase and blank check.
    /// </summary>
    public enum BceRunOperationsEnum
    {
        BlankCheckOnly = 1,
        BlankCheck     = 2,
        Erase          = 3,
        ForceErase     = 4,
    }

    /// <summary>
    /// Region indexes, in the order Init adds the regions.
    /// </summary>
    public enum RegionMaskEnum
    {
        Flash = 0,
        Otp   = 1,
    }

    /// <summary>
    /// Byte addresses in the OTP area that hold the region lock bits.
    /// </summary>
    internal class LockByteAddress
    {
        /// <summary>
        /// The trailing comments on 0x113 and 0x112 give opposite region ranges from the
        /// Configurable labels in AlgoS25FLxxPOtp.
        /// </summary>
        public const uint LOCK_BYTE_ADDRESS0_X100 = 0x100;   // Region 1-2
        public const uint LOCK_BYTE_ADDRESS0_X113 = 0x113;   // Region 3-10
        public const uint LOCK_BYTE_ADDRESS0_X112 = 0x112;   // Region 11-18
        public const uint LOCK_BYTE_ADDRESS0_X214 = 0x214;   // Region 19-26
        public const uint LOCK_BYTE_ADDRESS0_X215 = 0x215;   // Region 27-34
    }
}
