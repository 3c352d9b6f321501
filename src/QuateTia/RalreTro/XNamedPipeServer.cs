using System.ComponentModel;
using System.IO.Pipes;

namespace QuateTia.RalreTro;

/// <summary>
/// Delegate to Receive incoming message from client(s) via XNamedPipeServer.
/// </summary>
/// <param name="requestData">Data receveid from the client request</param>
/// <param name="responseData">Data to answer to client request</param>
/// <returns><see langword="false"/> to stop to listen to incoming request, else <see langword="true"/></returns>
public delegate bool DataReceivedDel(byte[]? requestData, out byte[]? responseData);

/// <summary>
/// Exception logging delegate
/// </summary>
/// <param name="pipeName">Named pipe name</param>
/// <param name="location">Exception location</param>
/// <param name="ex">Exception raised</param>
/// <param name="critical"><see langword="true"/> if the exception make XNamepipeClient unusable, else <see langword="false"/>.</param>
public delegate void ExceptionDel(string pipeName, string location, Exception ex, bool critical);

/// <summary>
///     Wraps a named pipe usage to be consumed by multiple client. A stable named pipe connection to a server can
///     be used even by multiple clients at the same time.
///     It's main intention is to be used to locally communicate with servers on same machine via a named pipe connection (IPC).
/// </summary>
public class XNamedPipeServer : XPipeBase
{
    /// <summary>
    /// Logging
    /// </summary>
    private static readonly XLogger Logger = new(nameof(XNamedPipeServer), true);

    /// <summary>
    /// Pipe server stream
    /// </summary>
    private readonly NamedPipeServerStream pipeServerStream;

    /// <summary>
    /// Starts signalled. WaitForConnectionAsync and ProcessIncomingRequestAsync reset it for their
    /// duration so Dispose can wait for them before disposing the stream.
    /// </summary>
    private readonly ManualResetEvent manualResetEvent = new (true);

    /// <summary>
    /// Keep alive parameter
    /// </summary>
    private bool keepAlive;

    /// <summary>
    /// The AsyncOperation represents a context for an asynchronous operation.
    /// </summary>
    private AsyncOperation? ao = null;

    /// <summary>
    /// Called when data received
    /// </summary>
    private DataReceivedDel? dataReceived;

    /// <summary>
    /// Called when an exception is raised
    /// </summary>
    private ExceptionDel? exception;

