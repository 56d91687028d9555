/*
 * Checks that the die on the selected chip select answers a read-ID command with exactly the
 * expected ID bytes, and stops the job otherwise. Run selects the die and sends command 0x9F
 * through the FPGA read FIFO, asking for as many bytes as the configured ChipId holds. It throws a
 * DeviceIdMismatch ViperException if the expected ID is empty, the transfer fails, the reply
 * length differs or any byte differs. The other interface members do nothing and report no
 * validation errors.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace MelmeTro.AlgoS70FL01GS
{
    [Serializable]
    public class AlgoS70FL01GSIdCheckOperation : IRun
    {
        public AlgoS70FL01GSIdCheckOperation(IAlgoFpgaV04 api, AlgoS70FL01GSAlgorithmSettings parameters, DieIndex dieIndex)
        {
            _api = api;
            _parms = parameters;
            _dieIndex = dieIndex;

            Name = $"Die {(uint)dieIndex}: ID Check";
        }
        //IRun
        public bool Optional => false;
        public bool Enabled { get => _enabled; set=> _enabled = value; }
        public bool ModifiesDevice => false;
        public bool RunSerial => true;
        public string Name { get; set; }

        public void Run()
        {
            // The second chip select is driven only for DIE_INDEX1, and every other die index
            // reads through the first, so this has to come before the ID read.
            _api.EnableChipSelect2(_dieIndex == DieIndex.DIE_INDEX1);
            // The expected ID's length sets how many bytes are read back; for example, a 3-byte
            // ChipId gives a 3-byte read.
            uint idResponseSize = (uint)_parms.ChipId.Length;
            if (idResponseSize == 0)
                throw new ViperException(ErrorCodes.DeviceIdMismatch, $"Die {_dieIndex}: Device ID Error -  ChipId buffer is empty ");
            byte[] responsedata = new byte[] { };
            _api.ReadSpecialMemory(responsedata, 4, 10, 8, 1);
            SQspiCommandParameters command = new SQspiCommandParameters("Read ID", 0x9F, 1, 0, 1, 0, 0, 0);
            spiApiResponse status = _api.ReadDataFifo(command, 0, 1, idResponseSize, out byte[] data);
            if (status.Fail)
                throw new ViperException(ErrorCodes.DeviceIdMismatch, $"Die {(uint)_dieIndex}: Device ID Error !!! ");
            // This is checked before the log line and the comparison, since both index into the
            // returned buffer.
            if (data.Length != idResponseSize)
                throw new ViperException(ErrorCodes.DeviceIdMismatch, $"Device ID Error - unexpected ID length from device - {data.Length} !!! ");
            Logger.Info($"Die {(uint)_dieIndex}: ID String: {data[0]:X2} {data[1]:X2} {data[2]:X2}");
            // A difference in any single byte fails the check, although the message shows only the
            // first three bytes of each side.
            if (!System.Linq.Enumerable.SequenceEqual(data, _parms.ChipId))
                throw new ViperException(ErrorCodes.DeviceIdMismatch, $"Device ID Error -  Expected: {_parms.ChipId[0]:X2} {_parms.ChipId[1]:X2} {_parms.ChipId[2]:X2} -  {data[0]:X2} {data[1]:X2} {data[2]:X2} !!! ");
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

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private bool _enabled = true;
        private IAlgoFpgaV04 _api;
        private AlgoS70FL01GSAlgorithmSettings _parms;
        private DieIndex _dieIndex;
    }
}
