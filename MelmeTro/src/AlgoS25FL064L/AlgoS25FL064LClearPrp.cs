/*
 * Reads the pointer region protection byte at address 0x39 and the IRP register, then stops with
 * an error if IRP bit 0 is clear. If bit 2 of the protection byte is clear, it sends the write
 * command with no data bytes. It then reads addresses 0x3B, 0x3A and 0x39 back, expecting 0xFF
 * from each. Run is the only member that talks to the device; the other IOperation members return
 * false or null.
 */
using System;
using System.Linq;
using AlgoApi;
using MelmeTro.AlgoS25FL064L;

using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace MelmeTro.AlgoS25FL064L
{
    /// <summary>
    /// Clears pointer region protection unless the IRP register shows permanent protection mode.
    /// </summary>
    [Serializable]
    public class AlgoS25FL064LClearPrp: IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private IAlgoFpgaV04 _api;
        private AlgoS25FL064LAlgorithmSettings _parms;

        public bool Optional => false;
        public string Name => "Check Pointer Region Protection";
        public bool ModifiesDevice => false;
        public bool RunSerial => false;
        public bool Enabled { get; set; }


        public AlgoS25FL064LClearPrp(IAlgoFpgaV04 apiV04, AlgoS25FL064LAlgorithmSettings parameter)
        {
            _api = apiV04;
            _parms = parameter;
            Enabled = true;
        }

        /// <summary>
        ///     Clears Pointer Region Protection
        /// </summary>
        public void Run()
        {
            // One command object serves the first read and all three verify reads; only the
            // address argument changes between them.
            var cmd_prp = new SQspiCommandParameters("Read Pointer Region Protection Register", 0x65, 1, 1, 1, 4, 0, 8);
            // Reads one byte at address 0x39; bit 2 of that byte decides whether protection needs
            // clearing.
            if (_api.ReadDataFifo(cmd_prp, 0x39, 1, 1, out byte[] prp).Fail)
                throw new ViperException(ErrorCodes.ReadFail, string.Format("Fail to Read Pointer Region Protection Register"));

            // Both reads come before any write, so a read failure or permanent protection mode
            // ends the operation with the device unchanged.
            var cmd = new SQspiCommandParameters("Read IRP Register", 0x2B, 1, 1, 1, 0, 0, 1);
            if (_api.ReadDataFifo(cmd, 0, 1, 1, out var irp).Fail)
                throw new ViperException(ErrorCodes.ReadFail, string.Format("Fail to Read IRP Register"));

            // check if pointer region is permanently protected 
            if ((irp[0] & 0x1) == 0) 
            {
                // Thrown before the write, so nothing has been sent to the device yet.
                throw new ViperException(ErrorCodes.FpgaFail, string.Format("Device is in Permanent Protection Mode - Unable to Clear Pointer Region Protection"));
            }

            // When bit 2 is set, Run returns without writing or verifying; for example, a byte of
            // 0x04 is skipped, while 0x00 or 0xFB leads to a clear.
            if ((prp[0] & 0x4) == 0)
            {
                // This all-ones mask goes with a write that has no data bytes.
                uint mask = 0xFFFFFFFF;
                // After a clear, the bytes at addresses 0x3B, 0x3A and 0x39 are expected to read
                // 0xFF.
                byte[] expected = new byte[] {0xFF, 0xFF, 0xFF};
               
                var cmd_wrprp = new SQspiCommandParameters("Write Pointer Region Protection Register", 0xE3, 1, 1, 0, 4, 0, 0,
                    5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
                // The result is kept so a failure message can include the device status value and
                // response text.
                var r = _api.WriteCmdFifoData(cmd_wrprp, mask, new byte[] { });
                if (r.Fail)
                    throw new ViperException(ErrorCodes.FpgaFail, string.Format(" Failed to Disable Pointer Region Protection Register - Status:0x{0:X8} - {1}  ", r.ResponseValue, r.ResponseString));

                // Verify
                _api.ReadDataFifo(cmd_prp, 0x3B, 1, 1, out byte[] verify3);

                _api.ReadDataFifo(cmd_prp, 0x3A, 1, 1, out byte[] verify2);

                _api.ReadDataFifo(cmd_prp, 0x39, 1, 1, out byte[] verify1);

                // The order matches expected, highest address first; for example, reading 0xFF,
                // 0xFF, 0xFE fails on the last byte.
                byte[] actual = new byte[] { verify3[0], verify2[0], verify1[0] };

                if (!actual.SequenceEqual(expected))
                {
                    throw new ViperException(ErrorCodes.VerifyFail,
                        string.Format("Verify Error: Pointer Region Protection Register - Bit: [31-8] - Expected: {0:X2} - Actual: {1:X2} ", _api.CreateStringFromBuffer("", expected), _api.CreateStringFromBuffer("", actual)));
                }
            }
        }

        /// <summary>
        /// Returns false without adding any entry to errors; Test behaves the same way.
        /// </summary>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// GetData, PutData, Get and Put each return null whatever input they get.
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
