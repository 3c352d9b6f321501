using QuateTia.Obrovio;
using QuateTia.RalreTro;
using Xunit;

namespace QuateTia.Tests;

/// <summary>
/// A fact that needs Windows: it is skipped elsewhere
/// </summary>
public sealed class WindowsFactAttribute : FactAttribute
{
    /// <summary>
    /// Sets <see cref="FactAttribute.Skip"/> when not on Windows
    /// </summary>
    public WindowsFactAttribute()
    {
        if (!OperatingSystem.IsWindows())
        {
            // Setting Skip in the constructor skips every test that carries this attribute.
            this.Skip = "Named pipes in message mode need Windows: .NET throws PlatformNotSupportedException elsewhere.";
        }
    }
}

/// <summary>
/// Tests of the named pipe round trip between MelvaVik and the Obrovio UI program
/// </summary>
public class XNamedPipeServerTests
{
    /// <summary>
    /// A request written by the client gets back the response that the server's handler computed from it
    /// </summary>
    [WindowsFact]
    public void RequestGetsServerResponse()
    {
        // A unique name keeps parallel or repeated runs from meeting another server.
        string pipeName = $"quatetia_test_{Guid.NewGuid():N}";
        using var server = new XNamedPipeServer(pipeName, true);

        // Listening from the thread pool, as in a console program, so that the handler isn't queued behind this test
        Task.Run(() => server.Listen(false, (byte[]? requestData, out byte[]? responseData) =>
        {
            // Echoing the URL lets the client check that the response was computed from its own
            // request.
            responseData = new ApiResponse { ErrorMessage = ApiRequest.Deserialize(requestData!).Url }.Serialize();
            return true;
        }, null)).Wait();

        // The client is created only after Listen has returned on the thread pool.
        using var client = new XNamedPipeClient(pipeName, true);
        client.Connect();
        byte[] responseData = client.Write(new ApiRequest { Png = [1, 2, 3], Url = "https://example.com" }.Serialize());

        Assert.Equal("https://example.com", ApiResponse.Deserialize(responseData).ErrorMessage);
    }
}