    /// <summary>
    /// Initialize a new instance
    /// </summary>
    /// <param name="pipeName">Gets the pipe name</param>
    /// <param name="bigMessages">true if big messages should be sent</param>
    public XNamedPipeServer(string pipeName, bool bigMessages = false)
        : base(bigMessages)
    {
        Logger.StartMethod(XLoggerLevel.Debug, "ctor", nameof(pipeName), pipeName, nameof(bigMessages), bigMessages);
        this.PipeName = pipeName;
        // Allows a single server instance in message mode, limited to the current user. Message
        // mode is what lets XPipeBase.ReadAsync stop at IsMessageComplete.
        this.pipeServerStream = new(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Message, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
    }

    #region Properties
    /// <summary>
    /// Gets the pipe name
    /// </summary>
    public string PipeName { get; }

    /// <inheritdoc/>
    public override XLoggerLevel? LocalLogLevel
    {
        get
        {
            return Logger.LocalLogLevel;
        }
        set
        {
            Logger.LocalLogLevel = value;
            base.LocalLogLevel = value;
        }
    }

    /// <inheritdoc cref="XPipeBase.PipeStream"/>
    protected override PipeStream PipeStream => this.pipeServerStream;
    #endregion Properties

    #region Public methods
    /// <summary>
    /// Wait for a connection
    /// </summary>
    public void WaitForConnection()
    {
        Logger.StartMethod(nameof(WaitForConnection));
        this.pipeServerStream.WaitForConnection();
    }

    /// <summary>
    /// Wait for a connection async
    /// </summary>
    public async Task WaitForConnectionAsync()
    {
        Logger.StartMethod(nameof(WaitForConnectionAsync));
        this.manualResetEvent.Reset();
        try
        {
            Logger.Debug(nameof(WaitForConnectionAsync), 2, "begin", true);
            await this.pipeServerStream.WaitForConnectionAsync(this.CancellationTokenSource.Token).ConfigureAwait(false);
            Logger.Debug(nameof(WaitForConnectionAsync), 2, "end", true);
        }
        finally
        {
            this.manualResetEvent.Set();
        }
    }

    /// <summary>
    /// Start to listen a frame
    /// </summary>
    public void Listen(bool keepAlive, DataReceivedDel dataReceived, ExceptionDel? exception)
    {
        this.keepAlive = keepAlive;
        // Captures the caller's synchronization context. ProcessIncomingRequestAsync and
        // PostException dereference it unconditionally, so Listen must run before any request is
        // processed, and callbacks are posted to that context.
        this.ao = AsyncOperationManager.CreateOperation(null);
        // On a null callback this throws after keepAlive and ao have already been set, and
        // listening does not start.
        this.dataReceived = dataReceived ?? throw new ArgumentNullException(nameof(dataReceived));
        this.exception = exception;
        this.BeginProcessIncomingRequest();
    }
    #endregion Public methods

    #region Protected/Private methods
    /// <summary>
    /// Disconnect listener
    /// </summary>
    protected void Disconnect()
    {
        Logger.StartMethod(nameof(Disconnect));
        this.pipeServerStream.Disconnect();
    }

    /// <inheritdoc/>
    protected override void Dispose(bool disposing)
    {
        Logger.StartMethod(nameof(Dispose));
        this.CancellationTokenSource.Cancel();
        this.manualResetEvent.WaitOne();
        this.pipeServerStream.Dispose();
        this.manualResetEvent.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Begin to process an incoming request
    /// <para>
    ///     Note: This function is not marked <see langword="async"/>, <b>intentionally</b>, so that this function doesn't
    ///     <b>await</b> and returns immediately (i.e. it doesn't wait) from the call.
    ///     This a fire-and-forget type method, which <b>HAS</b> implications.
    /// </para>
    /// </summary>
    private void BeginProcessIncomingRequest()
    {
        // Blocks the calling thread for 60 ms, then starts a cycle without awaiting it. Each cycle
        // handles one request and schedules the next, so listening goes on until a cycle stops the
        // chain.
        Logger.StartMethod(XLoggerLevel.Debug, nameof(BeginProcessIncomingRequest));

        // Small delay between messages
        Thread.Sleep(60);
        _ = this.ProcessIncomingRequestAsync();
    }

    /// <summary>
    /// Wait for a pipe client connection, process the stream and write response back to the client.
    /// </summary>
    private async Task ProcessIncomingRequestAsync()
    {
        Logger.StartMethod(XLoggerLevel.Debug, nameof(ProcessIncomingRequestAsync));
        this.manualResetEvent.Reset();
        try
        {
            // Without keepAlive the previous client is dropped here, so each connection carries
            // one request.
            if (!this.keepAlive && this.pipeServerStream.IsConnected)
            {
                this.Disconnect();
                GC.Collect();
            }

            if (!this.pipeServerStream.IsConnected)
            {
                Logger.Debug(nameof(ProcessIncomingRequestAsync), 1, "WaitForConnectionAsyncBegin", true);
                await this.pipeServerStream.WaitForConnectionAsync(this.CancellationTokenSource.Token).ConfigureAwait(false);
                Logger.Debug(nameof(ProcessIncomingRequestAsync), 1, "WaitForConnectionAsyncEnd", true);
                // Ends the cycle without scheduling another, so listening stops.
                if (!this.PipeStream.IsConnected)
                {
                    Logger.Debug(nameof(ProcessIncomingRequestAsync), 2, nameof(this.PipeStream.IsConnected), this.PipeStream.IsConnected);
                    return;
                }
            }

            try
            {
                Logger.Debug(nameof(ProcessIncomingRequestAsync), 3, "ReadAsyncBegin", true);
                byte[] requestData = await this.ReadAsync().ConfigureAwait(false);
                Logger.Debug(nameof(ProcessIncomingRequestAsync), 3, "ReadAsyncEnd", true);

                // A client that left during the read also ends listening, since no next cycle is
                // scheduled.
                if (!this.PipeStream.IsConnected)
                {
                    Logger.Debug(nameof(ProcessIncomingRequestAsync), 4, nameof(this.PipeStream.IsConnected), this.PipeStream.IsConnected);
                    return;
                }

                if (this.CancellationTokenSource.IsCancellationRequested)
                {
                    return;
                }

                // Runs ProcessData on the captured context without awaiting it. ProcessData
                // catches its own exceptions and schedules the next cycle.
                this.ao!.Post(
                   (_) =>
                   {
                       _ = this.ProcessData(requestData);
                   },
                   null
                );
                return;
            }
            catch (InvalidOperationException ex)
            {
                Logger.Exception(nameof(ProcessIncomingRequestAsync) + "1", ex);
                this.PostException(this.PipeName, $"{nameof(XPipeBase)}.{nameof(this.ProcessIncomingRequestAsync)}2", ex, true);
            }
            catch (Exception ex)
            {
                Logger.Exception(nameof(ProcessIncomingRequestAsync) + "2", ex);
                this.Disconnect();
                this.PostException(this.PipeName, $"{nameof(XPipeBase)}.{nameof(this.ProcessIncomingRequestAsync)}3", ex, false);
                this.BeginProcessIncomingRequest();
            }
        }
        catch (OperationCanceledException)
        {
            Logger.Debug(nameof(ProcessIncomingRequestAsync) + "3", 5, "OperationCancelled", true);
        }
        catch (ObjectDisposedException)
        {
            Logger.Debug(nameof(ProcessIncomingRequestAsync) + "3", 5, "ObjectDisposed", true);
        }
        catch (Exception ex)
        {
            Logger.Exception(nameof(ProcessIncomingRequestAsync) + "3", ex);
            this.PostException(this.PipeName, $"{nameof(XPipeBase)}.{nameof(this.ProcessIncomingRequestAsync)}1", ex, true);
        }
        finally
        {
            this.manualResetEvent.Set();
        }
    }

    /// <summary>
    /// Process incoming request data
    /// </summary>
    /// <param name="requestData">Bytes array containing incoming request data</param>
    /// <returns>A <see cref="Task"/> that represents the processing job.</returns>
    private async Task ProcessData(byte[]? requestData)
    {
        Logger.StartMethod(XLoggerLevel.Debug, nameof(ProcessData), $"{nameof(requestData)}.Length", requestData?.Length);
        // "1" marks the checks, "2" the callback and "3" the write. The value is appended to the
        // location of a non-critical report.
        var step = "1";
        bool canContinue = true;
        try
        {
            if (requestData!.Length == 0 || this.CancellationTokenSource.IsCancellationRequested)
            {
                Logger.Debug(nameof(ProcessData), 1, "connectionlost", true);

                if (this.pipeServerStream.IsConnected)
                {
                    this.Disconnect();
                }

                return;
            }

            step = "2";
            Logger.Debug(nameof(ProcessData), 2, "dataReceivedBegin", true);
            // The callback's result decides whether another cycle is scheduled. With false, a
            // response is still written first, then listening stops.
            canContinue = this.dataReceived!(requestData, out byte[]? responseData);
            Logger.Debug(nameof(ProcessData), 2, "dataReceivedEnd", true, $"{nameof(responseData)}.Length", responseData?.Length, nameof(canContinue), canContinue);

            // A null response writes nothing, so a client waiting in WriteAsync keeps waiting for
            // a reply.
            if (responseData != null)
            {
                step = "3";
                Logger.Verbose(nameof(ProcessData), 3, "WriteOneWayAsyncBegin", true);
                await this.WriteOneWayAsync(responseData).ConfigureAwait(false);
                Logger.Verbose(nameof(ProcessData), 3, "WriteOneWayAsyncEnd", true);
            }
        }
        catch (InvalidOperationException ex)
        {
            Logger.Exception(nameof(ProcessData) + "1", ex);
            this.PostException(this.PipeName, $"{nameof(XPipeBase)}.{nameof(this.ProcessData)}0", ex, true);
            canContinue = false;
        }
        catch (Exception ex)
        {
            Logger.Exception(nameof(ProcessData) + "2", ex);
            this.Disconnect();
            this.PostException(this.PipeName, $"{nameof(XPipeBase)}.{nameof(this.ProcessData)}{step}", ex, false);
        }
        finally
        {
            Logger.Debug(nameof(ProcessData), 4, nameof(canContinue), canContinue);
            if (canContinue)
            {
                this.BeginProcessIncomingRequest();
            }
        }
    }

    /// <summary>
    /// Post exception asynchronously.
    /// </summary>
    /// <param name="pipeName">Named pipe name</param>
    /// <param name="location">Error location</param>
    /// <param name="ex">Exception raised</param>
    /// <param name="critical"><see langword="true"/> if the exception make XNamepipeClient unusable, else <see langword="false"/>.</param>
    private void PostException(string pipeName, string location, Exception ex, bool critical)
    {
        if (this.exception == null)
        {
            return;
        }

        this.ao!.Post(
            (_) =>
            {
                this.exception(pipeName, location, ex, critical);
            },
            null
        );
    }
    #endregion Protected/Private methods
}
