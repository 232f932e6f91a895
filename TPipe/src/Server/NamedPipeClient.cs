/*
 * Connects to a local named pipe as a client and exchanges framed, encrypted text messages with
 * the server on the other end. Start opens the stream and runs a BackgroundWorker whose DoWork
 * first retries Connect once a second and then loops reading frames. Each frame is a two-byte
 * marker, a four-byte length and then the payload. Progress reports carry connection changes and
 * decoded messages back to the worker's owning context, where they update Status and raise
 * MessageReceived and PipeServerStarted. Write builds the same kind of frame from a string and
 * sends it on the stream that DoWork wrapped, so it can send only once connected. Stop cancels the
 * worker and disposes the stream, and the worker's completion sets Status back to NotConnected.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;
using TPipe.Communication.Protocol;
using TPipe.Utils;

namespace TPipe.Server
{
    /// <summary>
    /// Status changes go through ObservableObject.SetProperty, so listeners get PropertyChanged
    /// named "Status". State changes raise no such event.
    /// </summary>
    public class NamedPipeClient : ObservableObject
    {
        private const int _CLIENT_CONNECTION_WAIT_TIME_EXPIRED_ = 30000;

        #region Ctor

        public delegate void MessageSentEventHandler(object sender, RemoteMessageSentEventArgs args);
        public delegate void MessageReceivedEventHandler(object sender, RemoteMessageReceivedEventArgs args);

        public delegate void PipeServerStartedEventHandler(bool isStarted);
        public delegate void PipeServerStoppedEventHandler();
        public delegate void PipeServerErrorDetailsHandler(string details);

        /// <summary>
        /// Uses a 32767-byte read buffer, duplex direction and asynchronous options unless a longer
        /// overload is called.
        /// </summary>
        public NamedPipeClient(string pipeName)
        {
            _ctorInitFields(pipeName, 32767, PipeDirection.InOut,
                PipeTransmissionMode.Message, PipeOptions.Asynchronous);
        }

        public NamedPipeClient(string pipeName, int bufferSize)
        {
            _ctorInitFields(pipeName, bufferSize, PipeDirection.InOut,
                PipeTransmissionMode.Message, PipeOptions.Asynchronous);
        }

        public NamedPipeClient(string pipeName, int bufferSize, PipeDirection pipeDirection)
        {
            _ctorInitFields(pipeName, bufferSize, pipeDirection,
                PipeTransmissionMode.Message, PipeOptions.Asynchronous);
        }

        public NamedPipeClient(string pipeName, int bufferSize, PipeDirection pipeDirection,
            PipeTransmissionMode transmissionMode)
        {
            _ctorInitFields(pipeName, bufferSize, pipeDirection, transmissionMode,
                PipeOptions.Asynchronous);
        }

        public NamedPipeClient(string pipeName, int bufferSize, PipeDirection pipeDirection,
            PipeTransmissionMode transmissionMode, PipeOptions options)
        {
            _ctorInitFields(pipeName, bufferSize, pipeDirection, transmissionMode, options);
        }

        /// <summary>
        /// Shared by all constructors. The client starts as NotConnected with Base64 off, and it
        /// converts message text with ASCII until Encoding is changed.
        /// </summary>
        private void _ctorInitFields(string pipeName,
            int bufferSize, PipeDirection pipeDirection,
            PipeTransmissionMode transmissionMode,
            PipeOptions options)
        {
            PipeName = pipeName;
            mCommunicationState = CommunicationState.NotConnected;
            BufferSize = bufferSize;
            _pipeDirection = pipeDirection;
            _pipeOptions = options;
            UseBase64 = false;
            // The cipher is built with its own Unicode encoding, independent of the Encoding
            // property set below.
            _sslCripter = new OpensslCompatibleAES(System.Text.Encoding.Unicode);
            Encoding = System.Text.Encoding.ASCII;
        }

        #endregion

        #region Private attributes

        /// <summary>
        /// A frame header is these two marker bytes followed by a four-byte payload length, six
        /// bytes in all.
        /// </summary>
        private const int _BYTE_COUNT_START_MSG_ = 2;
        private const int _BYTE_COUNT_MSG_LENGTH = 4;
        private const int _FIRST_BYTE_START_MSG = 0xFD;
        private const int _SECOND_BYTE_START_MSG = 0xFC;

        private const string _CRIPT_PASSWORD_ = "CHANGE_ME_PIPE_PASSWORD";

        /// <summary>
        /// Passed to Connect as its timeout, so each attempt gives up at once when no server is
        /// waiting, and the connect loop sleeps between tries.
        /// </summary>
        private const int CLIENT_CONNECT_MSEC_WAIT = 0;
        private const int CLIENT_CONNECT_MSEC_WAIT_TIMEOUT = 1000; //try to connect to the named pipe every 1000 msec

        /// <summary>
        /// Backing field of Status. The constructor writes it directly, so no change event fires
        /// during construction.
        /// </summary>
        private CommunicationState mCommunicationState;
        private PipeDirection _pipeDirection;
        private PipeOptions _pipeOptions;

        private System.ComponentModel.BackgroundWorker _bgWPipeClient;
        private NamedPipeClientStream _pipeClient;
        private OpensslCompatibleAES _sslCripter;
        /// <summary>
        /// _swOut and _swIn stay null until DoWork has connected. Write checks _swOut for null so
        /// that it does not send before then.
        /// </summary>
        private BinaryWriter _swOut;
        private BinaryReader _swIn;

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        #region Enumerators

        public enum CommunicationState
        {
            NotConnected,
            Connecting,
            Disconnecting,
            Connected
        }

        /// <summary>
        /// Drives the read loop. WAITING_MESSAGE expects a header, and READING_MESSAGE collects
        /// payload until remLen reaches zero. MESSAGE_READ marks a finished frame, so the next pass
        /// clears the buffers.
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

        public enum ShiftDirection
        {
            Left,
            Right
        }

        #endregion

        #region Properties

        public string PipeName { get; private set; }
        public int BufferSize { get; private set; }
        public PipeState State { get; private set; }
        /// <summary>
        /// Both ends must agree on this setting. When true, the payload travels as Base64 text
        /// converted with Encoding; otherwise it travels as raw bytes.
        /// </summary>
        public bool UseBase64 { get;  set; }
        public CommunicationState Status
        {
            get
            {
                return mCommunicationState;
            }

            private set
            {
                if (mCommunicationState != value)
                    SetProperty(ref mCommunicationState, value, "Status");
            }
        }
        /// <summary>
        /// Converts message text and Base64 strings to and from bytes in both Write and DoWork, so
        /// the peer must use the same encoding.
        /// </summary>
        public Encoding Encoding { get; set; }

        #endregion

        #region Events

        public event MessageReceivedEventHandler MessageReceived;
        public event MessageSentEventHandler MessageSent;

        public event PipeServerStartedEventHandler PipeServerStarted;
        public event PipeServerStoppedEventHandler PipeServerStopped;
        public event PipeServerErrorDetailsHandler PipeServerErrorDetails;

        #endregion

        #region Methods

        /// <summary>
        /// Can be called again after a stop. Any leftover stream is closed and disposed, and a
        /// fresh stream and worker are created each time. It throws only while the previous worker
        /// is still busy. The actual connection happens on the worker, so Start returns before the
        /// pipe is connected.
        /// </summary>
        public void Start()
        {
            log.Debug("Starting pipe server backgroundworker...");

            if (_bgWPipeClient != null && _bgWPipeClient.IsBusy)
                throw new InvalidOperationException("Pipe is already connected!");

            //Cleanup pending pipe client first
            if (_pipeClient != null)
            {
                if (_pipeClient.IsConnected)
                    _pipeClient.Close();
                _pipeClient.Dispose();
                _pipeClient = null;
            }

            State = PipeState.PIPE_SERVER_STARTING;
            // "." names the local machine, so only a server on this computer can be reached.
            _pipeClient = new NamedPipeClientStream(".",
                PipeName, _pipeDirection,
                _pipeOptions);

            _bgWPipeClient = new System.ComponentModel.BackgroundWorker();

            // Progress reporting carries connection changes and messages back to the owner, and
            // cancellation lets Stop end both the connect loop and the read loop.
            _bgWPipeClient.WorkerReportsProgress = _bgWPipeClient.WorkerSupportsCancellation = true;
            _bgWPipeClient.DoWork += new System.ComponentModel.DoWorkEventHandler(_bgWPipeClient_DoWork);
            _bgWPipeClient.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(_bgWPipeClient_ProgressChanged);
            _bgWPipeClient.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(_bgWPipeClient_RunWorkerCompleted);
            _bgWPipeClient.RunWorkerAsync();
        }

        /// <summary>
        /// Returns at once if a stop is already under way. A NEED_RESTART state set by the read
        /// loop is kept rather than replaced by PIPE_SERVER_STOPPING. While the worker runs, errors
        /// from cancelling or flushing are swallowed so that disposal still follows.
        /// </summary>
        public void Stop()
        {
            if (State == PipeState.PIPE_SERVER_STOPPING)
                return;

            log.Info("Stop request arrived...");

            if (State != PipeState.NEED_RESTART)
                State = PipeState.PIPE_SERVER_STOPPING;

            if (_bgWPipeClient != null && _bgWPipeClient.IsBusy)
            {
                try
                {
                    //Stop thread
                    if (_bgWPipeClient.WorkerSupportsCancellation)
                        _bgWPipeClient.CancelAsync();

                    //Try close the pipe stream
                    if (_pipeClient.IsConnected)
                        _pipeClient.Flush();
                }
                catch { }

                _pipeClient.Dispose();
                _pipeClient.Close();
            }
        }

        /// <summary>
        /// Runs after DoWork returns for any reason: cancellation, end of stream, a read error or a
        /// crash. It is the only shown place where Status returns to NotConnected.
        /// </summary>
        private void _bgWPipeClient_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            log.Debug("Pipe server backgroundworker exited...");
            Status = CommunicationState.NotConnected;

            if (PipeServerStopped != null)
                PipeServerStopped();

            State = PipeState.PIPE_SERVER_STOPPED;
        }

        /// <summary>
        /// BackgroundWorker delivers this on the context that started the worker, so Status changes
        /// and events are raised there rather than on the worker thread. Connected takes precedence
        /// over ServerUp: a report with both set yields Connected, and one with only ServerUp
        /// yields Connecting.
        /// </summary>
        private void _bgWPipeClient_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            if (e.UserState == null)
                return;

            ProgressChangedParams par = (ProgressChangedParams)e.UserState;

            if (par.Connected)
            {
                Status = CommunicationState.Connected;
            }
            else if (par.ServerUp)
            {
                Status = CommunicationState.Connecting;
            }

            // The type is derived from the text by TBus.GetMessageType, the same call Write uses
            // for MessageSent.
            if (par.CanReportMessage && MessageReceived != null)
                MessageReceived(this,
                    new RemoteMessageReceivedEventArgs(PipeName, TBus.GetMessageType(par.Message), par.Message));

            if (par.CanReportServerUp && PipeServerStarted != null)
                PipeServerStarted(par.ServerUp);
        }

        /// <summary>
        /// Runs on the worker thread in two phases. It retries Connect until the pipe is connected
        /// or cancellation is requested, then reads frames until end of stream, a read error,
        /// cancellation or an exception. The same params object is reported every time, with its
        /// flags changed in between.
        /// </summary>
        private void _bgWPipeClient_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            ProgressChangedParams par = new ProgressChangedParams();
            if(_bgWPipeClient.WorkerReportsProgress)
                _bgWPipeClient.ReportProgress(0, par);

            log.Debug("Starting pipe Client...");

            //Report server start
            par.ServerUp = true;
            // With ServerUp true and CanReportServerUp false, Status moves to Connecting but
            // PipeServerStarted is not raised.
            par.CanReportServerUp = false;
            _bgWPipeClient.ReportProgress(0, par);

            // Each failed attempt raises PipeServerErrorDetails directly on the worker thread and
            // then waits CLIENT_CONNECT_MSEC_WAIT_TIMEOUT milliseconds. With no server present
            // this repeats until Stop cancels the worker.
            while (!_pipeClient.IsConnected)
            {
                try
                {
                    _pipeClient.Connect(CLIENT_CONNECT_MSEC_WAIT);
                }
                catch (TimeoutException timeoutEx)
                {
                    if (PipeServerErrorDetails != null)
                        PipeServerErrorDetails(timeoutEx.Message);
                }
                catch (ObjectDisposedException disposedEx)
                {
                    if (PipeServerErrorDetails != null)
                        PipeServerErrorDetails(disposedEx.Message);

                    //The pipe should be disposed
                }
                catch (Exception connectEx)
                {
                    if (PipeServerErrorDetails != null)
                        PipeServerErrorDetails(connectEx.Message);
                }

                //Check for worker cancel (stop pipe server!)
                if (_bgWPipeClient.CancellationPending)
                    return;

                System.Threading.Thread.Sleep(CLIENT_CONNECT_MSEC_WAIT_TIMEOUT);
            }

            /////CLIENT CONNECTED
            string message = "";
            // Per-frame accumulators: message collects Base64 text, messageBuf collects raw
            // payload bytes, and remLen counts the payload bytes still expected.
            byte[] messageBuf = new byte[0];
            int remLen = 0;
            // No read exceeds BufferSize, so a payload larger than the buffer arrives over several
            // passes.
            byte[] btBuf = new byte[BufferSize];

            // Write uses _swOut from the caller's thread while this loop reads through _swIn.
            _swIn = new BinaryReader(_pipeClient);
            _swOut = new BinaryWriter(_pipeClient);

            log.Debug("Client connected...");

            // Connected now wins in the progress handler, so Status becomes Connected.
            par.Connected = true;
            _bgWPipeClient.ReportProgress(0, par);
                
            log.Debug("Start waiting for messages...");

            try
            {
                while (true)
                {
                    //Wait for a message start further message processing
                    if (
                           State == PipeState.MESSAGE_READ
                        || State == PipeState.CLIENT_CONNECTED)
                    {
                        // After a finished frame the accumulators are cleared before the next
                        // header is awaited.
                        State = PipeState.WAITING_MESSAGE;

                        message = "";
                        messageBuf = new byte[0];
                        remLen = 0;
                    }

                    //Read server input stream
                    int n = 0;
                    // For example, with a 32767-byte buffer and remLen 10 the read asks for 10
                    // bytes. Outside a payload it asks for exactly 6.
                    try
                    {
                        //A frame's header is read alone and its payload no further than its end, so no read runs into the next frame
                        n = _swIn.Read(btBuf, 0, State == PipeState.READING_MESSAGE ? Math.Min(btBuf.Length, remLen) : _BYTE_COUNT_START_MSG_ + _BYTE_COUNT_MSG_LENGTH);
                    }
                    catch (Exception readEx)
                    {
                        log.Error("Read failed... Closing pipe input stream.", readEx);
                        return;
                    }

                    // Zero bytes means the server closed its end. A close between frames marks
                    // NEED_RESTART, and in either case Stop disposes the stream and the worker
                    // ends.
                    if (n == 0)
                    {
                        if (State == PipeState.WAITING_MESSAGE
                            || State == PipeState.WAITING_CLIENT_CONNECTION)
                        {
                            log.Debug("Pipe server need restart...");
                            State = PipeState.NEED_RESTART;
                        }

                        Stop();
                        return;
                    }
                    else
                    {
                        //Check for worker cancel
                        if (_bgWPipeClient.WorkerSupportsCancellation && _bgWPipeClient.CancellationPending)
                        {
                            log.Debug("Stop request catched inside backgroundworker...");
                            return;
                        }
                    }

                    //Leggo il primo byte e confronto con comando di querystring che comincia un messaggio
                    //Se è così vuol dire che lo start del messaggio è iniziato
                    //La seconda parte del durante il comando di querystring è la lunghezza del messaggio che il server ricevente legge in modo da sapere quanto è grosso il messaggio prima di riceverlo
                    if (n >= _BYTE_COUNT_START_MSG_ + _BYTE_COUNT_MSG_LENGTH
                        && btBuf[0] == _FIRST_BYTE_START_MSG
                        && btBuf[1] == _SECOND_BYTE_START_MSG)
                    {
                        // Example: the marker bytes followed by 0A 00 00 00 give remLen 10 on a
                        // little-endian machine. n then drops from 6 to 0 and the header is
                        // shifted out of btBuf, so this pass holds no payload yet.
                        State = PipeState.READING_MESSAGE;

                        try
                        {
                            // BitConverter uses the machine's byte order, the same order Write
                            // uses to encode the length.
                            remLen = BitConverter.ToInt32(btBuf.Skip(_BYTE_COUNT_START_MSG_).Take(_BYTE_COUNT_MSG_LENGTH).ToArray(), 0);
                            n -= _BYTE_COUNT_START_MSG_ + _BYTE_COUNT_MSG_LENGTH; //Strip down first bytes counter
                            ShiftArray(btBuf, ShiftDirection.Left, 0, _BYTE_COUNT_START_MSG_ + _BYTE_COUNT_MSG_LENGTH);

                            // A negative length is clamped to zero, so the remLen == 0 step below
                            // ends the frame in this same pass.
                            if (remLen < 0)
                            {
                                remLen = 0;
                                State = PipeState.MESSAGE_READ;
                            }
                        }
                        catch
                        {
                            // A length that cannot be read is treated as a finished frame.
                            State = PipeState.MESSAGE_READ;
                        }
                    }

                    if (State == PipeState.READING_MESSAGE)
                    {
                        // Only the part of this read that belongs to the payload is kept. For
                        // example, remLen 10 and n 10 give count 10, and remLen then reaches 0.
                        int count = Math.Min(n, remLen);
                        if (UseBase64)
                        {
                            // Base64 payloads are gathered as text and decoded only after the
                            // whole frame has arrived.
                            message += Encoding.GetString(btBuf, 0, count);
                        }
                        else
                        {
                            // The chunk is copied out of btBuf because the next read overwrites
                            // it, and the copy is then passed to SumArray together with the bytes
                            // gathered so far.
                            byte[] ba = new byte[count];
                            Array.Copy(btBuf, ba, count);
                            if (_sslCripter != null)
                                messageBuf = _sslCripter.SumArray(messageBuf, ba);
                            else
                                messageBuf = ba;
                        }

                        remLen -= count;
                    }

                    // Reached once the whole payload is in. The message is decoded using the same
                    // cipher, password constant and UseBase64 choice that Write uses to encode.
                    if (remLen == 0)
                    {
                        try
                        {
                            log.Debug("Decrypting message received..");
                            if (_sslCripter != null)
                            {
                                if (UseBase64)
                                    message = _sslCripter.DecryptFromBase64(_CRIPT_PASSWORD_, message);
                                else
                                    message = _sslCripter.DecryptFromByteArray(_CRIPT_PASSWORD_, messageBuf);
                            }
                            else
                            {
                                if (UseBase64)
                                    message = Encoding.GetString(System.Convert.FromBase64String(message));
                                else
                                    message = Encoding.GetString(messageBuf);
                            }
                        }
                        catch (System.Exception decryptEx)
                        {
                            log.Error("Could not decrypt message", decryptEx);
                            //Drop the message, as the server does
                            State = PipeState.MESSAGE_READ;
                            continue;
                        }

                        // CanReportMessage is set only for this report and cleared straight after
                        // it.
                        par.CanReportMessage = true;
                        par.Message = message;

                        log.DebugFormat("Received message: {0}", message);
                        if (_bgWPipeClient.WorkerReportsProgress)
                            _bgWPipeClient.ReportProgress(0, par);

                        par.CanReportMessage = false;

                        // MESSAGE_READ makes the top of the loop clear the accumulators before the
                        // next header.
                        State = PipeState.MESSAGE_READ;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any unexpected failure ends the worker, and RunWorkerCompleted then reports the
                // stop.
                log.Error("Pipe server thread crashed!!!", ex);
            }
        }

        /// <summary>
        /// Shifts bytes in place and fills the vacated cells with zero. A shift count equal to or
        /// larger than the buffer length leaves the buffer unchanged. Left example: length 8, start
        /// 0 and count 6 move bytes 6 and 7 to positions 0 and 1 and zero positions 2 to 7.
        /// </summary>
        private void ShiftArray(byte[] buffer, ShiftDirection shift, int startShiftIndex, int shiftCount)
        {
            if (shiftCount >= buffer.Length)
                return;

            switch (shift)
            {
                case ShiftDirection.Left:
                    for (int i = startShiftIndex + shiftCount; i < buffer.Length; i++)
                    {
                        buffer[i - shiftCount] = buffer[i];
                    }

                    for (int i = buffer.Length - shiftCount; i < buffer.Length; i++)
                        buffer[i] = 0;
                    break;

                case ShiftDirection.Right:
                    // Copies everything from startShiftIndex on, zeroes that range, then writes
                    // the copy back shiftCount cells later; bytes pushed past the end are dropped.
                    // Example: length 5, start 1 and count 2 turn a b c d e into a 0 0 b c.
                    byte[] buffTar = new byte[buffer.Length - startShiftIndex];
                    for (int i = startShiftIndex; i < buffer.Length; i++)
                    {
                        buffTar[i-startShiftIndex] = buffer[i];
                        buffer[i] = 0;
                    }

                    for (int i = startShiftIndex + shiftCount ; i < buffer.Length; i++)
                        buffer[i] = buffTar[i-(startShiftIndex+shiftCount)];
                    break;
            }
        }

        /// <summary>
        /// Encodes and frames one message and writes it synchronously on the caller's thread.
        /// Before DoWork has connected, it only logs and returns. A 10-byte payload goes out as 16
        /// bytes: the marker, the four-byte length, then the payload.
        /// </summary>
        public void Write(string message)
        {
            if (_swOut == null)
            {
                log.Fatal("Could not write on output stream. Resource is null.");
                return;
            }

            byte[] outBuffer = new byte[0];

            if (_sslCripter != null)
            {
                if (UseBase64)
                    outBuffer = Encoding.GetBytes(_sslCripter.CryptToBase64(_CRIPT_PASSWORD_, message));
                else
                    outBuffer = _sslCripter.CryptToByteArray(_CRIPT_PASSWORD_, message);
            }
            else
            {
                if (UseBase64)
                    outBuffer = Encoding.GetBytes(System.Convert.ToBase64String(Encoding.GetBytes(message)));
                else
                    outBuffer = Encoding.GetBytes(message);
            }

            // The header is inserted at the front in reverse order: the length first, then the
            // marker ahead of it.
            List<byte> msgBuffer = new List<byte>(outBuffer);

            //Put the command start sequence into buffer
            byte[] cmdStart = new byte[] { _FIRST_BYTE_START_MSG, _SECOND_BYTE_START_MSG };
            // The length counts only the encoded payload bytes, not the six header bytes, which
            // matches what the reader takes as remLen.
            byte[] msgCount = BitConverter.GetBytes(outBuffer.Length);
            
            msgBuffer.InsertRange(0, msgCount);
            msgBuffer.InsertRange(0, cmdStart);

            //Write whole buffer
            _swOut.Write(msgBuffer.ToArray());
            _swOut.Flush();

            // Raised on the calling thread after the bytes have been flushed.
            if (MessageSent != null)
                MessageSent(this, new RemoteMessageSentEventArgs(PipeName, TBus.GetMessageType(message), message));
        }

        #endregion
    }
}
