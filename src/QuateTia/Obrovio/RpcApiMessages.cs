using System.Buffers;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;

namespace QuateTia.Obrovio;

/// <summary>
/// Services available for communication with Obrovio software
/// </summary>
public enum ApiService
{
    /// <summary>
    /// Api request on UI services
    /// </summary>
    Api = 0,

    /// <summary>
    /// List of commands
    /// </summary>
    RpcCommands = 1,

    /// <summary>
    /// List of notifications
    /// </summary>
    RpcNotifications = 2,
}

/// <summary>
/// This message is the request sent to the Obrovio UI to perform an action.
/// </summary>
public class ApiRequest
{
    /// <summary>
    /// This value defines the version of the API
    /// </summary>
    public int Version { get; set; } = 1;

    /// <summary>
    /// Arguments list
    /// </summary>
    public string[]? Args { get; set; }

    /// <summary>
    /// Gets or sets the Screen image content as <see langword="byte[]"/>, encoded as PNG
    /// </summary>
    public byte[]? Png { get; set; }

    /// <summary>
    /// Optional, used where adapted
    /// </summary>
    public string? Url { get; set; }

    /// <summary>
    /// Converts <paramref name="data"/> to an object instance of type <see cref="ApiRequest"/>.
    /// </summary>
    public static ApiRequest Deserialize(byte[] data)
    {
        // Bytes that are not valid UTF-8, such as a lone 0xE9, are decoded with the legacy ANSI
        // code page rather than handed to the JSON reader as they are.
        if (!Utf8.IsValid(data))
        {
            return JsonSerializer.Deserialize<ApiRequest>(DecodeLegacyAnsi(data))!;
        }

        // Valid UTF-8 is parsed straight from the bytes, with no intermediate string.
        return JsonSerializer.Deserialize<ApiRequest>(data)!;
    }

    /// <summary>
    /// Tries to convert <paramref name="data"/> to an object instance of type <see cref="ApiRequest"/>.
    /// </summary>
    public static bool TryDeserialize(byte[] data, out ApiRequest request)
    {
        // Only JsonException yields false; any other exception from Deserialize reaches the
        // caller.
        try
        {
            request = Deserialize(data);
            return true;
        }
        catch (JsonException)
        {
            // request is null whenever false is returned, so check the result before using it.
            request = null!;
            return false;
        }
    }

    /// <summary>
    /// Converts the current instance to bytes
    /// </summary>
    public byte[] Serialize() => JsonSerializer.SerializeToUtf8Bytes(this);

    /// <summary>
    /// Decodes a frame that is not valid UTF-8 using the legacy Windows ANSI codepage
    /// (CP_ACP = 0), falling back to Latin 1.
    /// </summary>
    internal static string DecodeLegacyAnsi(byte[] data) =>
        (CodePagesEncodingProvider.Instance.GetEncoding(0) ?? Encoding.Latin1)
            .GetString(data);

    /// <inheritdoc/>
    public override string ToString() => this.Png != null || this.Url != null ? $"{{args={Args.ToStringLogger()}|Png={Png}|Url={Url}}}" : $"{{args={Args.ToStringLogger()}}}";
}

/// <summary>
/// This message is the response from the Obrovio.UI service to the caller.
/// It is either after the action has been successfully completed, either when an error occured,
/// either just send back as acknowledgment.
/// </summary>
public class ApiResponse
{
    /// <summary>
    /// This value defines the version of the API
    /// </summary>
    public int Version { get; set; } = 1;

    /// <summary>
    /// Gets or sets the error message.
    /// <para>
    ///     Can be null, there is no error.
    /// </para>
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Converts <paramref name="data"/> to an object instance of type <see cref="ApiResponse"/>.
    /// </summary>
    public static ApiResponse Deserialize(byte[] data)
    {
        // This uses the same fallback and the same decoder as ApiRequest.Deserialize, so requests
        // and responses that are not UTF-8 are read alike.
        if (!Utf8.IsValid(data))
        {
            return JsonSerializer.Deserialize<ApiResponse>(ApiRequest.DecodeLegacyAnsi(data))!;
        }

        return JsonSerializer.Deserialize<ApiResponse>(data)!;
    }

    /// <summary>
    /// Converts the current instance to bytes
    /// </summary>
    public byte[] Serialize() => JsonSerializer.SerializeToUtf8Bytes(this);

    /// <inheritdoc/>
    public override string ToString() => XLoggerExtensions.ToString(this);
}

/// <summary>
/// Helper class for Api requests/answers usage
/// </summary>
internal static class ApiHelper
{
    #region Public Constants
    /// <summary>
    /// Service names used to build the pipe names.
    /// </summary>
    public const string ApiServiceName = "api";
    /// <summary>
    /// These names are embedded in the pipe name; changing one changes the pipe the client opens.
    /// </summary>
    public const string RpcCommandsServiceName = "rpc_commands";
    public const string RpcNotificationsServiceName = "rpc_notifications";
    #endregion Public Constants

    /// <summary>
    /// Gets the pipe name used for communication
    /// </summary>
    public static string GetPipeName(ApiService service) => $"obroviojson_{GetServiceName(service)}_{GetUserSessionId()}";

    /// <summary>
    /// Gets the current application user session
    /// </summary>
    public static int GetUserSessionId()
    {
        // The session id is the last part of the pipe name: Api in session 2 gives
        // obroviojson_api_2.
        try
        {
            return Process.GetCurrentProcess().SessionId;
        }
        catch (Exception)
        {
            // We can't figure out our session; retry after half a second.
            try
            {
                // Only one retry is made, so a lasting failure costs half a second before the
                // fallback.
                Thread.Sleep(500);
                return Process.GetCurrentProcess().SessionId;
            }
            catch (Exception)
            {
                // We tried; as a fallback we'll just return a hard coded 0. That is the session
                // of the service anyway, so if we connect to the same user session service it
                // should work fine anyway!
                return 0;
            }
        }
    }

    /// <summary>
    /// Gets the service name
    /// </summary>
    private static string GetServiceName(ApiService service) => service switch
    {
        ApiService.Api => ApiServiceName,
        ApiService.RpcCommands => RpcCommandsServiceName,
        ApiService.RpcNotifications => RpcNotificationsServiceName,
        _ => throw new NotImplementedException(service.ToString())
    };
}
