namespace Belvoza.PosControl;

/// <summary>
/// What the service keeps between check-ins in journal.bin: the last signed lease, an imported
/// emergency unlock, the highest lease version seen, the latest observed time (unix seconds) and
/// whether the website rejected this terminal.
/// </summary>
sealed class Journal
{
    public SignedLease? Package { get; set; }
    public SignedLease? Emergency { get; set; }
    public long HighestVersion { get; set; }
    public long ObservedUtc { get; set; }
    public bool AuthenticationRejected { get; set; }
}
