using System.ComponentModel;

namespace MelmeTro.AlgoS70FL01GS
{
   #region Enumerations

   public enum ProtectionType
   {
      [Description("0xFF: Default Persistent Protection Mode (default)")]
      DefaultPersistentProtection = 0xFF,

      [Description("0xFD: Select Persistent Protection Mode")]
      PersistentProtectionMode      = 0xFD,

      [Description("0xFB: Select Password Protection Mode")]
      PasswordProtectionMode        = 0xFB
   }

   /// <summary>
   /// Values are byte counts: 65536 and 262144.
   /// </summary>
   public enum S25XSectorSize
   {
      Sectors64Kb   = 64       * 1024,
      Sectors256Kb  = 64 * 4   * 1024,
   }

   /// <summary>
   /// Die selector; only die 0 and die 1 exist.
   /// </summary>
   public enum DieIndex
   {
      DIE_INDEX0 = 0x0,
      DIE_INDEX1 = 0x1
   }

   /// <summary>
   /// SPI opcodes. Bit 2 of the ASP register tells password mode.
   /// </summary>
   public enum Command
   {
      WriteEnable               = 0x06,
      ReadAspRegister = 0x2B,
      WriteRegionLockBits       = 0x42,
      ReadOTPRegion             = 0x4B,
      ClearPPB                  = 0xE4,
   }

   /// <summary>
   /// Wait for the password unlock, passed to the hardware API.
   /// </summary>
   public enum PasswordDelay
   {
      tPASSUL = 10,
   }

   /// <summary>
   /// Register read opcodes of the memory device.
   /// </summary>
   public static class S25X1XSMemoryDevice
   {
      public enum RegisterReadCommand
      {
         StatusRegister = 0x05,
         Configuration1 = 0x35,
      }
   }

   #endregion Enumerations
}
