/*
 * Builds, programs and checks the IRP (ASP0) protection byte from three configured options. Run
 * derives the target byte from the selected protection mode, clears optional bits, and reads the
 * current register once. It then, by job operation, writes the byte (only while the low three bits
 * still read 111), compares it, or just logs it. Validate rejects a non-default mode when the
 * shared settings have bit 0 of UserSRP1 set. Enabled is configurable here, and the three other
 * options depend on it being true.
 */
using System;
using AlgoApi;
using MelmeTro.AlgoS25FL064L;

using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

using System.ComponentModel;

namespace MelmeTro.AlgoS25FL064L
{
    [Serializable]
    public class AlgoS25FL064LIrpRegister : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private IAlgoFpgaV04 _api;
        private AlgoS25FL064LAlgorithmSettings _parms;

        public bool Optional => true;
        public string Name => "Security Settings";
        public bool ModifiesDevice => true;
        public bool RunSerial => false;

        /// <summary>
        /// Each mode value is a full register byte with every bit set except the one that selects
        /// it: 0xFB clears bit 2, 0xFD bit 1, 0xFE bit 0, and 0xFF clears none.
        /// </summary>
        public enum ProtectionMode : int
        {
            [Description("0xFF: Default - No Protection Mode")]
            Default = 0xFF,

            [Description("0xFB: Password Protection Mode")]
            PasswordProtectionMode = 0xFB,

            [Description("0xFD: Power Supply Lock-down Protection Mode")]
            PowerSupplyLockDownMode = 0xFD,

            [Description("0xFE: Permanent Protection Mode")]
            PermanentProtectionMode = 0xFE
        }

        /// <summary>
        /// The constructor does not assign this, so it starts false and the operation stays
        /// disabled until it is configured.
        /// </summary>
        [Configurable("Individual and Region Protection Register - Enable", ConfigurationAccess.DEVICE, "Enables the Individual and Region Protection Register Operation")]
        public bool Enabled { get; set; }

        [Configurable(name: "Security Region 3 Read Password Mode - Enable (OTP)", 
            access: ConfigurationAccess.DEVICE | ConfigurationAccess.WRITEONLY, 
            note: "Protects Security Region 3 from read, program and erase", 
            presentation: ConfigurationPresentation.CheckBox)]
        [DependentConfigurable("Individual and Region Protection Register - Enable", Condition.IsEqual, true)]
        public bool SECRRP { get; set; }

        [Configurable(name: "IBL Lock Boot - Enable (OTP)", 
            access: ConfigurationAccess.DEVICE | ConfigurationAccess.WRITEONLY,
            note: "Sets All IBL Bits to be in unprotected state following power-up, hardware reset, or software reset", 
            presentation: ConfigurationPresentation.CheckBox)]
        [DependentConfigurable("Individual and Region Protection Register - Enable", Condition.IsEqual, true)]
        public bool IBLLBB{ get; set; }

        [Configurable(name: "Protection Mode Selection", 
            access: ConfigurationAccess.DEVICE | ConfigurationAccess.WRITEONLY,
            note: "See Notes for more info... ",
            presentation: ConfigurationPresentation.ComboBox)]
        [DependentConfigurable("Individual and Region Protection Register - Enable", Condition.IsEqual, true)]
        public ProtectionMode IrpRegister { get; set; }

        public AlgoS25FL064LIrpRegister(IAlgoFpgaV04 api, AlgoS25FL064LAlgorithmSettings algoParameter)
        {
            _api = api;
            _parms = algoParameter;
            IrpRegister = AlgoS25FL064LIrpRegister.ProtectionMode.Default;
        }

        /// <summary>
        ///     Sets ASP0 Register and verify
        /// </summary>
        public void Run()
        {
            // build ASP0 register
            byte asp0 = (byte)IrpRegister;

            // Each option clears one more bit: SECRRP clears bit 6 and IBLLBB clears bit 4. For
            // example, PasswordProtectionMode 0xFB becomes 0xBB with SECRRP, and 0xAB with both
            // options set.
            if (SECRRP)
                asp0 = (byte)(asp0 & 0xBF);
            if (IBLLBB)
                asp0 = (byte)(asp0 & 0xEF);

            //Read ASP0 register
            var rd = new SQspiCommandParameters("Read IRP Register", 0x2B, 1, 0, 1, 0, 0, 1);
            // The register is read before the switch, so every branch starts from the same
            // snapshot of the device value.
            _api.ReadDataFifo(rd, 0, 1, 2, out var v);

            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    // The write happens only when bits 2 to 0 all read 1, so none of the mode bits
                    // the enum clears has been cleared yet. Otherwise the existing value is
                    // compared as it is, and a device already in another mode fails unless it
                    // already equals the target.
                    if ((v[0] & 7) == 7)
                    {
                        //Write ASP0 register
                        var wr = new SQspiCommandParameters("Write IRP register", 0x2F, 1, 0, 1, 0, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
                        // Two data bytes are sent: the built ASP0 byte followed by 0xFF.
                        spiApiResponse ret = _api.WriteCmdFifoData(wr, 0, new byte[] { asp0, 0xFF }, checkStatus: true);
                        if (ret.Fail)
                            throw new ViperException(ErrorCodes.FpgaFail, string.Format(" Failed to Write IRP Register - Status:0x{0:X8} - {1}  ", ret.ResponseValue, ret.ResponseString));

                        // Re-reading replaces the snapshot, so the check below compares against
                        // the value after the write.
                        _api.ReadDataFifo(rd, 0, 1, 2, out v);
                    }

                    // This check is also reached when no write was made. For example, a target of
                    // 0xFB against a device reading 0xFE throws Expected:0xFB Actual:0xFE.
                    if (v[0] != asp0)
                        throw new ViperException(ErrorCodes.VerifyFail, String.Format("Verify Error: IRP Register 1 - Bit:[7-0] - Expected:0x{0:X2} - Actual:0x{1:X2} ", asp0, v[0]));
                    break;

                case JobOperation.Verify:
                    if (v[0] != asp0)
                        throw new ViperException(ErrorCodes.VerifyFail, String.Format("Verify Error: IRP Register 1 - Bit:[7-0] - Expected:0x{0:X2} - Actual:0x{1:X2} ", asp0, v[0]));
                    break;

                case JobOperation.Read:
                    // Read only logs the byte; it does not copy it into the configurable
                    // properties.
                    Logger.Info($"Read - IRP Register: 0x{v[0]:X2}");
                    break;

            }


        }

        /// <summary>
        ///     Validate ASP0 parameters
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            bool error = false;


            // Returns true when an error was added. A non-default mode together with bit 0 of
            // UserSRP1 set is rejected with code 200. The message prints the mode byte masked with
            // 0x3, for example 3 for PasswordProtectionMode 0xFB.
            if (IrpRegister != ProtectionMode.Default && (_parms.Ref.UserSRP1 & 0x1) == 0x1)
            {
                errors.Add(new DriverValidationError(200, string.Format("SRP1 in Configuration 1 can only be written when IRP[2:0] is '111' - SRP1 Bit: 1 - IRP[2:0]: {0}", (byte)IrpRegister & 0x3)));
                error = true;
            }

            return error;
        }

        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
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
