/*
 * Extends the 512S settings shared by every 127S operation with Status Register 2 and AutoBoot
 * masks and a reference to the owning algo.
 */
using MelmeTro.AlgoS25FL512S;

namespace MelmeTro.AlgoS25FS127S
{
    public class AlgoS25FL127SAlgorithmSettings : AlgoS25FL512SAlgorithmSettings // driver settings
    {

        public byte StatusRegister2Mask { get; set; }
        public uint AutoBootRegisterMask { get; set; }
        public AlgoS25FL127S Ref;

        public AlgoS25FL127SAlgorithmSettings(AlgoS25FL127S classRef) : base(classRef)
        {
            Ref = classRef;
        }
    }
}
