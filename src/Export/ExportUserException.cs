using System;

namespace GarleRia.Export;

/// <summary>Thrown by an Export*Sync run for a condition the operator can act on.
/// Carries the message and an optional code.</summary>
public sealed class ExportUserException : Exception
{
    /// <summary>
    /// Null when the operator-facing condition has no code; callers must handle a missing code.
    /// </summary>
    public string? Code { get; }

    /// <summary>
    /// Message goes to Exception.Message unchanged.
    /// </summary>
    public ExportUserException(string message, string? code = null) : base(message)
    {
        Code = code;
    }
}
