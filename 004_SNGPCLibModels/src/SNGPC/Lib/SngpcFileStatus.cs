namespace SNGPC.Lib;

/// <summary>
/// Unknown is 0, the default for an unset status.
/// </summary>
public enum SngpcFileStatus
{
    Unknown,
    Pending,
    Accepted,
    Rejected
}
