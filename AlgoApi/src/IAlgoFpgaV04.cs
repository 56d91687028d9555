using System;

namespace AlgoApi
{
    /// <summary>
    /// The V04 generation of the hardware API: command FIFO access and streamed writes on top of IAlgoApi.
    /// </summary>
    public interface IAlgoFpgaV04 : IAlgoApi
    {
        /// <summary>
        /// Sends the command with its address and reads numBytesToRead bytes into data.
        /// </summary>
        spiApiResponse ReadDataFifo(SQspiCommandParameters cmd, UInt32 address, UInt32 numPreCommandBytesToDuplicate, UInt32 numBytesToRead, out byte[] data);

        /// <summary>
        /// Sends the command with its address and data. checkStatus polls the command's status check;
        /// checkError then reports the command's error bits as a failure.
        /// </summary>
        spiApiResponse WriteCmdFifoData(SQspiCommandParameters cmd, UInt32 address, byte[] data = null, bool checkStatus = true, bool checkError = true);

        /// <summary>
        /// Starts writing numberOfPages pages from page pageOffset with the data the host streams.
        /// </summary>
        spiApiResponse BeginWriteData(SQspiCommandParameters cmd, long numberOfPages, long pageSize, long pageOffset, long transferSize = 0);

        /// <summary>
        /// Reads numberOfPages pages from page pageOffset into data.
        /// </summary>
        void ReadData(SQspiCommandParameters cmd, UInt32 pageOffset, UInt32 numberOfPages, UInt32 pageSize, UInt32 transferSize, byte[] data, UInt32 timeoutMs);
    }
}
