/*
 * Programs Secure Silicon Region pages from a multi-slice. For each page in the slice except page
 * 0, it sends write enable 0x06 and copies that page from slice.Data into one page-sized buffer.
 * It then writes the buffer with command 0x42 at page × OtpPageSize. A slice that is page 0 alone
 * writes nothing, and all lifecycle methods except BeginWrite are empty.
 */
using System;
using System.Collections.ObjectModel;
using AlgoApi;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Driver.SpecialFeature;
using MelmeTro.AlgoS25FL512S;


namespace MelmeTro.AlgoS25FLxxS
{
    [Serializable]
    public class SsrWriteOperationV04 : IConsumeData
    {

        private SQspiCommandParameters _writeCommand;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private bool _enabled = true;
        private AlgoS25FL512SAlgorithmSettings _parms;
        private IAlgoFpgaV04 _api;
        /// <summary>
        /// A single buffer, one OTP page long, reused for every page written.
        /// </summary>
        private byte[] _writeBuffer;

        #region IConsumeDataImplementation
        public string Name { get { return "Program"; } }
        public bool Optional { get { return true; } }
        public bool Enabled { get { return _enabled; } set { _enabled = value; } }
        public bool ModifiesDevice { get { return true; } }
        public long SliceSize { get { return _parms.OtpPageSize; } }
        #endregion

        public SsrWriteOperationV04(IAlgoFpgaV04 apiV04, AlgoS25FL512SAlgorithmSettings parameters, SQspiCommandParameters writeCommand)
        {
            _parms = parameters;
            _api = apiV04;
            _writeCommand = writeCommand;
            _enabled = true;
            _writeBuffer = new byte[_parms.OtpPageSize];
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
        }

        public void BeginWrite(IMultiSlice slice)
        {

            // Only a slice that is page 0 alone skips the loop entirely.
            if (slice.SliceOffset != 0 || slice.NumberOfSlices != 1)
            {
                for (uint i = (uint)(slice.SliceOffset); i < slice.NumberOfSlices + slice.SliceOffset; i++)
                {
                    // i is the absolute page, and counter indexes into slice.Data. For example,
                    // offset 2 with 3 slices writes pages 2, 3 and 4 from data offsets 0, 1 and 2
                    // pages in.
                    uint counter = (uint)(i - slice.SliceOffset);
                    // Page 0 is never written, even when it is part of a larger slice.
                    if (i > 0)
                    {
                        uint response;
                        //write enable = 0x06XXXXXX
                        if (_api.SendCommand(out response, 0x06))
                        {
                            Console.WriteLine("Write Enable Command Failed Status Value = {0}", response);
                        }
                        Array.Copy(slice.Data, counter * _parms.OtpPageSize, _writeBuffer, 0, _parms.OtpPageSize);
                        // The address is the page index times the page size, so page 3 with
                        // 256-byte pages goes to 0x300.
                        _api.WriteSpecialMemory(AlgoS25FLxxSData.GetCommandByteArray(0x42, (uint)(i * _parms.OtpPageSize),
                                                                                  _parms.Support4ByteAddressing),
                                                                                  _writeBuffer, 
                                                                                  10, 8);
                    }
                }
            }

        }

        public void EndWrite(IMultiSlice slice)
        {
        }

        public void EndRange()
        {
        }

        /// <summary>
        /// Validate and Test return false without adding errors; Get and Put return null.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public string Get(string msg)
        {

            return null;
        }

        public string Put(string cmd)
        {

            return null;
        }

    }
}
