namespace MelmeTro.AlgoS70FL01GS
{
    /// <summary>
    /// Sector structure operational modes for S25X architecture flash memory devices.
    /// Defines the sector layout configuration with bottom or top boot sector arrangements.
    /// </summary>
    public enum S25XSectorStructureType
    {
        /// <summary>
        /// Uniform sector structure.
        /// Sector Structure Type: Uniform
        /// </summary>
        UniformSectors = 0,
        /// <summary>
        /// Bottom hybrid sector configuration.
        /// Sector Structure Type: Hybrid, Bottom
        /// </summary>
        BottomHybridConfiguration = 1,
        /// <summary>
        /// Top hybrid sector configuration.
        /// Sector Structure Type: Hybrid, Top
        /// </summary>
        TopHybridConfiguration = 2
    }
}
