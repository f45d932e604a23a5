/*
 * Pairing request and result; the request binds the JSON fields "url" and "code".
 */
using System.Text.Json.Serialization;

namespace GarleRia;

public sealed class PairApiRequest
{
    [JsonPropertyName("url")]
    public string Url { get; set; }

    [JsonPropertyName("code")]
    public string Code { get; set; }
}

/// <summary>
/// UserName is optional and defaults to null when left out.
/// </summary>
public sealed record PairApiResult(
    bool Ok,
    string Error,
    string? UserName = null);
