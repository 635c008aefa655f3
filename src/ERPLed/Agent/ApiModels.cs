/*
 * The server's answers as the agent reads them: register.php gives ok with a token or a message,
 * state.php gives ok with the colour to show, or null for light off. Names are the wire's.
 */
using System.Text.Json.Serialization;

namespace ERPLed.Agent;

internal sealed class RegisterResponse
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("token")] public string? Token { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
}

internal sealed class LedStateResponse
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("color")] public LedColor? Color { get; set; }
}

internal sealed class LedColor
{
    [JsonPropertyName("r")] public byte R { get; set; }
    [JsonPropertyName("g")] public byte G { get; set; }
    [JsonPropertyName("b")] public byte B { get; set; }
    [JsonPropertyName("blink")] public bool Blink { get; set; }
    /// <summary>1 (slow) to 10 (fast).</summary>
    [JsonPropertyName("blinkSpeed")] public int BlinkSpeed { get; set; }
}
