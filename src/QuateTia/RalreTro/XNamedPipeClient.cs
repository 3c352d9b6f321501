/*
 * Connects to a named pipe on the local machine as a two-way client and gives the stream to
 * XPipeBase through the PipeStream override. Connect and ConnectAsync each make up to three
 * attempts, and each attempt gets a third of the timeout. ConnectAsync clears manualResetEvent
 * while it runs and sets it again when it ends. Dispose cancels CancellationTokenSource and then
 * waits on that event, so the stream is disposed only after a pending asynchronous connect has
 * ended.
 */
using System;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace QuateTia.RalreTro
{
    public class XNamedPipeClient : XPipeBase
    {
        #region Private Static Readonly Fields

        /// <summary>
        /// One logger shared by all instances; true makes every message flush to the log file at
        /// once.
        /// </summary>
        private static readonly XLogger Logger = new XLogger(nameof(XNamedPipeClient), true);

        #endregion
        #region Private Readonly Fields

        private readonly NamedPipeClientStream pipeClientStream;
        /// <summary>
        /// Starts signalled so Dispose does not block when ConnectAsync never ran; it is
        /// unsignalled only while ConnectAsync is in progress.
        /// </summary>
        private readonly ManualResetEvent manualResetEvent = new ManualResetEvent(true);

        #endregion

        #region Public Constructor

        public XNamedPipeClient(string pipeName, bool bigMessages = false) : base(bigMessages)
        {
            Logger.StartMethod(XLoggerLevel.Debug, "ctor", "pipeName", pipeName, "bigMessages",
                bigMessages);

            PipeName = pipeName;
            // "." is the local machine; Asynchronous is needed for ConnectAsync and asynchronous
            // reads and writes.
            pipeClientStream = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        }

        #endregion

        #region Public Properties

        public string PipeName { get; }
        public override XLoggerLevel? LocalLogLevel
        {
            get => Logger.LocalLogLevel;
            // Sets the level on this class's logger and passes it on to the base as well.
            set { Logger.LocalLogLevel = value; base.LocalLogLevel = value; }
        }

        #endregion
        #region Protected Properties

        protected override PipeStream PipeStream => pipeClientStream;

        #endregion

        #region Public Methods

        public void Connect(int timeout = 1500)
        {
            Logger.StartMethod(nameof(Connect), "timeout", timeout);

            // Each attempt gets timeout / 3 milliseconds, so the default 1500 gives up to three
            // tries of 500 ms. Integer division means a timeout below 3 gives 0 per try. Only the
            // last attempt's failure reaches the outer catch, which wraps it with the pipe name.
            try
            {
                /* it seems that sometimes we got a Connect error */
                /* so we try to connect three times */
                try { pipeClientStream.Connect(timeout / 3); }
                catch
                {
                    try
                    {
                        Logger.Debug(nameof(Connect), 2);
                        pipeClientStream.Connect(timeout / 3);
                    }
                    catch
                    {
                        Logger.Debug(nameof(Connect), 3);
                        pipeClientStream.Connect(timeout / 3);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Exception(nameof(Connect), ex);
                throw new Exception("Error in client pipe (name=" + PipeName + ").", ex);
            }
        }
        public async Task ConnectAsync(int timeout = 3000)
        {
            Logger.StartMethod(nameof(ConnectAsync), "timeout", timeout);

            // Unsignalled until the finally block, so a concurrent Dispose waits for this method
            // before disposing the stream.
            manualResetEvent.Reset();

            // Same three-attempt scheme as Connect: the default 3000 gives three tries of 1000 ms,
            // each cancellable through CancellationTokenSource.
            try
            {
                /* it seems that sometimes we got a Connect error */
                /* so we try to connect three times */
                try { await pipeClientStream.ConnectAsync(timeout / 3, CancellationTokenSource.Token).ConfigureAwait(false); }
                catch
                {
                    try
                    {
                        Logger.Debug(nameof(ConnectAsync), 2);
                        await pipeClientStream.ConnectAsync(timeout / 3, CancellationTokenSource.Token).ConfigureAwait(false);
                    }
                    catch
                    {
                        Logger.Debug(nameof(ConnectAsync), 3);
                        await pipeClientStream.ConnectAsync(timeout / 3, CancellationTokenSource.Token).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation and disposal, which a concurrent Dispose causes, end the method
                // quietly with no exception for the caller.
                Logger.Debug(nameof(ConnectAsync), 4, "endOperationCanceled", true);
            }
            catch (ObjectDisposedException)
            {
                Logger.Debug(nameof(ConnectAsync), 4, "endDispose", true);
            }
            catch (Exception ex)
            {
                Logger.Exception(nameof(ConnectAsync), ex);
                throw new Exception("Error in async client pipe (name=" + PipeName + ").", ex);
            }
            finally
            {
                manualResetEvent.Set();
            }
        }

        #endregion
        #region Protected Methods

        protected override void Dispose(bool disposing)
        {
            Logger.StartMethod(nameof(Dispose));

            // Cancel first so a pending ConnectAsync ends and sets the event; waiting before
            // disposing means the stream is disposed only once no connect is using it.
            CancellationTokenSource.Cancel();

            manualResetEvent.WaitOne();

            pipeClientStream.Dispose();
            manualResetEvent.Dispose();

            base.Dispose(disposing);
        }

        #endregion
    }
}
