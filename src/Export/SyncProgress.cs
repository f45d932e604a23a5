namespace GarleRia.Export;

/// <summary>A progress snapshot reported by an in-flight sync:
/// an overall percentage and a short human-readable detail line.</summary>
public sealed record SyncProgress(int Pct, string Detail);
