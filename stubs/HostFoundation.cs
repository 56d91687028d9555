// Stand-in for the programmer host SDK's foundation types (AlgoFoundation, ViperExceptions, DataIO.Logger).
using System;
using System.Diagnostics;

namespace AlgoFoundation
{
    /// <summary>
    /// Error codes carried by ViperException, a label for the log. The files spell the same roles
    /// differently and keep their own spellings. The warning codes are the validation warning 200.
    /// </summary>
    public enum ErrorCodes
    {
        AlgoBasicFail = 1,
        AlgoValidationError,
        AlgoVerifyFailed,
        ApiFpgaProgramCommandFailure,
        ArgumentError,
        BlankCheckFailed,
        BlankCheckFailure,
        Cypress_S25_Security,
        DUT_CommunicationError,
        DataVerifyFailed,
        DevIdError,
        DeviceIdMismatch,
        DeviceInProtected,
        DeviceNotProgrammed,
        DriverBaseFailure,
        DriverData,
        ERASE_FAILED,
        Erase,
        EraseDriverError,
        EraseFailure,
        Fail,
        FailStatus,
        FlashReadbackCompareError,
        ForceFail,
        FpgaFail,
        FpgaFailure,
        IdPartFail,
        Idcheck_ErrorDetected,
        InternalEngineException,
        InvalidConfigurableValue,
        InvalidConfiguration,
        Job_EraseBlankCheck,
        Job_Verify,
        LbvErrorDeviceErase,
        LockByteVerify,
        LockByteWrite,
        NoActiveRegionsFlagged,
        OPERATION_FAILED,
        OperationCommandFailed,
        OperationFailed,
        OperationFailure,
        OperationTimeout,
        OptionBytesTest,
        Otp_Verify,
        OutputVerificationFailure,
        PLGA_ILLEGAL_PARAMETER,
        PLGA_WARNING_CODE = 200,
        PostReadReferenceDataFailed,
        ProblemErasingAlgorithm,
        ProblemReadingData,
        ProblemWritingData,
        ProgramDriverError,
        ProgramError,
        ProgramOtpFail,
        ProgrammingError,
        ProgrammingVerificationError,
        ProtectViperProtocolFail,
        PvrValidationFail,
        ReadFail,
        ReadProtectionError,
        SecurityRegProtected,
        TestFailed,
        VerifyDataFailure,
        VerifyError,
        VerifyFail,
        VerifyFailed,
        VerifyOtpFail,
        WarnPropertyValue = 200,
        WriteFail,
    }

    public enum ManufacturerList
    {
        Cypress,
        Infineon,
        Spansion,
    }

    public enum DriverReleaseStatus
    {
        Released,
    }

    /// <summary>
    /// Names the hardware API generation the algorithm expects.
    /// </summary>
    public class AlgoVersioning
    {
        public AlgoVersioning(string version)
        {
        }
    }
}

namespace ViperExceptions
{
    /// <summary>
    /// The only way an operation reports a failure to the host.
    /// </summary>
    public class ViperException : Exception
    {
        public ViperException(AlgoFoundation.ErrorCodes code, string message) : base(message)
        {
        }
    }
}

namespace DataIO.Logger
{
    /// <summary>
    /// The host's programmer log; here it writes to the trace listeners.
    /// </summary>
    public class DAIOLogger
    {
        public void Info(string format, params object[] args)
        {
            Trace.WriteLine(args.Length == 0 ? format : string.Format(format, args));
        }
    }

    public static class DAIOLogManager
    {
        public static DAIOLogger GetCurrentClassLogger()
        {
            return new DAIOLogger();
        }
    }
}
