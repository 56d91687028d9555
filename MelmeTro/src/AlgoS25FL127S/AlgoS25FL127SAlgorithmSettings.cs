using AlgoApi;
using MelmeTro.AlgoS25FL512S;

namespace MelmeTro.AlgoS25FL127S
{
    /// <summary>
    /// S25FL127S specific Algorithm Settings
    /// </summary>
    public class AlgoS25FL127SAlgorithmSettings : AlgoS25FL512SAlgorithmSettings
    {
        /// <summary>
        /// Gives operations that receive these settings a way back to the driver instance.
        /// </summary>
        public AlgoS25FL127S Ref;
        
        /// <summary>
        /// S25FL127S specific status2 register bit mask
        /// </summary>
        public byte StatusRegister2Mask { get; set; }                


        /// <summary>
        /// The same driver reference is passed to the base settings and kept in Ref.
        /// </summary>
        public AlgoS25FL127SAlgorithmSettings(AlgoS25FL127S classRef) : base(classRef)
        {
            Ref = classRef;
        }
    }
}
