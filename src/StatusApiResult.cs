/*
 * Immutable status snapshot covering pairing, connections, company, sync counters, version and
 * auto-start settings, built positionally from twelve values.
 */
namespace GarleRia;

public sealed record StatusApiResult(
    bool Paired,
    string DeviceName,
    string ApiBaseUrl,
    bool ConnectedToElvolia,
    bool TallyDetected,
    string CompanyName,
    string LastSync,
    int JobsProcessed,
    int JobsFailed,
    string Version,
    bool AutoStartEnabled,
    bool ShortcutExists);
