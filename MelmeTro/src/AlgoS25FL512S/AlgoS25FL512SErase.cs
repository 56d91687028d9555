/*
 * Erases the device in 256 KiB blocks, calling the API's EraseDevice with command 0xDC and waiting
 * on EndVerifyData for each block. The number of passes comes from the page count in the settings.
 * The first failed response stops the erase with an erase error that names the block address. The
 * job operation is not consulted, so every call to Run erases.
 */
using System;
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
    public class AlgoS25FL512SErase : IRun, IOperation
	{
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private AlgoFpgaApiv04 _api;
		private AlgoS25FL512SAlgorithmSettings _parms;

        private bool _enabled = true;

		// For IRun
		public bool Optional => true;
		public bool Enabled { get{ return _enabled; } set { _enabled = value; } }
		public string Name { get { return "S25F-Erase"; } }
		public bool ModifiesDevice { get{ return true; } }
		public bool RunSerial { get { return false; } }

        /// <summary>
        /// Unlike the other operations, this one takes the concrete AlgoFpgaApiv04 type; Enabled
        /// starts as true through the field initializer.
        /// </summary>
        public AlgoS25FL512SErase(AlgoFpgaApiv04 api, AlgoS25FL512SAlgorithmSettings parms)
		{
			_api = api;
			_parms = parms;

		}

        public void Run()
		{
            Console.WriteLine($" *** Device Erase Operation() ");

            SQspiCommandParameters erCmdParms = new SQspiCommandParameters("Erase Command - 256K", 0xDC, 1, 1, 1, 4, 0, 0, 5, 6, 0xFC, 0, 0xDF);
            uint eSectorSize = 256 * 1024;
            uint deviceCommand = 0x10;
            uint i = 0;

            // i starts at 0 and grows by deviceCommand (0x10) each pass, and the block address is
            // i times 256 KiB. E.g. with NumUserPages / 0x200 equal to 0x20, the loop runs for i =
            // 0 and i = 0x10, at addresses 0x0 and 0x400000; a quotient of 0 erases nothing.
            while (i < (_parms.NumUserPages / 0x200))
            {
                uint eaddr = i * eSectorSize;
                _api.EraseDevice(erCmdParms, deviceCommand, eSectorSize , eaddr, eSectorSize);

                // Each block's result is awaited, with the value 20000 passed to EndVerifyData,
                // before the next block starts.
                spiApiResponse response = _api.EndVerifyData(20000);
                if (response.Fail)
                    throw new ViperException(ErrorCodes.Erase, $" {response.ResponseString} at address 0x{eaddr:X} ");

                i = i + deviceCommand;
            }

        }

        public bool Validate (Collection<DriverValidationError> errors)
		{
            return false;
		}

		public virtual bool Test (Collection<DriverValidationError> errors)
		{
            return false;
		}

        public byte[]	GetData(byte[] data)
			{ return null; }
		public byte[]	PutData(byte[] data)
			{ return null; }
		public string	Get(string msg)
			{ return null; }
		public string	Put(string cmd)
			{ return null; }

	}
}
