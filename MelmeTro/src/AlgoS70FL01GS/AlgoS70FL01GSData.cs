/*
 * Shared helpers for a two-die device: status-register checks, command byte building and
 * sector-layout setup from configuration register values. Init must run before the instance
 * methods, because the API and settings fields are only set there. GetCommandByteArray is static
 * and needs neither.
 */
using AlgoApi;
using DataIO.Logger;

namespace MelmeTro.AlgoS70FL01GS
{
    public class AlgoS70FL01GSData
    {
        protected IAlgoApi _api;
        protected AlgoS70FL01GSAlgorithmSettings _parms;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public AlgoS70FL01GSData()
        {
        }

        public void Init(IAlgoApi api, AlgoS70FL01GSAlgorithmSettings parameter)
        {
            _api = api;
            _parms = parameter;
        }

        public void ResetStatusRegister()
        {
            _api.SendCommand(out uint _, 0x30, 0x0, 0x0, 8);
        }

        public bool ProgrammingErrorBitIsSet()
        {
            var statusRegister = _api.ReadSpecialData(0x05, 0x01, 8, 8); // cmdStatusReg = 0x05
            // True when bit 6 (0x40) or bit 5 (0x20) of the status byte is set: 0x20 or 0x60 gives
            // true, 0x03 gives false.
            return (statusRegister.ResponseData[0] & 0x40) == 0x40 || (statusRegister.ResponseData[0] & 0x20) == 0x20;
        }

        /// <summary>
        /// Address bytes follow the command, most significant first. For address 0x01234567 the
        /// 3-byte form is {cmd, 0x23, 0x45, 0x67}, dropping 0x01, and the 4-byte form is {cmd,
        /// 0x01, 0x23, 0x45, 0x67}. A dummy byte appends 0xFF.
        /// </summary>
        public static byte[] GetCommandByteArray(byte command, uint address, bool addressIs4Bytes, bool includeDummyByte = false)
        {
            byte b0 = (byte)((address >> 0) & 0xFF);
            byte b1 = (byte)((address >> 8) & 0xFF);
            byte b2 = (byte)((address >> 16) & 0xFF);
            byte b3 = (byte)((address >> 24) & 0xFF);
            // default is 3-byte address, with optional following dummy byte
            byte[] arrCmdAdrDum = includeDummyByte ? new byte[] { command, b2, b1, b0, 0xFF } : new byte[] { command, b2, b1, b0 };
            if (addressIs4Bytes) // if 4-byte is true...
            {
                arrCmdAdrDum = includeDummyByte ? new byte[] { command, b3, b2, b1, b0, 0xFF } : new byte[] { command, b3, b2, b1, b0 };
            }
            return arrCmdAdrDum;
        }

        public void SetSectorSetup(DieIndex dieIndex)
        {
            // Die 0 reads ConfigReg1Die0 and any other index reads ConfigReg1Die1. Bit 2 set
            // switches that die to the top hybrid layout, and a clear bit leaves the current
            // setting as it is.
            switch (dieIndex == DieIndex.DIE_INDEX0)
            {
                case true:                   
                    if ((_parms.Ref.ConfigReg1Die0 & 0x4) == 0x4)
                    {
                        _parms.SectorSetupDie0 = S25XSectorStructureType.TopHybridConfiguration;
                    }
                    break;
                default:                    
                    if ((_parms.Ref.ConfigReg1Die1 & 0x4) == 0x4)
                    {
                        _parms.SectorSetupDie1 = S25XSectorStructureType.TopHybridConfiguration;
                    }
                    break;
            }
        }
    }
}
