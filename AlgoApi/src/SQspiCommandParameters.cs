/*
 * Bundles the settings for one serial command: an operation name, the instruction, per-phase bus
 * widths, address byte count, mode, dummy clocks and status-check values. Being a struct, each
 * copy is independent; one constructor takes every value, and the other fills the status fields
 * with fixed defaults.
 */
using System;

namespace AlgoApi
{
    public struct SQspiCommandParameters
    {
        public string AlgoOpCommand;
        public UInt32 Instruction;
        public UInt32 AddressByteCount;
        public UInt32 Mode;
        public UInt32 Dummy;
        public UInt32 CmdBusWidth;
        public UInt32 AddrBusWidth;
        public UInt32 DataBusWidth;
        public UInt32 StatusCheckCmd;
        public UInt32 WriteEnableCmd;
        public UInt32 StatusCheckMask;
        public UInt32 StatusCheckExp;
        public UInt32 StatusCheckError;

        /// <summary>
        /// Sets every field straight from its arguments; the parameter order differs from the field
        /// order, with the three bus widths coming before the address byte count.
        /// </summary>
        public SQspiCommandParameters(string command, UInt32 instr, UInt32 cmdBusWidth, UInt32 addressBusWidth,
            UInt32 dataBusWidth, UInt32 addressByteCnt, UInt32 mode, UInt32 dummyClocks, UInt32 statusCheckCmd,
            UInt32 writeEnableCmd, UInt32 statusCheckMask, UInt32 statusCheckExp, UInt32 statusCheckError)
        {
            AlgoOpCommand = command;
            Instruction = instr;
            CmdBusWidth = cmdBusWidth;
            AddrBusWidth = addressBusWidth;
            DataBusWidth = dataBusWidth;
            AddressByteCount = addressByteCnt;
            Mode = mode;
            Dummy = dummyClocks;
            StatusCheckCmd = statusCheckCmd;
            WriteEnableCmd = writeEnableCmd;
            StatusCheckMask = statusCheckMask;
            StatusCheckExp = statusCheckExp;
            StatusCheckError = statusCheckError;
        }

        /// <summary>
        /// For commands without explicit status settings, the status and write-enable commands and
        /// the expected value become zero, while the mask and error value become all ones
        /// (0xffffffff).
        /// </summary>
        public SQspiCommandParameters(string command, UInt32 instr, UInt32 cmdBusWidth, UInt32 addressBusWidth,
            UInt32 dataBusWidth, UInt32 addressByteCnt, UInt32 mode, UInt32 dummyClocks)
        {
            AlgoOpCommand = command;
            Instruction = instr;
            CmdBusWidth = cmdBusWidth;
            AddrBusWidth = addressBusWidth;
            DataBusWidth = dataBusWidth;
            AddressByteCount = addressByteCnt;
            Mode = mode;
            Dummy = dummyClocks;
            StatusCheckCmd = 0;
            WriteEnableCmd = 0;
            StatusCheckExp = 0;
            StatusCheckMask = 0xffffffff;
            StatusCheckError = 0xffffffff;
        }
    }


}
