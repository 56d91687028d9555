/*
 * Reads the device's 16-byte unique ID with a QSPI command sent through ReadDataFifo. The ID is
 * copied into the shared algorithm settings and logged as hex. Run fails early on an API failure
 * or on a reply that is not 16 bytes, and _parms.UniqueId changes only after both checks pass. The
 * nested OperationResults<T> is a small immutable holder that Run does not use. Validate and Test
 * return false, and the data accessors return null.
 */
#region

using System;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

#endregion

namespace MelmeTro.AlgoS25FL512S
{
    [Serializable]
    public class AlgoS25FL512SReadUniqueId : IRun, IOperation
    {
        private IAlgoFpgaV04 _api;
        private AlgoS25FL512SAlgorithmSettings _parms;
        public bool Optional => true;
        public string Name => "Read Unique ID";
        public bool ModifiesDevice => true;
        public bool RunSerial => false;
        public bool Enabled { get; set; }

        /// <summary>
        /// The unique ID read by this operation, as reported in the device info.
        /// </summary>
        public class OperationResults<T>
        {
            public OperationResults(T uniqueId)
            {
                UniqueId = uniqueId;
            }

            public T UniqueId { get; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="api"></param>
        /// <param name="parms"></param>
        public AlgoS25FL512SReadUniqueId(IAlgoFpgaV04 api, AlgoS25FL512SAlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
        }

        public void Run()
        {
            // The command is described by a parameter object with opcode 0x4B. The other numbers
            // are passed to the API unchanged.
            SQspiCommandParameters qCommand =
                new SQspiCommandParameters("Read Unique ID", 0x4B, 1, 1, 1, 3, 0, 8);
            
            // Asks for 16 bytes. The ID comes back through the out parameter, not through the
            // response object.
            var apiResponse = _api.ReadDataFifo(qCommand, 0, 1, 16, out var uniqueId);
            if (apiResponse.Fail)
                throw new ViperException(ErrorCodes.AlgoBasicFail, "Read Unique ID Error !!! ");
            // Assert
            if (uniqueId.Length!= 16)
                throw new ViperException(ErrorCodes.AlgoBasicFail, $"Read Unique ID Error - unexpected ID length from device - {uniqueId.Length} !!! ");
            // A fresh array keeps the settings separate from the buffer returned by the API.
            _parms.UniqueId = new byte[16];
            Array.Copy(uniqueId, 0, _parms.UniqueId, 0, 16);
            // BitConverter.ToString writes dash-separated hex pairs, so bytes 0x01, 0xAB log as
            // "01-AB".
            Logger.Info("Unique ID: " + BitConverter.ToString(uniqueId));
        }
   
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }
        
        /// <summary>
        /// A static logger is shared by every instance of this operation.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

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
