/*
 * Holds a fail flag together with an unsigned numeric result and a text result.
 */
using System;

namespace AlgoApi
{
    public class spiApiResponse
    {
        public bool Fail { get; set; }

        public UInt32 ResponseValue { get; set; }

        public string ResponseString { get; set; }
    }
}
