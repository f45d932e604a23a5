namespace GarleRia;

/// <summary>
/// Lightweight live-status snapshot shown on the status page and in the console status block:
/// what the background worker sees (Tally detected/companies listed), whether Elvolia last heard
/// from us, and simple counters.
/// </summary>
public sealed class ConnectorStatus
{
    /// <summary>Whether the most recent heartbeat to Elvolia succeeded.</summary>
    public bool ConnectedToElvolia { get; set; }
    /// <summary>Whether Tally was reachable and its company list returned something.</summary>
    public bool TallyDetected { get; set; }
    /// <summary>Companies Tally reported on its company-list call, in order.</summary>
    public List<string> CompanyNames { get; set; } = new();
    /// <summary>First entry of <see cref="CompanyNames"/>, or null when there is none.</summary>
    public string? CompanyName => CompanyNames.Count > 0 ? CompanyNames[0] : null;
    /// <summary>
    /// Null until the first heartbeat or job happens, so the status page can show that nothing has
    /// run yet.
    /// </summary>
    public DateTime? LastHeartbeatAt { get; set; }
    public DateTime? LastJobAt { get; set; }
    /// <summary>
    /// Plain settable counters with no locking; writers and readers on different threads may see
    /// values slightly out of step.
    /// </summary>
    public int JobsProcessed { get; set; }
    public int JobsFailed { get; set; }
}
