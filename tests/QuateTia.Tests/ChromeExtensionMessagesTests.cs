using System.Buffers.Binary;
using System.Text;
using QuateTia.MelvaVik;
using Xunit;

namespace QuateTia.Tests;

/// <summary>
/// Tests of the message that Google Chrome sends to MelvaVik, and of the answer
/// </summary>
public class ChromeExtensionMessagesTests
{
    /// <summary>
    /// Frames <paramref name="payload"/> as Google Chrome does: 4-byte little-endian length, then the bytes
    /// </summary>
    private static MemoryStream Frame(int length, byte[] payload)
    {
        var stream = new MemoryStream();
        byte[] prefix = new byte[4];
        // The length is passed apart from the payload so that a test can frame a length that is
        // negative or longer than the bytes that follow.
        BinaryPrimitives.WriteInt32LittleEndian(prefix, length);
        stream.Write(prefix);
        stream.Write(payload);
        // Rewinds so that the reader starts at the length prefix rather than at the end of the
        // stream.
        stream.Position = 0;
        return stream;
    }

    /// <summary>
    /// A framed message gives the PNG's bytes and the URL
    /// </summary>
    [Fact]
    public void FramedMessageGivesPngAndUrl()
    {
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];
        // The é in the URL makes the check cover non-ASCII text in the UTF-8 payload.
        byte[] json = Encoding.UTF8.GetBytes($"{{\"output\":\"data:image/png;base64,{Convert.ToBase64String(png)}\",\"url\":\"https://example.com/é\"}}");

        var request = ChromeExtensionRequest.Deserialize(NativeMessageReader.Read(Frame(json.Length, json)));

        Assert.Equal(png, request.GetPng());
        Assert.Equal("https://example.com/é", request.Url);
    }

    /// <summary>
    /// An output with no comma holds no PNG
    /// </summary>
    [Fact]
    public void OutputWithoutCommaGivesNoPng()
    {
        // With no comma, there is no base64 part after the data URL's header.
        Assert.Null(new ChromeExtensionRequest { Output = "data:image/png;base64" }.GetPng());
    }

    /// <summary>
    /// A negative length and a stream that ends early are refused
    /// </summary>
    [Fact]
    public void BadFramesThrow()
    {
        Assert.Throws<InvalidDataException>(() => NativeMessageReader.Read(Frame(-1, [])));
        // The prefix says 10 bytes, but only one follows, so the stream ends early.
        Assert.Throws<EndOfStreamException>(() => NativeMessageReader.Read(Frame(10, [(byte)'{'])));
    }

    /// <summary>
    /// The answer holds the error message under Chrome's name
    /// </summary>
    [Fact]
    public void ResponseSerializesErrorMessage()
    {
        Assert.Equal("{\"errorMessage\":\"failed\"}", new ChromeExtensionResponse { ErrorMessage = "failed" }.Serialize());
    }
}
