namespace SNGPC.Lib;

/// <summary>
/// Unknown is 0, the default for an unset status.
/// </summary>
public enum SngpcFileStatus
{
    Unknown,
    Pending,
    Accepted,
    Rejected,
    /// <summary>
    /// Received for processing, not yet validated.
    /// </summary>
    Processed,
    /// <summary>
    /// The agency answered without a verdict yet.
    /// </summary>
    NoStatus
}
