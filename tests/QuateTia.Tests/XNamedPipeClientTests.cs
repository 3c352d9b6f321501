using QuateTia.RalreTro;
using Xunit;

namespace QuateTia.Tests;

/// <summary>
/// Tests of the named pipe client
/// </summary>
public class XNamedPipeClientTests
{
    /// <summary>
    /// Connecting to a pipe that nobody serves gives the client's own error
    /// </summary>
    [Fact]
    public void ConnectWithoutServerThrows()
    {
        string pipeName = $"quatetia_test_{Guid.NewGuid():N}";
        using var client = new XNamedPipeClient(pipeName);

        // Assert.Throws matches the exact type, so Connect must throw a plain Exception, not a
        // subclass.
        var ex = Assert.Throws<Exception>(() => client.Connect(300));

        Assert.Equal($"Error in client pipe (name={pipeName}).", ex.Message);
    }
}
