/*
 * Enumerations for this device family, all with explicit values: protection mode codes, sector
 * layout and size, address length and interface mode.
 */
using System.ComponentModel;

namespace MelmeTro.AlgoS25FS512S
{
   #region Enumerations

   /// <summary>
   /// Each protection code differs from 0xFF in at most one bit, and its Description repeats the
   /// code.
   /// </summary>
   public enum ProtectionType
   {
      [Description("0xFF: Default Persistent Protection Mode (default)")]
      DefaultPersistentProtection = 0xFF,

      [Description("0xFD: Select Persistent Protection Mode")]
      PersistentProtectionMode      = 0xFD,

      [Description("0xFB: Select Password Protection Mode")]
      PasswordProtectionMode        = 0xFB
   }

   public enum S25XSectorStructureType
   {
      UniformSectors                = 0,
      BottomHybridConfiguration     = 1,
      TopHybridConfiguration        = 2,
   }

   public enum S25XSectorSize
   {
      Sectors64Kb   = 64       * 1024,
      Sectors256Kb  = 64 * 4   * 1024,
   }

   /// <summary>
   /// Members equal the address byte counts, 3 or 4, so a value can be used directly as a count.
   /// </summary>
   public enum S25XAddressLengthByte
   {
      ADDRBYTE3 = 3,
      ADDRBYTE4 = 4,
   }

   public enum S25XInterfaceMode
   {
      Spi                           = 0,

      Qpi                           = 1,
   }

   #endregion Enumerations
}
