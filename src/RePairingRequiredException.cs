namespace GarleRia;

/// <summary>
/// Thrown when Elvolia reports the stored pairing credential is no longer valid. Callers clear the
/// local pairing state and drop back to the setup step on this, rather than retrying forever.
/// </summary>
public sealed class RePairingRequiredException : Exception
{
    /// <summary>
    /// No inner exception is carried; the type alone signals that pairing must be redone.
    /// </summary>
    public RePairingRequiredException() : base("The saved pairing is no longer valid.") { }
}
