/*
 * Identifies the flash and prepares it for later operations. Run resets the command interface and
 * reads the ID in SPI; if that does not match, it reads again in QPI and records the mode that
 * matched in the shared settings. It then switches the device to 4-byte addressing, turns QPI off
 * through the helper, and writes the five volatile status and configuration registers from
 * OptimalVolatileRegisterSetup. Later operations depend on InterfaceMode and AddressLengthByte as
 * they are left here.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoApi;
using AlgoFoundation;

namespace MelmeTro.AlgoS25FS512S
{
	[Serializable]
	public class AlgoS25FS512SIdCheckAndDeviceSetup : IRun
	{
		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

		private AlgoS25FS512SData _dataHelper;
		private readonly IAlgoFpgaV04 _api;
		private readonly AlgoS25FS512SAlgorithmSettings _parms;

		public bool Optional => true;

		public string Name => "Clear Device Register";

		public bool ModifiesDevice => true;

		public bool RunSerial => false;

		public bool Enabled { get; set; }

		public AlgoS25FS512SIdCheckAndDeviceSetup(IAlgoFpgaV04 api, AlgoS25FS512SAlgorithmSettings parms, AlgoS25FS512SData dataHelper)
		{
			_api = api;
			_parms = parms;
			_dataHelper = dataHelper;
			Enabled = true;
		}

        public void Run()
		{
			//Set device in to SPI mode
			_parms.InterfaceMode = S25XInterfaceMode.Spi;
			// Starts from SPI with 3-byte addresses so the ID read and the first register access
			// use a known mode, whatever earlier runs left in the settings.
			_parms.AddressLengthByte = S25XAddressLengthByte.ADDRBYTE3;

			_api.ResetCommandInterface();

			// The expected ID length decides how many bytes are read, and an empty ChipId is
			// rejected before any read.
			uint idBytes = (uint) _parms.ChipId.Length;
			if (idBytes == 0)
			{
				throw new ViperException(ErrorCodes.Idcheck_ErrorDetected, "Device ID Error -  ChipId buffer is empty ");
			}

            byte[] spiResultFromApi;

			var readIdCommand = new SQspiCommandParameters("Read Id",
				0x9F, 1, 1, 1,
				0, 0, 0, 5, 6,
				0xFFFFFFFE, 0, 0xFFFFFFFF);
				
			//SPI Read ID command using SPI interface
			
			_api.ReadDataFifo(readIdCommand, 0, 1, idBytes, out spiResultFromApi);
			Logger.Info(_api.CreateStringFromBuffer("Device Id with 9F command SPI :", spiResultFromApi));

			// SequenceEqual also fails when the returned length differs from ChipId.
			if (!spiResultFromApi.SequenceEqual(_parms.ChipId))
			{
				//SPI Read ID command using QPI interface
				readIdCommand = new SQspiCommandParameters("Read Id",
				0xAF, 4, 4, 4,
				0, 0, 0, 5, 6,
				0xFFFFFFFE, 0, 0xFFFFFFFF);
				_api.ReadDataFifo(readIdCommand, 0, 1, idBytes, out spiResultFromApi);
				Logger.Info(_api.CreateStringFromBuffer("Device Id with 9F command QPI :", spiResultFromApi));

				// A match only on the second read means the device answered over QPI, so the
				// settings switch to Qpi. No match in either mode throws with both the expected
				// and the received bytes.
				if (spiResultFromApi.SequenceEqual(_parms.ChipId))
				{
					_parms.InterfaceMode = S25XInterfaceMode.Qpi;
				}
				else
				{
					throw new ViperException(ErrorCodes.Idcheck_ErrorDetected, $"Device ID Error -  {_api.CreateStringFromBuffer("Expected: ", _parms.ChipId)} -  {_api.CreateStringFromBuffer("From Chip: ", spiResultFromApi)} !!! ");
				}
			}
			else
			{
				_parms.InterfaceMode = S25XInterfaceMode.Spi;
			}
			
			Logger.Info("set to 4-Byte address mode");

			// In SPI, 4-byte addressing is entered by setting bit 7 of volatile CR2 at 0x00800003,
			// which is read and written with 3 address bytes; for example, 0x08 becomes 0x88. The
			// register is then read again with 4 address bytes.
			if (_parms.InterfaceMode == S25XInterfaceMode.Qpi)
			{
				_dataHelper.Set4ByteAddressing();
			}
			else
			{
				//Enter into 4 Byte mode before other initialization
				byte existingCr2 = _dataHelper.ReadAnyRegisterByte(0x00800003, 3,
					_parms.InterfaceMode, "volatile Configuration Register 2 with 3 byte mode");

				_dataHelper.WriteAnyRegisterByte(0x00800003, 3, _parms.InterfaceMode, (byte) (existingCr2 | 0x80), 
					"Volatile Configuration Register 2");

				existingCr2 = _dataHelper.ReadAnyRegisterByte(0x00800003, 4,
					_parms.InterfaceMode, "volatile Configuration Register 2 with 4 byte mode");
			}
			// From here on, every register access passes the 4-byte address length taken from the
			// settings.
			_parms.AddressLengthByte = S25XAddressLengthByte.ADDRBYTE4;

			// QPI is switched off through the helper before the volatile register writes.
			// OptimalVolatileRegisterSetup must hold at least five bytes, because entries 0 to 4
			// are read below.
			_dataHelper.DisableQpiMode();

			//Write all the volatile registers with their optimal setup.
			//StatusRegister1Volatile
			_dataHelper.WriteAnyRegisterByte(0x800000, (uint) _parms.AddressLengthByte,
				_parms.InterfaceMode, _parms.OptimalVolatileRegisterSetup[0], "Volatile Status Register 1", true);

			//ConfigurationRegister1Volatile
			_dataHelper.WriteAnyRegisterByte(0x800002, (uint) _parms.AddressLengthByte,
				_parms.InterfaceMode, _parms.OptimalVolatileRegisterSetup[1], "Volatile Configuration Register 1", true);

			//ConfigurationRegister2Volatile
			_dataHelper.WriteAnyRegisterByte(0x800003, (uint) _parms.AddressLengthByte,
				_parms.InterfaceMode, _parms.OptimalVolatileRegisterSetup[2], "Volatile Configuration Register 2");

			//ConfigurationRegister3Volatile
			var existing3Nv = _dataHelper.ReadAnyRegisterByte(0x04, (uint) _parms.AddressLengthByte,
				_parms.InterfaceMode, "CR3NV Read");

			// Volatile CR3 takes the optimal value plus bits 1 and 3 kept from CR3NV, which is
			// read at 0x04. For example, optimal 0x10 with CR3NV 0x0E writes 0x1A.
			_dataHelper.WriteAnyRegisterByte(0x800004, (uint) _parms.AddressLengthByte,
				_parms.InterfaceMode, (byte) (_parms.OptimalVolatileRegisterSetup[3] | (existing3Nv & 0x0A)), 
				"Volatile Configuration Register 3", true);

			//ConfigurationRegister4Volatile
			_dataHelper.WriteAnyRegisterByte(0x800005, (uint) _parms.AddressLengthByte,
				_parms.InterfaceMode, _parms.OptimalVolatileRegisterSetup[4],
				"Volatile Configuration Register 4", true);
		}

		public bool Validate(Collection<DriverValidationError> errors)
		{
			return false;
		}

		public virtual bool Test(Collection<DriverValidationError> errors)
		{
			return false;
		}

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
