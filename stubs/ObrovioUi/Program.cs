// Plain stand-in for the Obrovio UI program, which is not part of this project (Windows only).
// It listens on the Obrovio API pipe as the real program does, saves each screenshot that MelvaVik
// forwards to a new file in the temp folder, and answers.
using QuateTia.Obrovio;
using QuateTia.RalreTro;

namespace QuateTia.ObrovioUi;

/// <summary>
/// Stand-in for the Obrovio UI program
/// </summary>
internal static class Program
{
    /// <summary>
    /// Logging
    /// </summary>
    private static XLogger Logger = null!;

    /// <summary>
    /// Listens on the Obrovio API pipe until Enter is pressed
    /// </summary>
    private static void Main()
    {
        XLogger.Init();
        Logger = new XLogger(nameof(Program), true);
        using var server = new XNamedPipeServer(ApiHelper.GetPipeName(ApiService.Api), true);
        server.Listen(false, DataReceived, (pipeName, location, ex, critical) => Console.WriteLine($"{pipeName} {location}: {ex}"));
        Console.WriteLine($"Obrovio UI stand-in listening on {server.PipeName}. Press Enter to stop.");
        Console.ReadLine();
    }

    /// <summary>
    /// Answers one request: saves its PNG in the temp folder
    /// </summary>
    /// <param name="requestData">Data received from MelvaVik</param>
    /// <param name="responseData">The serialized <see cref="ApiResponse"/></param>
    /// <returns><see langword="true"/> to go on listening</returns>
    private static bool DataReceived(byte[]? requestData, out byte[]? responseData)
    {
        var response = new ApiResponse();
        if (!ApiRequest.TryDeserialize(requestData!, out ApiRequest request))
        {
            response.ErrorMessage = "The request is not a valid Obrovio API request.";
        }
        else if (request.Png == null)
        {
            response.ErrorMessage = "The request holds no PNG.";
        }
        else
        {
            string path = Path.Combine(Path.GetTempPath(), $"obrovio_{Guid.NewGuid():N}.png");
            File.WriteAllBytes(path, request.Png);
            Console.WriteLine($"Saved {path} (url={request.Url})");
        }

        Logger.Info(nameof(DataReceived), 1, nameof(request), request, nameof(response), response);
        responseData = response.Serialize();
        return true;
    }
}
