using System.Text;
using QuateTia.Obrovio;
using Xunit;

namespace QuateTia.Tests;

/// <summary>
/// Tests of the Obrovio API messages
/// </summary>
public class RpcApiMessagesTests
{
    /// <summary>
    /// A request keeps its PNG, URL and arguments through the pipe's bytes
    /// </summary>
    [Fact]
    public void RequestRoundTrip()
    {
        // Two arguments let the check cover their order as well as their values.
        var request = new ApiRequest { Png = [1, 2, 3], Url = "https://example.com", Args = ["a", "b"] };

        var received = ApiRequest.Deserialize(request.Serialize());

        Assert.Equal(request.Png, received.Png);
        Assert.Equal(request.Url, received.Url);
        Assert.Equal(request.Args, received.Args);
    }

    /// <summary>
    /// A frame that is not valid UTF-8 is read in the legacy codepage
    /// </summary>
    [Fact]
    public void LegacyFrameDeserializes()
    {
        // Latin-1 writes é as one byte that is not valid UTF-8 on its own, so this frame must take
        // the non-UTF-8 path.
        byte[] data = Encoding.Latin1.GetBytes("{\"Url\":\"https://example.com/caf\u00e9\"}");

        Assert.Equal("https://example.com/caf\u00e9", ApiRequest.Deserialize(data).Url);
    }

    /// <summary>
    /// Bytes that are not JSON are refused without an exception
    /// </summary>
    [Fact]
    public void TryDeserializeRefusesNonJson()
    {
        // The stub program relies on this to answer with an error message instead of throwing.
        Assert.False(ApiRequest.TryDeserialize(Encoding.UTF8.GetBytes("not json"), out _));
    }

    /// <summary>
    /// A response keeps its error message through the pipe's bytes
    /// </summary>
    [Fact]
    public void ResponseRoundTrip()
    {
        Assert.Equal("failed", ApiResponse.Deserialize(new ApiResponse { ErrorMessage = "failed" }.Serialize()).ErrorMessage);
    }

    /// <summary>
    /// Each service has its own pipe in the user's session
    /// </summary>
    [Fact]
    public void PipeNamesFollowServiceAndSession()
    {
        // The session id is read from the helper, so the test passes in any user session.
        int session = ApiHelper.GetUserSessionId();

        Assert.Equal($"obroviojson_api_{session}", ApiHelper.GetPipeName(ApiService.Api));
        Assert.Equal($"obroviojson_rpc_commands_{session}", ApiHelper.GetPipeName(ApiService.RpcCommands));
        Assert.Equal($"obroviojson_rpc_notifications_{session}", ApiHelper.GetPipeName(ApiService.RpcNotifications));
    }
}
