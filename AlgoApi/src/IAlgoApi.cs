using System;

namespace AlgoApi
{
    /// <summary>
    /// The programmer hardware API that the operations drive the device with. Every call runs to
    /// completion, except EraseDevice, BeginVerifyData and BeginWriteData, which EndVerifyData completes.
    /// </summary>
    public interface IAlgoApi
    {
        string CreateStringFromBuffer(string prefix, byte[] buffer);

        /// <summary>
        /// True selects the second die.
        /// </summary>
        void EnableChipSelect2(bool enable);

        void ResetCommandInterface();

        /// <summary>
        /// Sends one opcode. Returns true when the command failed.
        /// </summary>
        bool SendCommand(out UInt32 status, byte command, UInt32 address = 0, UInt32 addressByteCount = 0, UInt32 commandBits = 8);

        /// <summary>
        /// Sends the opcode and reads bufferLength bytes back.
        /// </summary>
        apiResponseDetails ReadSpecialData(byte serialBuffer, UInt32 bufferLength, UInt32 waitTime = 10, UInt32 rdId = 0);

        /// <summary>
        /// Sends commandBytes (opcode, address, dummy byte) and reads readLength bytes back. With no
        /// command bytes, readLength is the lone opcode to send.
        /// </summary>
        apiResponseDetails ReadSpecialMemory(byte[] commandBytes, UInt32 readLength, UInt32 waitTime = 10, UInt32 commandBits = 8, UInt32 wordSize = 1);

        /// <summary>
        /// Sends commandBytes (opcode and address) followed by data. No write enable is sent.
        /// </summary>
        spiApiResponse WriteSpecialMemory(byte[] commandBytes, byte[] data, UInt32 waitTime, UInt32 commandBits);

        /// <summary>
        /// Sends byteCount bytes of value, most significant byte first.
        /// </summary>
        spiApiResponse WriteRegister(SQspiCommandParameters cmd, UInt32 value, UInt32 byteCount);

        /// <summary>
        /// Sends count erase commands, at startAddress and then every sectorSize bytes.
        /// </summary>
        void EraseDevice(SQspiCommandParameters cmd, UInt32 count, UInt32 sectorSize, UInt32 startAddress, UInt32 addressStep = 0);

        /// <summary>
        /// Starts comparing numberOfPages pages from page pageOffset with the data the host streams.
        /// </summary>
        spiApiResponse BeginVerifyData(SQspiCommandParameters cmd, long numberOfPages, long pageSize, long sliceSize, long pageOffset, long transferSize = 0);

        /// <summary>
        /// Completes the pending erase, write or verify.
        /// </summary>
        spiApiResponse EndVerifyData(UInt32 timeoutValue);

        /// <summary>
        /// Reads numberOfPages pages from page pageOffset into data.
        /// </summary>
        void ReadData(SQspiCommandParameters cmd, UInt32 pageOffset, UInt32 numberOfPages, UInt32 pageSize, byte[] data, UInt32 timeoutMs);
    }
}
