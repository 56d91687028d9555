namespace MelmeTro.AlgoS25FL127S
{
    /// <summary>
    /// Main-array opcodes with a four-byte address. Sector is the 4 KB parameter sector erase and
    /// SectorEraseP4 the 64 KB or 256 KB sector erase.
    /// </summary>
    public enum FourByteAddressing
    {
        Read                = 0x13,
        ReadQuad            = 0x6C,
        PageProgrammingQuad = 0x34,
        Sector              = 0x21,
        SectorEraseP4       = 0xDC,
    }

    /// <summary>
    /// Secure silicon region opcodes with a three-byte address.
    /// </summary>
    public enum ThreeByteAddressing
    {
        ReadOtp        = 0x4B,
        ProgrammingOtp = 0x42,
    }

    /// <summary>
    /// Opcodes of the status, configuration and ASP registers.
    /// </summary>
    public static class FL127SCsrCommands
    {
        public const byte WriteStatusAndConfigurationRegister = 0x01;
        public const byte ReadStatusRegister1                 = 0x05;
        public const byte ReadStatusRegister2                 = 0x07;
        public const byte ReadAdvanceSectorProtectionRegister = 0x2B;
        public const byte ReadConfigurationRegister           = 0x35;
    }
}
