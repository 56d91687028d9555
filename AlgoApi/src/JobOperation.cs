namespace AlgoApi
{
    /// <summary>
    /// The job that ConstructOperationQueue has queued, shared with every operation through the
    /// settings object: a program job, a verify-only job or the read flow.
    /// </summary>
    public enum JobOperation
    {
        Program,
        Verify,
        Read
    }
}
