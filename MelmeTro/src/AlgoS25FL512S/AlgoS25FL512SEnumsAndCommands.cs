namespace MelmeTro.AlgoS25FL512S
{
   #region Enumerations

   public enum S25XSectorStructureType
   {
      UniformSectors                = 0,
      BottomHybridConfiguration     = 1,
      TopHybridConfiguration        = 2,
   }

   public enum S25XSectorSize
   {
      Sectors64Kb   = 64       * 1024,
      /// <summary>
      /// Byte count, so 64 * 4 * 1024 = 262144.
      /// </summary>
      Sectors256Kb  = 64 * 4   * 1024,
   }

   #endregion Enumerations

   /// <summary>
   /// Read opcodes.
   /// </summary>
   public static class ReadCommand
   {
      public const byte ReadStatusRegister_1      = 0x05;
      public const byte ReadConfigurationRegister = 0x35;
      public const byte ReadPpb                   = 0xE2;
   }

   /// <summary>
   /// Write opcodes.
   /// </summary>
   public static class WriteCommand
   {
      public const byte WriteRegister_0x01         = 0x01;
      public const byte SetPersistentProtectionBit = 0xE3;
   }

   /// <summary>
   /// Dummy clocks of a read: one byte on one lane.
   /// </summary>
   public static class DummyClocks
   {
      public const byte Cypress_8bit = 8;
   }
}
