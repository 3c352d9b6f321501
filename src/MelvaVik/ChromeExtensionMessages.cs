using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuateTia.MelvaVik;

/// <summary>
/// This message is the request sent from a Chrome extension to the Obrovio UI to perform an action.
/// </summary>
public sealed class ChromeExtensionRequest
{
    /// <summary>
    /// Base64 encoded image, under format : <c>"data:image/png;base64,iVBORw[...etc...]ASUVORK5CYII="</c>
    /// </summary>
    [JsonPropertyName("output")]
    public string? Output { get; set; }

    /// <summary>
    /// Gets the url
    /// </summary>
    [JsonPropertyName("url")]
    public string? Url { get; set; }

    /// <summary>
    /// Converts <paramref name="json"/> to an object instance of type <see cref="ChromeExtensionRequest"/>.
    /// </summary>
    public static ChromeExtensionRequest Deserialize(string json) => JsonSerializer.Deserialize<ChromeExtensionRequest>(json)!;

    /// <summary>
    /// Gets the bytes array containing decoded PNG image
    /// </summary>
    public byte[]? GetPng()
    {
        int commaIndex = this.Output!.IndexOf(',');
        if (commaIndex == -1)
        {
            return null;
        }

        string b64 = this.Output.Substring(commaIndex + 1);
        return Convert.FromBase64String(b64);
    }

    /// <inheritdoc/>
    public override string ToString() => $"{nameof(this.Output)}.Length={this.Output?.Length};{nameof(this.Url)}={this.Url}";
}

/// <summary>
/// This message is the response from the Obrovio.UI service to the Chrome extension.
/// It is either after the action has been successfully completed, either when an error occurred,
/// either just send back as acknowledgment.
/// </summary>
public sealed class ChromeExtensionResponse
{
    /// <summary>
    /// Gets or sets the error message.
    /// <para>
    ///     Can be null, there is no error.
    /// </para>
    /// </summary>
    [JsonPropertyName("errorMessage")]
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Converts the current instance to a string token
    /// </summary>
    public string Serialize() => JsonSerializer.Serialize(this);

    /// <inheritdoc/>
    public override string ToString() => XLoggerExtensions.ToString(this);
}
