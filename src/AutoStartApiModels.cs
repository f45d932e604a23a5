/*
 * Request and result shapes for toggling auto-start; the request binds JSON field "enabled".
 */
using System.Text.Json.Serialization;

namespace GarleRia;

public sealed class AutoStartApiRequest
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }
}

public sealed record AutoStartApiResult(
    bool Ok,
    string Error,
    bool AutoStartEnabled);
