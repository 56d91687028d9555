namespace AlgoApi
{
    /// <summary>
    /// Status of a call that returns apiResponseDetails. Callers only test for success.
    /// </summary>
    public enum spiApiResponseStatus
    {
        apiSuccess = 0
    }
}
