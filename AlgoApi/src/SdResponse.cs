/*
 * Carries a call's status, its returned bytes and the elapsed time in milliseconds.
 */
namespace AlgoApi
{
    public class SdResponse
    {
        public spiApiResponseStatus Status { get; set; }

        public byte[] ResponseData { get; set; }

        public long ResponseTimeMs { get; set; }
    }
}
