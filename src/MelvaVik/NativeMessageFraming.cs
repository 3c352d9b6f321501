using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace QuateTia.MelvaVik;

/// <summary>
/// Reads messages following the Google Chrome native messaging framing:
/// a 32-bit little-endian byte length followed by a UTF-8 JSON payload.
/// </summary>
internal static class NativeMessageReader
{
    /// <summary>
    /// Reads a single framed message from the supplied stream.
    /// </summary>
    internal static string Read(Stream input)
    {
        byte[] lengthBytes = new byte[sizeof(int)];
        ReadExactly(input, lengthBytes);

        int length = BinaryPrimitives.ReadInt32LittleEndian(lengthBytes);
        if (length < 0)
        {
            throw new InvalidDataException("The browser message length is invalid.");
        }

        byte[] payloadBytes = new byte[length];
        ReadExactly(input, payloadBytes);
        return Encoding.UTF8.GetString(payloadBytes);
    }

    private static void ReadExactly(Stream input, byte[] buffer)
    {
        int totalRead = 0;
        while (totalRead < buffer.Length)
        {
            int read = input.Read(buffer, totalRead, buffer.Length - totalRead);
            if (read == 0)
            {
                throw new EndOfStreamException("The browser message ended before all expected bytes were received.");
            }

            totalRead += read;
        }
    }
}
