/*
 * Acts as a browser native-messaging host. It reads one length-prefixed JSON request from standard
 * input and decodes its PNG data URL and its URL. It then sends them as an ApiRequest over the
 * named pipe for the api service in the current session, and returns the reply's error message on
 * standard output with the same framing. Each stage sets step, so any exception is turned into a
 * framed reply that names the last stage reached, and the app exits with code -1.
 */
using System.Buffers.Binary;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;

namespace QuateTia.MelvaVik;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Logging
    /// </summary>
    private static XLogger Logger = null!;

    /// <inheritdoc/>
    protected override void OnStartup(StartupEventArgs e)
    {
        // Holds the last stage reached; the catch block puts it in the error message sent back to
        // the browser.
        string step = "1";
        XLogger.Init(XLoggerLevel.Info, true, false, false);
        Logger = new XLogger(nameof(App), true);
        Logger.StartMethod(nameof(OnStartup), $"{nameof(e)}.Args", e.Args.ToStringLogger());
        try
        {
            base.OnStartup(e);
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

            step = "2";
            string json = Read();
            if (string.IsNullOrWhiteSpace(json))
            {
                // An empty or whitespace-only payload is reported to the browser as a failure at
                // step 2.
                throw new ArgumentNullException("stdin", "Received JSON message is empty.");
            }

            step = "3";
            var chromeMessage = ChromeExtensionRequest.Deserialize(json);
            Logger.Info(nameof(OnStartup), 1, nameof(chromeMessage), chromeMessage);

            step = "4";
            // GetPng takes the text after the first comma of the data URL and decodes it from
            // Base64; with no comma, Png stays null.
            var obrovioJsonRequest = new Obrovio.ApiRequest
            {
                Png = chromeMessage.GetPng(),
                Url = chromeMessage.Url
            };

            step = "10";
            using (var pipeClient = new RalreTro.XNamedPipeClient(Obrovio.ApiHelper.GetPipeName(Obrovio.ApiService.Api), true))
            {
                step = "11";
                pipeClient.Connect(1500);

                step = "12";
                byte[] requestData = obrovioJsonRequest.Serialize();
                // Write returns the reply bytes from the pipe, which are decoded in step 13.
                byte[] responseData = pipeClient.Write(requestData);

                step = "13";
                var obrovioJsonResponse = Obrovio.ApiResponse.Deserialize(responseData);
                Logger.Info(nameof(OnStartup), 2, "obrovioResponse", obrovioJsonResponse);

                // Only the error message is relayed; a null value means the request succeeded.
                var chromeResponse = new ChromeExtensionResponse
                {
                    ErrorMessage = obrovioJsonResponse.ErrorMessage
                };
                Logger.Info(nameof(OnStartup), 3, nameof(chromeResponse), chromeResponse);
                string chromeResponseJson = chromeResponse.Serialize();

                step = "14";
                Write(chromeResponseJson);
            }

            step = "15";
            XLogger.Shutdown();

            step = "16";
            this.Shutdown();
        }
        catch (Exception ex)
        {
            Logger.Exception(nameof(OnStartup), ex);
            var chromeResponse = new ChromeExtensionResponse
            {
                ErrorMessage = $"An error occured at step {step}\r\n{ex}"
            };
            Logger.Info(nameof(OnStartup), -1, nameof(chromeResponse), chromeResponse);
            // The error reply is framed like a normal reply, so the browser still gets a readable
            // message.
            Write(chromeResponse.Serialize());

            XLogger.Shutdown();
            this.Shutdown(-1);
        }
    }

    /// <summary>
    /// Read the request from browser
    /// </summary>
    /// <returns>Request data</returns>
    private static string Read()
    {
        Logger.StartMethod(nameof(Read));
        Stream input = Console.OpenStandardInput();
        return NativeMessageReader.Read(input);
    }

    /// <summary>
    /// Write response to the browser
    /// </summary>
    /// <param name="json">Response data</param>
    private static void Write(string json)
    {
        Logger.StartMethod(nameof(Write), nameof(json), json);
        Stream output = Console.OpenStandardOutput();

        // Responses need the same framing as requests: Google Chrome reads the length prefix
        // of the message sent back to the native host.
        byte[] data = Encoding.UTF8.GetBytes(json);
        byte[] length = new byte[4];
        // The prefix is the UTF-8 byte count, not the character count; a 10-byte payload gives the
        // prefix 0A 00 00 00.
        BinaryPrimitives.WriteInt32LittleEndian(length, data.Length);
        output.Write(length, 0, length.Length);
        output.Write(data, 0, data.Length);
        // Flushing pushes the message out before the application shuts down.
        output.Flush();
    }

    /// <summary>
    /// Assembly resolution handler; no assembly is provided.
    /// </summary>
    private static Assembly? CurrentDomain_AssemblyResolve(object? sender, ResolveEventArgs args)
    {
        // Returning null leaves every unresolved assembly to fail as it would without this
        // handler.
        return null;
    }
}
