/*
 * Runs a single-instance named pipe server on a BackgroundWorker. The worker creates the pipe,
 * waits for one client and reads frames that each start with a two-byte marker and a four-byte
 * length. Each received payload is decrypted or Base64-decoded and passed from the worker to
 * MessageReceived through ReportProgress and the ProgressChanged handler. Write frames and
 * encrypts replies on the same stream. State and Status are shared by the worker, the caller's
 * thread and the connection timer, and Stop cancels the worker and disposes the pipe. When the
 * client leaves between messages, the worker marks NEED_RESTART and RunWorkerCompleted calls Start
 * again so the next client can connect.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Timers;
using System.Reflection;
using System.Text;
using TPipe.Communication.Protocol;
using TPipe.Utils;

namespace TPipe.Server
{
    /// <summary>
    /// Derives from ObservableObject and sends State and Status changes through its SetProperty.
    /// </summary>
    public class NamedPipeServer : ObservableObject
    {
        #region Enums
        public enum MessageTranslationError
        {
            NONE,
            MESSAGE_EMPTY,
            INVALID_MESSAGE_FORMAT,
            MESSAGE_COMMAND_NOT_RECOGNIZED
        }

        /// <summary>
        /// Zero means success and each failure has its own negative code, down to -100 for an
        /// unhandled exception.
        /// </summary>
        public enum ReturnCode
        {
            COMPLETED_SUCCESSFULLY = 0,
            COULD_NOT_LOAD_BRANDY = -1,
            COULD_NOT_GET_AUDALIB_INSTANCE = -2,
            ERROR_PARSING_ARGUMENTS = -3,
            ERROR_INITIALIZING_LOG = -4,
            COULD_NOT_FIND_PIPE_NAME = -5,
            ERROR_INITIALIZING_PIPE = -6,
            ERROR_INITIALIZING_FIELDS = -7,
            FILE_HASH_FAILED = -8,
            FILES_HAVE_BEEN_MODIFIED = -9,
            CONFIGURATION_FAILED = -10,
            UNHANDLED_EXCEPTION = -100
        }

        /// <summary>
        /// Tracks the worker's progress. In the read loop, CLIENT_CONNECTED and MESSAGE_READ both
        /// reset the per-message buffers and lead to WAITING_MESSAGE, and a header leads to
        /// READING_MESSAGE. Stop keeps NEED_RESTART so that RunWorkerCompleted starts a new worker.
        /// </summary>
        public enum PipeState
        {
            PIPE_SERVER_STARTING,
            PIPE_SERVER_STARTED,
            WAITING_MESSAGE,
            READING_MESSAGE,
            MESSAGE_READ,
            NEED_RESTART,
            CLIENT_CONNECTED,
            WAITING_CLIENT_CONNECTION,
            PIPE_SERVER_STOPPING,
            PIPE_SERVER_STOPPED
        }

        /// <summary>
        /// Zero means the request was handled and each failure has its own negative code, with -100
        /// as the catch-all.
        /// </summary>
        public enum ResponseState
        {
            REQUEST_OK = 0,
            NOT_RESPONDED = -1,
            INVALID_MESSAGE_DATA = -2,
            WRONG_PARSER = -3,
            AUDALIB_NULL = -4,
            SERIALIZATION_ERROR = -5,
            AMBIGUOUS_RANGE_IDS = -6,
            FAIL_FIELD_INITIALIZATION = -7,
            FILES_HASH_FAILED = -8,
            FILES_CHECK_FAILED = -9,
            COULD_NOT_GET_AUDALIB_INSTANCE = -10,
            SOMETHING_WRONG = -100
        }

        /// <summary>
        /// Coarse status taken from the worker's progress reports: Accepting once the pipe exists,
        /// Connected once a client is attached, Stopped when the worker exits.
        /// </summary>
        public enum PipeServerStatus
        {
            Accepting,
            Stopped,
            Connected
        }

        /// <summary>
        /// Direction argument for ShiftArray.
        /// </summary>
        public enum ShiftDirection
        {
            Left,
            Right
        }
        #endregion

        #region Delegates
        public delegate void MessageReceivedEventHandler(object sender, RemoteMessageReceivedEventArgs args);

        public delegate void MessageSentEventHandler(object sender, RemoteMessageSentEventArgs args);

        /// <summary>
        /// Receives false when all ten attempts to create the pipe failed, and true once the pipe
        /// exists.
        /// </summary>
        public delegate void PipeServerStartedEventHandler(bool isStarted);

        public delegate void PipeServerStoppedEventHandler();
        #endregion

        #region Private Static fields
        // Logger
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // Constants
        private const int _CLIENT_CONNECTION_WAIT_TIME_EXPIRED_ = 30000;
        /// <summary>
        /// A frame header is these two marker bytes plus the four length bytes, six in all. That is
        /// also the size of each read while the loop waits for a message.
        /// </summary>
        private const int _BYTE_COUNT_START_MSG_ = 2;
        private const int _BYTE_COUNT_MSG_LENGTH = 4;
        /// <summary>
        /// Any read whose first two bytes equal these two values is taken as the start of a new
        /// frame.
        /// </summary>
        private const int _FIRST_BYTE_START_MSG = 253;
        private const int _SECOND_BYTE_START_MSG = 252;
        /// <summary>
        /// Password passed to every encrypt and decrypt call of _sslCripter, in both Write and the
        /// worker.
        /// </summary>
        private const string _CRIPT_PASSWORD_ = "CHANGE_ME_PIPE_PASSWORD";
        #endregion

        #region Private Instance fields
        /// <summary>
        /// Starts as Stopped and is changed only by the progress and completion handlers.
        /// </summary>
        private PipeServerStatus mPipeServerStatus = PipeServerStatus.Stopped;

        /// <summary>
        /// Created by the worker on each run, so a restart replaces it, and released by Stop.
        /// </summary>
        private NamedPipeServerStream _server;
        /// <summary>
        /// Stays null until the first client connects, so Write before that logs and sends nothing.
        /// </summary>
        private BinaryWriter _swOut;
        /// <summary>
        /// Made on the worker right after the pipe exists, before the wait for a client.
        /// </summary>
        private BinaryReader _swIn;
        /// <summary>
        /// A new worker is made on every Start.
        /// </summary>
        private BackgroundWorker _bgWPipeServer;
        /// <summary>
        /// Created in the constructor with Encoding.Unicode, which is separate from the Encoding
        /// property.
        /// </summary>
        private OpensslCompatibleAES _sslCripter;
        /// <summary>
        /// Runs only while the worker waits for a client; the worker stops it when the wait ends.
        /// </summary>
        private Timer _timerWaitForConnectionTimeout;

        private PipeState mPipeServerState;
        #endregion

        #region Properties
        /// <summary>
        /// Size of the read buffer, and so the largest payload chunk taken per read; 32767 by
        /// default.
        /// </summary>
        public int BufferSize { get; private set; }
        public string PipeName { get; private set; }
        public int ServerInstances { get; private set; }
        public PipeDirection PipeDirection { get; private set; }
        public PipeTransmissionMode PipeTransmissionMode { get; private set; }
        public PipeOptions PipeOptions { get; private set; }
        /// <summary>
        /// ASCII by default. Turns Base64 text to and from bytes, and turns plain text to bytes
        /// when no cripter is present.
        /// </summary>
        public Encoding Encoding { get; set; }
        public PipeServerStatus Status
        {
            get { return mPipeServerStatus; }
            private set
            {
                // Goes through SetProperty only when the value actually changes.
                if (mPipeServerStatus != value)
                {
                    SetProperty(ref mPipeServerStatus, value, "Status");
                }
            }
        }
        public PipeState State
        {
            get { return mPipeServerState; }
            private set
            {
                if (mPipeServerState != value)
                {
                    SetProperty(ref mPipeServerState, value, "State");
                }
            }
        }
        /// <summary>
        /// Changes the wire format between Base64 text and raw bytes, so both ends must use the
        /// same setting.
        /// </summary>
        public bool UseBase64 { get; set; }
        #endregion

        #region Custom events
        public event MessageReceivedEventHandler MessageReceived;

        public event MessageSentEventHandler MessageSent;

        public event PipeServerStartedEventHandler PipeServerStarted;

        public event PipeServerStoppedEventHandler PipeServerStopped;
        #endregion

        #region Constructors
        /// <summary>
        /// Defaults: 0x7FFF (32767) byte buffer, two-way pipe, message mode, asynchronous options.
        /// </summary>
        public NamedPipeServer(string pipeName) :
            this(pipeName, 0x7FFF, PipeDirection.InOut, PipeTransmissionMode.Message, PipeOptions.Asynchronous) { }

        public NamedPipeServer(string pipeName, int bufferSize) :
            this(pipeName, bufferSize, PipeDirection.InOut, PipeTransmissionMode.Message, PipeOptions.Asynchronous) { }

        public NamedPipeServer(string pipeName, int bufferSize, PipeDirection pipeDirection) :
            this(pipeName, bufferSize, pipeDirection, PipeTransmissionMode.Message, PipeOptions.Asynchronous) { }

        public NamedPipeServer(string pipeName, int bufferSize, PipeDirection pipeDirection, PipeTransmissionMode transmissionMode) :
            this(pipeName, bufferSize, pipeDirection, transmissionMode, PipeOptions.Asynchronous) { }

        public NamedPipeServer(string pipeName, int bufferSize, PipeDirection pipeDirection, PipeTransmissionMode transmissionMode, PipeOptions options)
        {
            _ctorInitFields(pipeName, bufferSize, pipeDirection, transmissionMode, options);
        }
        #endregion

        #region Instance constructors
        /// <summary>
        /// Init all object fields
        /// </summary>
        /// <param name="pipeName">The name of the pipe to instantiate</param>
        /// <param name="bufferSize">The buffersize</param>
        /// <param name="pipeDirection">Direction of the pipe</param>
        /// <param name="transmissionMode">Transmission mode of the pipe</param>
        /// <param name="options">Options for the pipe</param>
        private void _ctorInitFields(string pipeName, int bufferSize, PipeDirection pipeDirection, PipeTransmissionMode transmissionMode, PipeOptions options)
        {
            mPipeServerStatus = PipeServerStatus.Stopped;
            PipeName = pipeName;
            Encoding = Encoding.ASCII;
            BufferSize = bufferSize;
            // With one instance allowed, a new pipe under this name can only be made once the
            // previous one is closed.
            ServerInstances = 1;
            PipeDirection = pipeDirection;
            PipeTransmissionMode = transmissionMode;
            PipeOptions = options;
            _sslCripter = new OpensslCompatibleAES(Encoding.Unicode);
            // The 30000 ms interval is the client wait limit; Elapsed calls
            // _connectionTimeoutExpired.
            _timerWaitForConnectionTimeout = new Timer(_CLIENT_CONNECTION_WAIT_TIME_EXPIRED_);
            _timerWaitForConnectionTimeout.Elapsed += _connectionTimeoutExpired;
            UseBase64 = false;
        }

        /// <summary>
        /// Start the pipe server
        /// </summary>
        public void Start()
        {
            log.Debug("Starting pipe server backgroundworker...");
            // Returns while a worker is still running, so a second Start cannot open a second
            // pipe.
            if (_bgWPipeServer != null && _bgWPipeServer.IsBusy)
                return;

            State = PipeState.PIPE_SERVER_STARTING;
            _bgWPipeServer = new BackgroundWorker();
            // Progress reports carry events off the worker, and cancellation support lets Stop
            // signal the worker.
            _bgWPipeServer.WorkerReportsProgress = _bgWPipeServer.WorkerSupportsCancellation = true;
            _bgWPipeServer.DoWork += _bgWPipeServer_DoWork;
            _bgWPipeServer.ProgressChanged += _bgWPipeServer_ProgressChanged;
            _bgWPipeServer.RunWorkerCompleted += _bgWPipeServer_RunWorkerCompleted;
            _bgWPipeServer.RunWorkerAsync();
        }

        /// <summary>
        /// Write message to the connected client over the resource _swOut
        /// </summary>
        /// <param name="message">The text to write on the output stream</param>
        public void Write(string message)
        {
            // Null until a client has connected.
            if (_swOut == null)
            {
                log.Fatal("Could not write on output stream. Resource is null.");
                return;
            }

            byte[] data = new byte[0];

            if (_sslCripter != null)
            {
                // With Base64 the encrypted text is sent as bytes of Encoding; otherwise the
                // cripter's raw encrypted bytes are sent.
                if (UseBase64)
                    data = Encoding.GetBytes(_sslCripter.CryptToBase64(_CRIPT_PASSWORD_, message));
                else
                    data = _sslCripter.CryptToByteArray(_CRIPT_PASSWORD_, message);
            }
            else if (UseBase64)
                data = Encoding.GetBytes(Convert.ToBase64String(Encoding.GetBytes(message)));
            else
                data = Encoding.GetBytes(message);

            // The two InsertRange calls at index 0 put the marker first, then the length, then the
            // payload. A 10-byte payload becomes a 16-byte frame.
            List<byte> temp = new List<byte>(data);
            byte[] startMarker = new byte[_BYTE_COUNT_START_MSG_] { _FIRST_BYTE_START_MSG, _SECOND_BYTE_START_MSG };
            // BitConverter uses the machine's byte order. The worker reads the length back with
            // BitConverter.ToInt32, so both ends must share that order.
            byte[] count = BitConverter.GetBytes(data.Length);
            temp.InsertRange(0, count);
            temp.InsertRange(0, startMarker);

            // The whole frame goes out in one write and is flushed straight away.
            _swOut.Write(temp.ToArray());
            _swOut.Flush();
            // Raised on the caller's thread with the plain message, not the encrypted bytes.
            if (MessageSent != null) MessageSent(this, new RemoteMessageSentEventArgs(PipeName, TBus.GetMessageType(message), message));
        }

        /// <summary>
        /// Stop pipe server
        /// </summary>
        public void Stop()
        {
            // A repeat call while stopping returns at once.
            if (State == PipeState.PIPE_SERVER_STOPPING) return;
            log.Info("Stop request arrived...");
            // NEED_RESTART is kept so that RunWorkerCompleted starts a new worker instead of
            // marking the server stopped.
            if (State != PipeState.NEED_RESTART)
                State = PipeState.PIPE_SERVER_STOPPING;

            // With no worker running there is nothing to cancel, and the pipe is left as it is.
            if (_bgWPipeServer == null || !_bgWPipeServer.IsBusy) return;

            try
            {
                // CancelAsync only sets CancellationPending. The worker checks it after making its
                // pipe and after each read that returns data.
                if (_bgWPipeServer.WorkerSupportsCancellation)
                    _bgWPipeServer.CancelAsync();

                if (_server.IsConnected)
                {
                    _server.Flush();
                    _server.Disconnect();
                }
            }
            catch
            {

            }

            // Runs even when the cancel or disconnect above threw, since that exception is
            // swallowed. Before the worker has made its pipe, _server is null (or the last,
            // closed pipe); the worker then sees the cancel once it has made its pipe.
            _server?.Dispose();
            _server?.Close();
        }
        #endregion

        #region Events
        /// <summary>
        /// Creates the pipe, waits for a client and reads the incoming messages,
        /// reporting each decrypted message through the progress event
        /// </summary>
        private void _bgWPipeServer_DoWork(object sender, DoWorkEventArgs e)
        {
            // One params object is reused for every report. Flags are set before a ReportProgress
            // call and cleared after it.
            ProgressChangedParams progressParams = new ProgressChangedParams();

            if (_bgWPipeServer.WorkerReportsProgress)
                _bgWPipeServer.ReportProgress(0, progressParams);

            int tryCount = 0;
            log.Debug("Starting pipe server...");
            // Up to 10 creation attempts, 400 ms apart. After a success tryCount is at most 10.
            // It only reaches 11 when all 10 attempts failed, which is what the check below tests.
            while (tryCount++ < 10)
            {
                try
                {
                    _server = new NamedPipeServerStream(PipeName, PipeDirection, ServerInstances, PipeTransmissionMode, PipeOptions);
                }
                catch (Exception exc)
                {
                    log.Error("Could not create pipe server!");
                    log.Error("Details:", exc);
                    System.Threading.Thread.Sleep(400);
                    continue;
                }
                break;
            }

            // The failure report sets CanReportServerUp with ServerUp false, so
            // PipeServerStarted(false) fires. The worker then returns and RunWorkerCompleted marks
            // the server stopped.
            if (tryCount > 10)
            {
                log.Fatal("Fatal error while trying to start the pipe server. Max try count archieved!");
                progressParams.CanReportServerUp = true;
                progressParams.ServerUp = false;
                if (_bgWPipeServer.WorkerReportsProgress)
                    _bgWPipeServer.ReportProgress(0, progressParams);
                return;
            }

            // A Stop that came before the pipe was made could not dispose it.
            if (_bgWPipeServer.CancellationPending)
            {
                _server.Dispose();
                return;
            }

            log.Debug("Pipe server started...");
            State = PipeState.PIPE_SERVER_STARTED;
            // This report sets Status to Accepting and raises PipeServerStarted(true).
            progressParams.CanReportServerUp = progressParams.ServerUp = true;
            if (_bgWPipeServer.WorkerReportsProgress)
                _bgWPipeServer.ReportProgress(0, progressParams);

            // Cleared so that later message reports do not raise PipeServerStarted again.
            progressParams.CanReportServerUp = false;

            _swIn = new BinaryReader(_server);
            log.Debug("Waiting for client connection...");
            State = PipeState.WAITING_CLIENT_CONNECTION;
            // If no client arrives within 30 s, the timer's handler calls Stop; if the wait then
            // fails, the catch below ends the worker.
            _timerWaitForConnectionTimeout.Start();
            try
            {
                _server.WaitForConnection();
            }
            catch (Exception ex)
            {
                log.Error("Could not wait for connections.", ex);
                return;
            }
            finally
            {
                // Stopped on both success and failure, so the timer cannot stop a session that has
                // connected.
                _timerWaitForConnectionTimeout.Stop();
            }

            // Per-message accumulators: m collects Base64 text, all collects raw bytes, and
            // CurrentByteToRead counts payload bytes still due.
            string m = "";
            byte[] all = new byte[0];
            int CurrentByteToRead = 0;
            byte[] buffer = new byte[BufferSize];
            _swOut = new BinaryWriter(_server);

            log.Debug("Client connected...");
            State = PipeState.CLIENT_CONNECTED;

            // Connected stays true in every later report, so Status stays Connected for the rest
            // of the session.
            progressParams.Connected = true;
            if (_bgWPipeServer.WorkerReportsProgress)
                _bgWPipeServer.ReportProgress(0, progressParams);

            log.Debug("Start waiting for messages...");
            int bytesRead;
            byte[] buffTemp;
            try
            {
                while (true)
                {
                    // Runs after the connection and after each complete message or failed decrypt,
                    // clearing the accumulators before the next header.
                    if (State == PipeState.MESSAGE_READ || State == PipeState.CLIENT_CONNECTED)
                    {
                        State = PipeState.WAITING_MESSAGE;

                        m = "";
                        all = new byte[0];
                        CurrentByteToRead = 0;
                    }

                    bytesRead = 0;

                    try
                    {
                        // Returns 0 when the client has gone. That is the signal to stop or
                        // restart below. A frame's header is read on its own and its payload no
                        // further than its end, so no read runs into the next frame.
                        bytesRead = _swIn.Read(buffer, 0, State == PipeState.READING_MESSAGE ? Math.Min(buffer.Length, CurrentByteToRead) : _BYTE_COUNT_START_MSG_ + _BYTE_COUNT_MSG_LENGTH);
                    }
                    catch (Exception ex)
                    {
                        // A client that left with a reply unread makes the read throw (connection
                        // reset). bytesRead stays 0, so this is handled like the 0-byte read.
                        log.Error("Read failed... Closing pipe input stream.", ex);
                    }

                    // In both cases below the worker calls Stop itself and returns, which ends
                    // this pipe.
                    if (bytesRead == 0)
                    {

                        // Only a client leaving while the loop is idle causes a restart. A client
                        // leaving mid-frame leaves READING_MESSAGE in place, so Stop marks the
                        // server stopping and nothing restarts.
                        if (State == PipeState.WAITING_MESSAGE || State == PipeState.WAITING_CLIENT_CONNECTION)
                        {
                            log.Debug("Pipe server need restart...");
                            State = PipeState.NEED_RESTART;
                        }
                        Stop();
                        return;
                    }

                    // A Stop made during a blocked read is seen here only after that read returns
                    // data.
                    if (_bgWPipeServer.WorkerSupportsCancellation && _bgWPipeServer.CancellationPending)
                    {
                        log.Debug("Stop request catched inside backgroundworker...");
                        return;
                    }

                    // A header resets CurrentByteToRead to the declared payload length.
                    if (buffer[0] == _FIRST_BYTE_START_MSG && buffer[1] == _SECOND_BYTE_START_MSG)
                    {
                        State = PipeState.READING_MESSAGE;
                        try
                        {
                            CurrentByteToRead = BitConverter.ToInt32(buffer.Skip(_BYTE_COUNT_START_MSG_).Take(_BYTE_COUNT_MSG_LENGTH).ToArray(), 0);
                            // For example, the 6-byte read of a header declaring 100 leaves
                            // bytesRead at 0, and 100 payload bytes remain to be counted.
                            bytesRead -= _BYTE_COUNT_START_MSG_ + _BYTE_COUNT_MSG_LENGTH;
                            // The header was read alone, so bytesRead is 0 after the subtraction
                            // and no payload sits in the buffer yet. The shift just moves the rest
                            // of the buffer down by six.
                            ShiftArray(buffer, ShiftDirection.Left, 0, _BYTE_COUNT_START_MSG_ + _BYTE_COUNT_MSG_LENGTH);
                        }
                        catch
                        {
                            State = PipeState.MESSAGE_READ;
                        }
                    }

                    // Chunks without a marker are treated as continuations of the current frame.
                    // With a 32767-byte buffer and a 40000-byte payload, the first payload read
                    // leaves 40000 - 32767 = 7233 bytes still to read, and the next read, of 7233
                    // bytes, brings that to 0.
                    if (State == PipeState.READING_MESSAGE)
                    {
                        if (UseBase64)
                        {
                            // Each chunk is turned into text with Encoding and appended; the whole
                            // text is decoded once the count reaches 0.
                            m += Encoding.GetString(buffer, 0, bytesRead);
                        }
                        else
                        {
                            buffTemp = new byte[bytesRead];
                            Array.Copy(buffer, 0, buffTemp, 0, bytesRead);
                            // The chunk is passed with the bytes gathered so far to SumArray, and
                            // the result becomes the new total.
                            if (_sslCripter != null)
                                all = _sslCripter.SumArray(all, buffTemp);
                            else
                                all = buffTemp;
                        }

                        // After a header read bytesRead is 0, so the count stays at the declared
                        // length until payload chunks arrive.
                        CurrentByteToRead -= bytesRead;
                    }

                    // Also true straight after the header of a zero-length frame, so an empty
                    // payload is decoded at once.
                    if (CurrentByteToRead == 0)
                    {
                        try
                        {
                            log.Debug("Decrypting message received..");
                            if (_sslCripter != null)
                            {
                                if (UseBase64)
                                    m = _sslCripter.DecryptFromBase64(_CRIPT_PASSWORD_, m);
                                else
                                    m = _sslCripter.DecryptFromByteArray(_CRIPT_PASSWORD_, all);
                            }
                            else if (UseBase64)
                                m = Encoding.GetString(Convert.FromBase64String(m));
                            else
                                m = Encoding.GetString(all);
                        }
                        catch (Exception exc)
                        {
                            // The message is dropped but the connection stays open: MESSAGE_READ
                            // makes the loop reset and wait for the next header.
                            log.Error("Could not decrypt message", exc);
                            State = PipeState.MESSAGE_READ;
                            continue;
                        }

                        // ReportProgress passes the message to the thread that started the worker,
                        // where ProgressChanged raises MessageReceived.
                        progressParams.CanReportMessage = true;
                        progressParams.Message = m;

                        log.DebugFormat("Received message: {0}", m);

                        if (_bgWPipeServer.WorkerReportsProgress)
                            _bgWPipeServer.ReportProgress(0, progressParams);

                        progressParams.CanReportMessage = false;
                        State = PipeState.MESSAGE_READ;
                    }
                }
            }
            catch (Exception exc) { log.Error("Pipe server thread crashed!!!", exc); }
        }

        private void _bgWPipeServer_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Connected takes priority over ServerUp, so once a client is attached a later report
            // cannot set Accepting.
            if (e.UserState == null) return;
            ProgressChangedParams args = (ProgressChangedParams)e.UserState;
            if (args.Connected)
                Status = PipeServerStatus.Connected;
            else if (args.ServerUp)
                Status = PipeServerStatus.Accepting;

            if (args.CanReportMessage && MessageReceived != null)
                MessageReceived(this, new RemoteMessageReceivedEventArgs(PipeName, TBus.GetMessageType(args.Message), args.Message));

            // Raised only for the report made after pipe creation succeeds or fails for good.
            if (args.CanReportServerUp && PipeServerStarted != null)
                PipeServerStarted(args.ServerUp);
        }

        /// <summary>
        /// Runs after DoWork returns by any path. PipeServerStopped fires even when a restart
        /// follows, and NEED_RESTART leads straight to Start, which makes a new worker and a new
        /// pipe.
        /// </summary>
        private void _bgWPipeServer_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            log.Debug("Pipe server backgroundworker exited...");
            Status = PipeServerStatus.Stopped;
            if (PipeServerStopped != null)
                PipeServerStopped();
            if (State != PipeState.NEED_RESTART)
                State = PipeState.PIPE_SERVER_STOPPED;
            if (State == PipeState.NEED_RESTART)
                Start();
        }

        /// <summary>
        /// Runs on a System.Timers.Timer thread. Stopping the timer first makes it fire once per
        /// wait. The server is stopped only if no client has connected yet.
        /// </summary>
        private void _connectionTimeoutExpired(object sender, ElapsedEventArgs e)
        {
            _timerWaitForConnectionTimeout.Stop();
            log.Fatal("Connection timeout expired. Closing application...");
            if (_server != null && !_server.IsConnected)
                Stop();
        }
        #endregion

        #region Utilities functions
        /// <summary>
        /// Shift the byte array of shiftCount places inside range [startShiftIndex; buffer.Length]
        /// </summary>
        /// <param name="buffer">The byte array where shift must be done</param>
        /// <param name="shift">The shift direction - Left or Right</param>
        /// <param name="startShiftIndex">The start index where the shift must be done</param>
        /// <param name="shiftCount">The steps of the shift</param>
        private void ShiftArray(byte[] buffer, ShiftDirection shift, int startShiftIndex, int shiftCount)
        {
            // A shift count as large as the buffer leaves it unchanged.
            if (shiftCount >= buffer.Length) return;
            switch (shift)
            {
                // Example: [1,2,3,4,5] shifted left by 2 from 0 becomes [3,4,5,0,0]. Elements from
                // startShiftIndex+shiftCount move down, and the last shiftCount slots are zeroed.
                case ShiftDirection.Left:
                    for (int i = startShiftIndex + shiftCount; i < buffer.Length; i++)
                        buffer[i - shiftCount] = buffer[i];
                    for (int i = buffer.Length - shiftCount; i < buffer.Length; i++)
                        buffer[i] = 0;
                    break;

                // Example: [1,2,3,4] shifted right by 1 from 1 becomes [1,0,2,3]. The range from
                // startShiftIndex is copied aside and zeroed, then written back shiftCount places
                // later, dropping its last shiftCount bytes.
                case ShiftDirection.Right:
                    byte[] temp = new byte[buffer.Length - startShiftIndex];
                    for (int i = startShiftIndex; i < buffer.Length; i++)
                    {
                        temp[i - startShiftIndex] = buffer[i];
                        buffer[i] = 0;
                    }
                    for (int i = startShiftIndex + shiftCount; i < buffer.Length; i++)
                        buffer[i] = temp[i - (startShiftIndex + shiftCount)];
                    break;
            }
        }
        #endregion
    }
}
