using System.IO;
using System.IO.Pipes;

namespace QuateTia.RalreTro;

/// <summary>
///     Wraps a named pipe usage to be consumed by multiple client. A stable named pipe connection to a server can
///     be used even by multiple clients at the same time.
///     It's main intention is to be used to locally communicate with servers on same machine via a named pipe connection (IPC).
/// </summary>
public abstract class XPipeBase : IDisposable
{
    /// <summary>
    /// Logging
    /// </summary>
    private static readonly XLogger Logger = new(nameof(XPipeBase), true);

    /// <summary>
    /// Stream instance
    /// </summary>
    protected abstract PipeStream PipeStream { get; }

    /// <summary>
    /// Cancellation token source
    /// </summary>
    private readonly CancellationTokenSource cancellationTokenSource = new();

    /// <summary>
    /// Initialize new instance
    /// </summary>
    /// <param name="bigMessages">true if big messages should be sent</param>
    protected XPipeBase(bool bigMessages)
    {
        // The size of one read chunk, not a message limit. With 128, a 300-byte message takes
        // three reads of 128, 128 and 44 bytes.
        if (!bigMessages)
        {
            this.BufferSize = 128;
        }
        else
        {
            this.BufferSize = 1024 * 1024;
        }
    }

    #region Properties
    /// <summary>
    /// Local log level to be used by this instance
    /// </summary>
    public virtual XLoggerLevel? LocalLogLevel
    {
        get
        {
            return Logger.LocalLogLevel;
        }
        set
        {
            Logger.LocalLogLevel = value;
        }
    }

    /// <summary>
    /// Gets the Received data as byte array size
    /// </summary>
    protected int BufferSize { get; }

    /// <summary>
    /// Helps to abort buffer reading when exiting (f.e. inside Dispose)
    /// </summary>
    protected CancellationTokenSource CancellationTokenSource => this.cancellationTokenSource;
    #endregion Properties

    #region Public methods
    /// <summary>
    /// Dispose instance
    /// </summary>
    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Read data from the stream
    /// </summary>
    /// <returns></returns>
    public byte[] Read()
    {
        if (!this.PipeStream.IsConnected)
        {
            throw new InvalidOperationException("XPipeBase.ReadAsync. Pipe is not connected");
        }

        if (!this.PipeStream.CanRead)
        {
            throw new InvalidOperationException("XPipeBase.ReadAsync. Pipe is not readable");
        }

        // IsMessageComplete, which ends the loop, reports message boundaries only in message read
        // mode.
        this.PipeStream.ReadMode = PipeTransmissionMode.Message;
        using var ms = new MemoryStream(this.BufferSize);
        byte[] buffer = new byte[this.BufferSize];
        do
        {
            Logger.Debug(nameof(this.Read), 1, "readBegin", true);
            int read = this.PipeStream.Read(buffer, 0, buffer.Length);
            Logger.Debug(nameof(this.Read), 1, "readEnd", true, "len", read);
            ms.Write(buffer, 0, read);

            // A 60 ms pause follows every chunk. A three-chunk message spends at least 180 ms in
            // pauses.
            Thread.Sleep(60);
        }
        while (!this.PipeStream.IsMessageComplete);

        ms.Seek(0, SeekOrigin.Begin);
        return ms.ToArray();
    }

    /// <summary>
    /// Read data from the stream asynchronously
    /// </summary>
    /// <returns></returns>
    public async Task<byte[]> ReadAsync()
    {
        if (!this.PipeStream.IsConnected)
        {
            throw new InvalidOperationException("XPipeBase.ReadAsync. Pipe is not connected");
        }

        if (!this.PipeStream.CanRead)
        {
            throw new InvalidOperationException("XPipeBase.ReadAsync. Pipe is not readable");
        }

        this.PipeStream.ReadMode = PipeTransmissionMode.Message;
        // The result is assembled from as many chunks as the message needs. If the loop ends after
        // a read of no bytes, the array is empty, and XNamedPipeServer treats an empty request as
        // a lost connection.
        using var ms = new MemoryStream();
        byte[] buffer = new byte[this.BufferSize];
        do
        {
            Logger.Debug(nameof(this.ReadAsync), 1, "readBegin", true);
            // Cancellation from Dispose aborts a pending read with OperationCanceledException.
            int read = await this.PipeStream.ReadAsync(buffer, 0, buffer.Length, this.cancellationTokenSource.Token).ConfigureAwait(false);
            Logger.Debug(nameof(this.ReadAsync), 1, "readEnd", true, "len", read);
            ms.Write(buffer, 0, read);

            // Thread.Sleep blocks the current thread even here. It does not yield to the caller.
            Thread.Sleep(60);
        }
        while (!this.PipeStream.IsMessageComplete);

        ms.Seek(0, SeekOrigin.Begin);
        return ms.ToArray();
    }

