/*
 * Pairs a call's status with its returned bytes as settable properties.
 */
namespace AlgoApi
{
    public class apiResponseDetails
    {
        public spiApiResponseStatus Status { get; set; }
        public byte[] ResponseData { get; set; }
    }
}
