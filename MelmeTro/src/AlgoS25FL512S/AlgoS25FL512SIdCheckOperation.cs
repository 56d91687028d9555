/*
 * Confirms the device identity by reading ID bytes with command 0x9F and comparing them byte for
 * byte with ChipId from the settings. It first resets the API command interface. It throws an
 * ID-part failure if ChipId is empty, the read fails, the returned length differs or any byte
 * differs. The operation does not modify the device, is not optional and is marked to run
 * serially.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;
using ViperExceptions;
using AlgoApi;
using AlgoFoundation;


namespace MelmeTro.AlgoS25FL512S
{
    [Serializable]
    public class AlgoS25FL512SIdCheckOperation : IRun, IOperation
	{
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private IAlgoFpgaV04 _api;
		private AlgoS25FL512SAlgorithmSettings _parms;

        private bool _enabled = true;

		// For IRun
		public bool Optional => false;
		public bool Enabled { get{ return _enabled; } set { _enabled = value; } }
		public string Name { get { return "ID Check and Volatile Ext-Read and Read-Register reset"; } }
		public bool ModifiesDevice { get{ return false; } }
		public bool RunSerial { get { return true; } }

        public AlgoS25FL512SIdCheckOperation(IAlgoFpgaV04 api, AlgoS25FL512SAlgorithmSettings parameters)
		{
			_api = api;
			_parms = parameters;
		}

        // Operational
        public void Run()
		{

            // The command interface is reset before any read in this operation.
            _api.ResetCommandInterface();

            // The expected ID length sets how many bytes are read; e.g. a three-byte ChipId reads
            // three bytes.
            var chipIdLength = (uint)_parms.ChipId.Length;

			if(chipIdLength == 0)
                throw new ViperException(ErrorCodes.IdPartFail, $"Device ID Error -  ChipId buffer is empty ");
            
            var idData    = new byte[0];

            // This call reads into an empty array; the ID that is compared comes only from the
            // 0x9F read below.
            _api.ReadSpecialMemory(idData, 4, 0x0A, 0x8, 1); 

            // An alternative implementation using the interface method 
            //  that supports standard configuration

            SQspiCommandParameters srRegCmd = new SQspiCommandParameters("Read ID",
                                                            0x9F,
                                                            1, 0, 1, 0, 0, 0);
            byte[] results;
            
            if(_api.ReadDataFifo(srRegCmd, 0, 1, chipIdLength, out results).Fail)
                throw new ViperException(ErrorCodes.IdPartFail, $"Device ID Error !!! ");

            // An answer that is too short or too long is rejected before the byte comparison.
            if (results.Length != chipIdLength)
                throw new ViperException(ErrorCodes.IdPartFail, $"Device ID Error - unexpected ID length from device - {results.Length} !!! ");

            // The message shows only the first three bytes of the expected and read IDs.
            if (!results.SequenceEqual(_parms.ChipId))
                throw new ViperException(ErrorCodes.IdPartFail, $"Device ID Error -  Expected: {_parms.ChipId[0]:X2} {_parms.ChipId[1]:X2} {_parms.ChipId[2]:X2} -  {results[0]:X2} {results[1]:X2} {results[2]:X2} !!! ");

        }

        public bool Validate (Collection<DriverValidationError> errors)
		{
            return false;
        }

		public virtual bool Test (Collection<DriverValidationError> errors)
		{
            return false;
        }

        public byte[]	GetData(byte[] dat)
			{ return null; }
		public byte[]	PutData(byte[] dat)
			{ return null; }
		public string	Get(string msg)
			{ return null; }
		public string	Put(string cmd)
			{ return null; }

	}
}
