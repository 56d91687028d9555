/*
 * Builds a memory region of security register pages on MemoryRegionV4, sized from the given page
 * count and the settings' OtpPageSize. It attaches write, read and verify operations plus a
 * blank-check operation. Each of them gets the same API, settings, region name and page offset.
 */
using AlgoApi;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using System.Collections.Generic;

namespace MelmeTro.AlgoS25FL064L
{
    public class AlgoS25FL064LSecurityRegister : MemoryRegionV4
    {
        public AlgoS25FL064LSecurityRegister(string name, long otpPages, IDictionary<string, string> regionFeature, IAlgoFpgaV04 apiV04,
                                             AlgoS25FL064LAlgorithmSettings parameters, SQspiCommandParameters readCommand,
                                             SQspiCommandParameters writeCommand, uint memPageOffset)
            : base(name, otpPages, parameters.OtpPageSize, 0, 0xFF, parameters.OtpPageSize, false, 0L, regionFeature)
        {
            // All four operations share the region name and memPageOffset, so they address the
            // same pages. The read, verify and blank-check operations reuse one read command.
            Operations.Add(new SecRegWriteOperation(apiV04, parameters, writeCommand, name, memPageOffset));
            Operations.Add(new SecRegReadOperation(apiV04, parameters, readCommand, name, memPageOffset));
            Operations.Add(new SecRegVerifyOperation(apiV04, parameters, readCommand, name, memPageOffset));
            BlankCheckOperation.Add(new SecRegBlankCheckOperation(apiV04, parameters, readCommand, name, memPageOffset));
        }
    }
}
