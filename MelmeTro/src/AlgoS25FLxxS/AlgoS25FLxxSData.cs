/*
 * Wraps two status-register commands and a command-byte builder that the device operations share.
 * Init must be called with the FPGA API and settings before ResetStatusRegister or
 * ProgrammingErrorBitIsSet, which both go through the stored API. GetCommandByteArray is static
 * and needs no setup.
 */
using AlgoApi;
using MelmeTro.AlgoS25FL512S;
using DataIO.Logger;
using System;
using ViperExceptions;

namespace MelmeTro.AlgoS25FLxxS
{
    public class AlgoS25FLxxSData
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        protected IAlgoFpgaV04 _api;
        protected AlgoS25FL512SAlgorithmSettings _parms;

        public AlgoS25FLxxSData() {}

        public void Init(IAlgoFpgaV04 api, AlgoS25FL512SAlgorithmSettings parameter)
        {
            _api = api;
            _parms = parameter;
        }
        public void ResetStatusRegister()
        {
            SQspiCommandParameters resetStatusRegisterCmd = new SQspiCommandParameters("Reset Status Register", 0x30, 1, 0, 0, 0, 0x00, 0, 5, 6, 0xFC, 0x00, 0xFF); //Status register mask is 0xFF so all the bits will be reset.
            _api.WriteCmdFifoData(resetStatusRegisterCmd, 0x00, Array.Empty<byte>(), false, false);
        }

        /// <summary>
        /// Reads one status byte and returns true if bit 5 (0x20) or bit 6 (0x40) is set; the
        /// device help text lists these bits as erase error and programming error. For example,
        /// 0x40 or 0x60 gives true and 0x1C gives false.
        /// </summary>
        public bool ProgrammingErrorBitIsSet()
        {
            byte[] regValueReadBack;
        
            SQspiCommandParameters readStatusRegisterCmd = new SQspiCommandParameters("Read Status Register", 0x05, 1, 0, 1, 0, 0x0, 0);
            _api.ReadDataFifo(readStatusRegisterCmd, 0x00, 1, 1, out regValueReadBack);

            return (regValueReadBack[0] & 0b00100000) == 0b00100000 ||
                   (regValueReadBack[0] & 0b01000000) == 0b01000000;
        }

        /// <summary>
        /// Places the address after the command, most significant byte first. Command C with
        /// address 0x12345678 gives {C,0x34,0x56,0x78} in 3-byte mode, which drops the top byte, or
        /// {C,0x12,0x34,0x56,0x78} in 4-byte mode. includeDummyByte appends one 0xFF.
        /// </summary>
        public static byte[] GetCommandByteArray(byte command, uint address, bool addressIs4Bytes, bool includeDummyByte = false)
        {
            var address0 = (byte)(address & 0x000000FF);
            var address1 = (byte)((address >> 8) & 0x000000FF);
            var address2 = (byte)((address >> 16) & 0x000000FF);
            var address3 = (byte)((address >> 24) & 0x000000FF);
            var array = includeDummyByte ? new byte[] { command, address2, address1, address0, 0xFF } : new byte[] { command, address2, address1, address0 };
            
            if (addressIs4Bytes)
                array = includeDummyByte ? new byte[] { command, address3, address2, address1, address0, 0xFF } : new byte[] { command, address3, address2, address1, address0 };
            return array;
        }
    }
}
