using AlgoApi;
using MelmeTro.AlgoS25FL512S;

namespace MelmeTro.AlgoS25FS127S
{
    /// <summary>
    /// Helper shared by the register operations. Init must be called before any other method.
    /// </summary>
    public class AlgoS25FL127SData
    {
        protected IAlgoApi _api;
        protected AlgoS25FL127SAlgorithmSettings _parms;

        public AlgoS25FL127SData()
        {
        }

        public void Init(IAlgoApi api, AlgoS25FL127SAlgorithmSettings parameter)
        {
            _api = api;
            _parms = parameter;
        }

        /// <summary>
        /// Sets the page size and sector layout from the register values the user set: status register
        /// 2 bit 6 selects 512-byte pages and bit 7 uniform 256 KB sectors, and configuration register 1
        /// bit 2 puts the 4 KB sectors at the top. The array size stays the same.
        /// </summary>
        public void SetSectorSetup()
        {
            long arraySize = _parms.NumUserPages * _parms.PageSize;
            _parms.PageSize = (_parms.Ref.StatusReg2 & 0x40) == 0x40 ? 512 : 256;
            _parms.NumUserPages = arraySize / _parms.PageSize;
            _parms.SectorSetup = S25XSectorStructureType.BottomHybridConfiguration;
            _parms.SectorSize = S25XSectorSize.Sectors64Kb;
            if ((_parms.Ref.ConfigReg1 & 0x04) == 0x04)
            {
                _parms.SectorSetup = S25XSectorStructureType.TopHybridConfiguration;
            }
            if ((_parms.Ref.StatusReg2 & 0x80) == 0x80)
            {
                _parms.SectorSize = S25XSectorSize.Sectors256Kb;
                _parms.SectorSetup = S25XSectorStructureType.UniformSectors;
            }
        }
    }
}
