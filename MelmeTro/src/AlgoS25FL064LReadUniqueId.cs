/*
 * Reads a 16-byte unique ID from the flash device through the FPGA API's special-memory read and
 * stores it in the shared algorithm settings. Run builds a command frame, sends it, checks the
 * status and the reply length, and only then replaces _parms.UniqueId. Code that reads UniqueId
 * from the same settings object needs Run to have finished first. Validate and Test return false,
 * and the data accessors return null.
 */
#region

using System;
using System.Collections.ObjectModel;
using AlgoApi;
using MelmeTro.AlgoS25FL064L;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
#endregion

namespace MelmeTro
{
    [Serializable]
    public class AlgoS25FL064LReadUniqueId : IRun, IOperation
    {
        private IAlgoFpgaV04       _apiV04;
        private AlgoS25FL064LAlgorithmSettings _parms;
        public bool Optional      { get { return true; } }
        public string Name        { get { return "Read Unique ID"; } }
        public bool ModifiesDevice{ get { return true; } }
        public bool RunSerial     { get { return false; } }
        public bool Enabled        { get; set; }
        public AlgoS25FL064LReadUniqueId(
            IAlgoFpgaV04       apiV04,
            AlgoS25FL064LAlgorithmSettings parms)
        {
            _apiV04 = apiV04;
            _parms  = parms;
            Enabled =   true;
        }
        
        public void Run()
        {
            // The frame starts with opcode 0x4B and address 0. Its address width follows
            // Support4ByteAddressing, so its length changes with that setting.
            byte[] cmdData = AlgoS25FL064LData.GetCommandByteArray(0x4B, 0, _parms.Support4ByteAddressing, true);
            apiResponseDetails apiResponse = _apiV04.ReadSpecialMemory(
                cmdData, 
                16, // Read / Dummy / Write / OpMode
                0x04,   //  Concurrent Read and Write; bit settings for DIO mode, add read Command + read Dummy 
                8,  //  commandBitLength - 1 byte
                1); //  wordSize
            // A failed status throws before _parms is touched, so any UniqueId set by an earlier
            // run stays unchanged.
            if (apiResponse.Status!= spiApiResponseStatus.apiSuccess)
                throw new ViperException(ErrorCodes.AlgoBasicFail, "Read Unique ID Error !!! ");
            // This check protects the fixed 16-byte copy below. Without it, a shorter reply would
            // make Array.Copy throw, and a longer one would be cut short without notice.
            if (apiResponse.ResponseData.Length != 16)
                throw new ViperException(ErrorCodes.AlgoBasicFail, $"Read Unique ID Error - unexpected ID length from device - {apiResponse.ResponseData.Length} !!! ");
            
            // A new array is allocated, so the settings do not share the response buffer that the
            // API returned.
            _parms.UniqueId = new byte[16];
            Array.Copy(apiResponse.ResponseData, 0, _parms.UniqueId, 0, 16);
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Returns false without adding any entry to errors.
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }
        
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// The operation passes its result only through _parms, so these accessors return null.
        /// </summary>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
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
