/*
 * Reads a 16-byte unique ID from one die and stores it in the shared algorithm settings: in
 * UniqueId for die 0 and in UniqueIdDie1 otherwise. Run selects the die's chip select and issues
 * the read from address 0. It throws PostReadReferenceDataFailed if the read fails or returns any
 * length other than 16.
 */
using AlgoApi;
using DataIO.Logger;
using DataIO.Viper.DriverInterface;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;

namespace MelmeTro.AlgoS70FL01GS
{
    [Serializable]
    public class AlgoS70FL01GSReadUniqueId : IRun
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoFpgaV04 _api;
        private AlgoS70FL01GSAlgorithmSettings _parms;
        private DieIndex _dieIndex;

        public bool Optional { get { return true; } }

        public string Name { get; set; }

        public bool ModifiesDevice { get { return true; } }

        public bool RunSerial { get { return false; } }

        public bool Enabled { get; set; }

        public AlgoS70FL01GSReadUniqueId(IAlgoFpgaV04 api, AlgoS70FL01GSAlgorithmSettings parms, DieIndex dieIndex)

        {
            _api = api;
            _parms = parms;
            _dieIndex = dieIndex;

            Enabled = true;

            Name = "Die " + (uint)_dieIndex + ": Read Unique ID";
        }

        public void Run()
        {
            _api.EnableChipSelect2(_dieIndex == DieIndex.DIE_INDEX1);

            // The command byte 75 is written in decimal. The fifth argument is 4 when
            // Support4ByteAddressing is set and 3 otherwise.
            SQspiCommandParameters readIdCmd = new SQspiCommandParameters("Read Unique ID",
                                                75, 1, 1, 1, (uint)(_parms.Support4ByteAddressing ? 4 : 3),
                                                0, 8);

            var rsp = _api.ReadDataFifo(readIdCmd, 0, 1, 16, out var data);

            if (rsp.Fail)
            {
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.PostReadReferenceDataFailed, "Read Unique ID Error !!! ");
            }

            // A read that succeeds but returns a short or long buffer is still rejected, so the
            // copies below always have 16 bytes to take.
            if (data.Length != 16)
            {
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.PostReadReferenceDataFailed,
                    $"Read Unique ID Error - unexpected ID length from device - {data.Length} !!! ");
            }

            // BitConverter.ToString prints the bytes as hyphen-separated hex pairs.
            Logger.Info($"Die {(uint)_dieIndex}: Unique ID from device: {(BitConverter.ToString(data))}");

            // Each run writes a fresh array, so the settings never share the read buffer. Any die
            // other than die 0 goes into UniqueIdDie1.
            if (_dieIndex == DieIndex.DIE_INDEX0)
            {
                _parms.UniqueId = new byte[16];
                Array.Copy(data, 0, _parms.UniqueId, 0, 16);
            }
            else
            {
                _parms.UniqueIdDie1 = new byte[16];
                Array.Copy(data, 0, _parms.UniqueIdDie1, 0, 16);
            }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            //test to run in dry run mode (offline)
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
