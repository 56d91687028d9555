// Stand-in for the programmer host SDK's foundation types (AlgoFoundation, ViperExceptions, DataIO.Logger).
using System;
using System.Diagnostics;

namespace AlgoFoundation
{
    /// <summary>
    /// Error codes carried by ViperException. The files spell the same roles differently.
    /// </summary>
    public enum ErrorCodes
    {
        ProgrammingError = 1,
        VerifyFailed,
        BlankCheckFailed,
        EraseDriverError,
        DevIdError,
        ProgramDriverError,
        AlgoBasicFail,
        SecurityRegProtected,
        FpgaFail,
        VerifyFail,
        VerifyError,
    }

    public enum ManufacturerList
    {
        Infineon,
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
            Version = version;
        }

        public string Version { get; }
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
            Code = code;
        }

        public AlgoFoundation.ErrorCodes Code { get; }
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