    /// <summary>
    /// Write data, no response awaited
    /// </summary>
    /// <param name="data">Data to send</param>
    public void WriteOneWay(byte[] data)
    {
        // The state checks throw InvalidOperationException, which XNamedPipeServer treats as
        // critical. This version does not wait for the pipe to drain.
        if (!this.PipeStream.IsConnected)
        {
            throw new InvalidOperationException("XPipeBase.WriteOneWay. Pipe is not connected");
        }

        if (!this.PipeStream.CanWrite)
        {
            throw new InvalidOperationException("XPipeBase.WriteOneWay. Pipe is not writable");
        }

        this.PipeStream.Write(data, 0, data.Length);
    }

    /// <summary>
    /// Write data, no response awaited
    /// </summary>
    /// <param name="data">Data to send</param>
    /// <returns>A <see cref="Task"/> that completed the job.</returns>
    public async Task WriteOneWayAsync(byte[] data)
    {
        if (!this.PipeStream.IsConnected)
        {
            throw new InvalidOperationException("XPipeBase.WriteOneWayAsync. Pipe is not connected");
        }

        if (!this.PipeStream.CanWrite)
        {
            throw new InvalidOperationException("XPipeBase.WriteOneWayAsync. Pipe is not writable");
        }

        Logger.Debug(nameof(this.WriteOneWayAsync), 1, "writeBegin", true, $"{nameof(data)}.Length", data?.Length);
        await this.PipeStream.WriteAsync(data!, 0, data!.Length, this.cancellationTokenSource.Token).ConfigureAwait(false);
        Logger.Debug(nameof(this.WriteOneWayAsync), 1, "writeEnd", true);

        try
        {
            Logger.Debug(nameof(this.WriteOneWayAsync), 2, "pipeDrainBegin", true);
            // Blocks until the other end has read everything written. A failure here is only
            // logged, and the write still counts as done.
            this.PipeStream.WaitForPipeDrain();
            Logger.Debug(nameof(this.WriteOneWayAsync), 2, "pipeDrainEnd", true);
        }
        catch (Exception ex)
        {
            Logger.Exception(nameof(this.WriteOneWayAsync), ex);
        }
        finally
        {
            data = null!;
        }
    }

    /// <summary>
    /// Write data to the pipe, then wait and returns response
    /// </summary>
    /// <param name="data">Data to send</param>
    /// <returns>bytes array containing response data</returns>
    public byte[] Write(byte[] data)
    {
        this.WriteOneWay(data);
        return this.Read();
    }

    /// <summary>
    /// Write data to the pipe, then wait and returns response
    /// </summary>
    /// <param name="data">Data to send</param>
    /// <returns>bytes array containing response data</returns>
    public async Task<byte[]> WriteAsync(byte[] data)
    {
        Logger.Debug(nameof(this.WriteAsync), 1, "writeBegin", true);
        await this.WriteOneWayAsync(data).ConfigureAwait(false);
        Logger.Debug(nameof(this.WriteAsync), 1, "writeEnd", true);

        Logger.Debug(nameof(this.WriteAsync), 2, "readBegin", true);
        byte[] receivedData = await this.ReadAsync().ConfigureAwait(false);
        Logger.Debug(nameof(this.WriteAsync), 2, "readEnd", true);
        return receivedData;
    }
    #endregion Public methods

    #region Protected methods
    /// <summary>
    /// Dispose the instance
    /// </summary>
    /// <param name="disposing"><see langword="true"/> if the instance is manually disposed</param>
    protected virtual void Dispose(bool disposing)
    {
        // Derived Dispose overrides cancel this source before calling here, so it must be disposed
        // last.
        this.cancellationTokenSource.Dispose();
    }
    #endregion Protected methods
}
