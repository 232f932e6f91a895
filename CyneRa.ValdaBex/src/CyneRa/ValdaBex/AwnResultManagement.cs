/*
 * Wraps a network data-storage service (AwnService) as a designer component that can be switched
 * on and off, run one query at a time and forward received data, connection changes and service
 * messages to subscribers. Active drives Activate and Deactivate, which check the license wrapper
 * and then start or stop the service. StartQuery and SendQuery configure the service and send a
 * query, either directly or once Service_Connect fires. Service_DataWaiting routes each received
 * item either into QueryResults or to ResultEvent. A query ends through HandleQueryResponse, a
 * timeout, StopQuery or a disconnect, and all of these meet in FinishQuery. TRACE is defined so
 * that the Trace.WriteLine fallback in Log is compiled in, because Trace methods are conditional
 * on that symbol.
 */
#define TRACE

using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using CyneRa.AwnCore;
using CyneRa.AwnCore.Interfaces;
using CyneRa.AwnCollection;
using CyneRa.Candidates;
using Timer = System.Timers.Timer;

namespace CyneRa.ValdaBex
{
    public sealed class AwnResultManagement : Component, ISupportInitialize
    {
        /// <summary>
        /// Lock object used only by the Active setter, so that concurrent toggles cannot both run
        /// Activate or Deactivate.
        /// </summary>
        private readonly object _syncRoot = new object();
        private bool _active;
        /// <summary>
        /// Holds whether the component was active when the current query began. FinishQuery reads
        /// it to decide whether to switch off a service that was started only for that query.
        /// </summary>
        private bool _wasActive;
        private ValdaBexDebugLevel _debugLevel;
        private Timer _demoTimer;
        private bool _disposed;
        private bool _initializing;
        private global::ValdaBex.Net.Expressions.Wrapper _licenseWrapper;
        private IAwnMessage _message;
        private bool _messageRead;
        /// <summary>
        /// The _query* fields keep the last query's parameters so that Service_Connect can send the
        /// query after a connection is made, and so that responses can be matched by reference.
        /// </summary>
        private AwnDateTime _queryDate;
        private int _queryCount;
        private string _queryText;
        private AwnReferenceId _queryReference;
        private bool _queryRunning;
        private AwnService _service;
        private string _dId;
        /// <summary>
        /// _dId and _license cache the truncated values set through the DId and License properties.
        /// StartService writes them back to the service after a query has overwritten the service's
        /// own values.
        /// </summary>
        private string _license;
        private Timer _queryTimer;
        private EventHandler _connectHandler;
        private EventHandler _disconnectHandler;
        private ValdaBexErrorEventHandler _errorHandler;
        private ValdaBexLogMessageEventHandler _logMessageHandler;
        private EventHandler _messageWaitingHandler;
        private AwnQueryEventHandler _queryFinishedHandler;
        private AwnQueryEventHandler _queryRunningHandler;
        private AwnFileEventHandler _resultHandler;
        private readonly Assembly _assembly;
        private AwnSameRefCollection _queryResults;

        /// <summary>
        /// Every event accessor here uses the same lock-free pattern. It builds a new delegate from
        /// the current one and swaps it in with Interlocked.CompareExchange, and it retries if
        /// another thread replaced the field in the meantime, so concurrent add or remove calls do
        /// not lose each other's handlers.
        /// </summary>
        public event EventHandler ConnectEvent
        {
            add
            {
#pragma warning disable CS0420
                EventHandler oldHandlers;
                EventHandler seenHandlers = _connectHandler;
                do
                {
                    oldHandlers = seenHandlers;
                    EventHandler newHandlers = (EventHandler)Delegate.Combine(oldHandlers, value);
                    // CompareExchange returns the value that was in the field. If that is not the
                    // delegate this pass started from, another thread changed it, and the loop
                    // repeats with the newer value.
                    seenHandlers = Interlocked.CompareExchange(ref _connectHandler, newHandlers, oldHandlers);
                }
                while ((object)seenHandlers != oldHandlers);
#pragma warning restore CS0420
            }
            remove
            {
#pragma warning disable CS0420
                EventHandler oldHandlers;
                EventHandler seenHandlers = _connectHandler;
                do
                {
                    oldHandlers = seenHandlers;
                    // Delegate.Remove removes the last matching occurrence. It returns the list
                    // unchanged if the handler was never added, so removing an unknown handler is
                    // harmless.
                    EventHandler newHandlers = (EventHandler)Delegate.Remove(oldHandlers, value);
                    seenHandlers = Interlocked.CompareExchange(ref _connectHandler, newHandlers, oldHandlers);
                }
                while ((object)seenHandlers != oldHandlers);
#pragma warning restore CS0420
            }
        }

        public event EventHandler DisconnectEvent
        {
            add
            {
#pragma warning disable CS0420
                EventHandler oldHandlers;
                EventHandler seenHandlers = _disconnectHandler;
                do
                {
                    oldHandlers = seenHandlers;
                    EventHandler newHandlers = (EventHandler)Delegate.Combine(oldHandlers, value);
                    seenHandlers = Interlocked.CompareExchange(ref _disconnectHandler, newHandlers, oldHandlers);
                }
                while ((object)seenHandlers != oldHandlers);
#pragma warning restore CS0420
            }
            remove
            {
#pragma warning disable CS0420
                EventHandler oldHandlers;
                EventHandler seenHandlers = _disconnectHandler;
                do
                {
                    oldHandlers = seenHandlers;
                    EventHandler newHandlers = (EventHandler)Delegate.Remove(oldHandlers, value);
                    seenHandlers = Interlocked.CompareExchange(ref _disconnectHandler, newHandlers, oldHandlers);
                }
                while ((object)seenHandlers != oldHandlers);
#pragma warning restore CS0420
            }
        }

        public event ValdaBexErrorEventHandler ErrorEvent
        {
            add
            {
#pragma warning disable CS0420
                ValdaBexErrorEventHandler oldHandlers;
                ValdaBexErrorEventHandler seenHandlers = _errorHandler;
                do
                {
                    oldHandlers = seenHandlers;
                    ValdaBexErrorEventHandler newHandlers = (ValdaBexErrorEventHandler)Delegate.Combine(oldHandlers, value);
                    seenHandlers = Interlocked.CompareExchange(ref _errorHandler, newHandlers, oldHandlers);
                }
                while ((object)seenHandlers != oldHandlers);
#pragma warning restore CS0420
            }
            remove
            {
#pragma warning disable CS0420
                ValdaBexErrorEventHandler oldHandlers;
                ValdaBexErrorEventHandler seenHandlers = _errorHandler;
                do
                {
                    oldHandlers = seenHandlers;
                    ValdaBexErrorEventHandler newHandlers = (ValdaBexErrorEventHandler)Delegate.Remove(oldHandlers, value);
                    seenHandlers = Interlocked.CompareExchange(ref _errorHandler, newHandlers, oldHandlers);
                }
                while ((object)seenHandlers != oldHandlers);
#pragma warning restore CS0420
            }
        }

        public event ValdaBexLogMessageEventHandler LogMessageEvent
        {
            add
            {
#pragma warning disable CS0420
                ValdaBexLogMessageEventHandler oldHandlers;
                ValdaBexLogMessageEventHandler seenHandlers = _logMessageHandler;
                do
                {
                    oldHandlers = seenHandlers;
                    ValdaBexLogMessageEventHandler newHandlers = (ValdaBexLogMessageEventHandler)Delegate.Combine(oldHandlers, value);
                    seenHandlers = Interlocked.CompareExchange(ref _logMessageHandler, newHandlers, oldHandlers);
                }
                while ((object)seenHandlers != oldHandlers);
#pragma warning restore CS0420
            }
            remove
            {
#pragma warning disable CS0420
                ValdaBexLogMessageEventHandler oldHandlers;
                ValdaBexLogMessageEventHandler seenHandlers = _logMessageHandler;
                do
                {
                    oldHandlers = seenHandlers;
                    ValdaBexLogMessageEventHandler newHandlers = (ValdaBexLogMessageEventHandler)Delegate.Remove(oldHandlers, value);
                    seenHandlers = Interlocked.CompareExchange(ref _logMessageHandler, newHandlers, oldHandlers);
                }
                while ((object)seenHandlers != oldHandlers);
#pragma warning restore CS0420
            }
        }

        public event EventHandler MessageWaitingEvent
        {
            add
            {
#pragma warning disable CS0420
                EventHandler oldHandlers;
                EventHandler seenHandlers = _messageWaitingHandler;
                do
                {
                    oldHandlers = seenHandlers;
                    EventHandler newHandlers = (EventHandler)Delegate.Combine(oldHandlers, value);
                    seenHandlers = Interlocked.CompareExchange(ref _messageWaitingHandler, newHandlers, oldHandlers);
                }
                while ((object)seenHandlers != oldHandlers);
#pragma warning restore CS0420
            }
            remove
            {
#pragma warning disable CS0420
                EventHandler oldHandlers;
                EventHandler seenHandlers = _messageWaitingHandler;
                do
                {
                    oldHandlers = seenHandlers;
                    EventHandler newHandlers = (EventHandler)Delegate.Remove(oldHandlers, value);
                    seenHandlers = Interlocked.CompareExchange(ref _messageWaitingHandler, newHandlers, oldHandlers);
                }
                while ((object)seenHandlers != oldHandlers);
#pragma warning restore CS0420
            }
        }

        public event AwnQueryEventHandler QueryFinishedEvent
        {
            add
            {
#pragma warning disable CS0420
                AwnQueryEventHandler oldHandlers;
                AwnQueryEventHandler seenHandlers = _queryFinishedHandler;
                do
                {
                    oldHandlers = seenHandlers;
                    AwnQueryEventHandler newHandlers = (AwnQueryEventHandler)Delegate.Combine(oldHandlers, value);
                    seenHandlers = Interlocked.CompareExchange(ref _queryFinishedHandler, newHandlers, oldHandlers);
                }
                while ((object)seenHandlers != oldHandlers);
#pragma warning restore CS0420
            }
            remove
            {
#pragma warning disable CS0420
                AwnQueryEventHandler oldHandlers;
                AwnQueryEventHandler seenHandlers = _queryFinishedHandler;
                do
                {
                    oldHandlers = seenHandlers;
                    AwnQueryEventHandler newHandlers = (AwnQueryEventHandler)Delegate.Remove(oldHandlers, value);
                    seenHandlers = Interlocked.CompareExchange(ref _queryFinishedHandler, newHandlers, oldHandlers);
                }
                while ((object)seenHandlers != oldHandlers);
#pragma warning restore CS0420
            }
        }

        public event AwnQueryEventHandler QueryRunningEvent
        {
            add
            {
#pragma warning disable CS0420
                AwnQueryEventHandler oldHandlers;
                AwnQueryEventHandler seenHandlers = _queryRunningHandler;
                do
                {
                    oldHandlers = seenHandlers;
                    AwnQueryEventHandler newHandlers = (AwnQueryEventHandler)Delegate.Combine(oldHandlers, value);
                    seenHandlers = Interlocked.CompareExchange(ref _queryRunningHandler, newHandlers, oldHandlers);
                }
                while ((object)seenHandlers != oldHandlers);
#pragma warning restore CS0420
            }
            remove
            {
#pragma warning disable CS0420
                AwnQueryEventHandler oldHandlers;
                AwnQueryEventHandler seenHandlers = _queryRunningHandler;
                do
                {
                    oldHandlers = seenHandlers;
                    AwnQueryEventHandler newHandlers = (AwnQueryEventHandler)Delegate.Remove(oldHandlers, value);
                    seenHandlers = Interlocked.CompareExchange(ref _queryRunningHandler, newHandlers, oldHandlers);
                }
                while ((object)seenHandlers != oldHandlers);
#pragma warning restore CS0420
            }
        }

        public event AwnFileEventHandler ResultEvent
        {
            add
            {
#pragma warning disable CS0420
                AwnFileEventHandler oldHandlers;
                AwnFileEventHandler seenHandlers = _resultHandler;
                do
                {
                    oldHandlers = seenHandlers;
                    AwnFileEventHandler newHandlers = (AwnFileEventHandler)Delegate.Combine(oldHandlers, value);
                    seenHandlers = Interlocked.CompareExchange(ref _resultHandler, newHandlers, oldHandlers);
                }
                while ((object)seenHandlers != oldHandlers);
#pragma warning restore CS0420
            }
            remove
            {
#pragma warning disable CS0420
                AwnFileEventHandler oldHandlers;
                AwnFileEventHandler seenHandlers = _resultHandler;
                do
                {
                    oldHandlers = seenHandlers;
                    AwnFileEventHandler newHandlers = (AwnFileEventHandler)Delegate.Remove(oldHandlers, value);
                    seenHandlers = Interlocked.CompareExchange(ref _resultHandler, newHandlers, oldHandlers);
                }
                while ((object)seenHandlers != oldHandlers);
#pragma warning restore CS0420
            }
        }

        /// <summary>
        /// Read-only text for the designer, built from the executing assembly's name and version
        /// followed by a license note chosen from the wrapper's state.
        /// </summary>
        [ReadOnly(true)]
        public string About
        {
            get
            {
                string licenseText;
                // Four cases, checked in order: no wrapper yet, because Active has never been
                // turned on; RestartProcess true, which appends SortProcess's text;
                // InterruptProcess zero or less; or a positive InterruptProcess value, which is
                // inserted between two fixed texts.
                if (_licenseWrapper == null)
                {
                    licenseText = ProcessInitializerCandidate.ResolveFactory(11108);
                }
                else if (_licenseWrapper.RestartProcess())
                {
                    licenseText = ProcessInitializerCandidate.ResolveFactory(11074) + _licenseWrapper.SortProcess();
                }
                else if (_licenseWrapper.InterruptProcess() <= 0)
                {
                    licenseText = ProcessInitializerCandidate.ResolveFactory(11042);
                }
                else
                {
                    licenseText = ProcessInitializerCandidate.ResolveFactory(10980) + _licenseWrapper.InterruptProcess().ToString(CultureInfo.InvariantCulture) + ProcessInitializerCandidate.ResolveFactory(11018);
                }
                Assembly assembly = Assembly.GetExecutingAssembly();
                // If the assembly carries no version, Version?.ToString() gives null, and string
                // concatenation treats that as empty.
                return assembly.GetName().Name + ProcessInitializerCandidate.ResolveFactory(11184) + assembly.GetName().Version?.ToString() + licenseText;
            }
        }

        [Description("Activate (start) or deactivate (stop) control")]
        [Category("Behavior")]
        [DefaultValue(false)]
        public bool Active
        {
            get
            {
                return _active;
            }
            set
            {
                // In the designer, or between BeginInit and EndInit, only the flag is stored.
                // EndInit then performs the actual activation once all properties have been set.
                if (DesignMode || _initializing)
                {
                    _active = value;
                    return;
                }
                lock (_syncRoot)
                {
                    bool wasActive = _active;
                    // Setting the current value again does nothing, so Activate and Deactivate run
                    // only on a real change.
                    if (wasActive == value)
                    {
                        return;
                    }
                    _active = value;
                    if (!wasActive)
                    {
                        // The wrapper is fetched before Activate because Activate, and the About
                        // text it logs, call methods on it.
                        _licenseWrapper = global::ValdaBex.Net.Expressions.Bridge.ReadProcess(typeof(AwnResultManagement), this);
                        Activate();
                    }
                    else
                    {
                        Deactivate();
                    }
                }
            }
        }

        [Category("Behavior")]
        [Description("IP address of network manager, leave empty to use broadcasts")]
        public string Address
        {
            get
            {
                // Address, DebugLevel, DId, DLoc, Info, License and TempDirectory store their
                // values on the service. This is why the constructor creates _service before any
                // property can be set.
                return _service.Address;
            }
            set
            {
                _service.Address = value;
                // An empty or null address switches the service to broadcasts. Setting a concrete
                // address turns broadcasts off again.
                _service.UseBroadcasts = string.IsNullOrEmpty(_service.Address);
            }
        }

        [Browsable(false)]
        [ReadOnly(true)]
        internal Assembly ComponentAssembly => _assembly;

        [DefaultValue(ValdaBexDebugLevel.OnlyErrors)]
        [Description("Debug level for tracing messages")]
        [Category("Behavior")]
        public ValdaBexDebugLevel DebugLevel
        {
            get
            {
                return _debugLevel;
            }
            set
            {
                _debugLevel = value;
                // Only ValdaBexDebugLevel.All enables the service's own debug output. The other
                // levels only filter this component's Log calls.
                _service.Debug = (value == ValdaBexDebugLevel.All);
            }
        }

        [Category("asanetwork")]
        [Description("DId of data storage service")]
        public string DId
        {
            get
            {
                return _service.DId;
            }
            set
            {
                if (value == null)
                {
                    _service.DId = value;
                }
                else
                {
                    // Values longer than 10 characters are cut, for example "ABCDEFGHIJKL" becomes
                    // "ABCDEFGHIJ". Null is passed through unchanged.
                    _service.DId = ((value.Length > 10) ? value.Substring(0, 10) : value);
                }
                // The cache takes the value back from the service, so it matches what the service
                // actually holds.
                _dId = _service.DId;
            }
        }

        [Description("DLoc of data storage service")]
        [Category("asanetwork")]
        public string DLoc
        {
            get
            {
                return _service.DLoc;
            }
            set
            {
                if (value == null)
                {
                    _service.DLoc = value;
                }
                else
                {
                    _service.DLoc = ((value.Length > 10) ? value.Substring(0, 10) : value);
                }
                // Setting DLoc overwrites Info with a fixed prefix plus the new DLoc. Set Info
                // after DLoc to keep a custom Info text.
                _service.Info = $"{ProcessInitializerCandidate.ResolveFactory(12306)}{_service.DLoc}";
            }
        }

        [Description("asanetwork service information")]
        [Category("asanetwork")]
        public string Info
        {
            get
            {
                return _service.Info;
            }
            set
            {
                _service.Info = value;
            }
        }

        [Category("asanetwork")]
        [Description("asanetwork license string for data storage service")]
        public string License
        {
            get
            {
                return _service.License;
            }
            set
            {
                if (value == null)
                {
                    _service.License = value;
                }
                else
                {
                    // The license is limited to 20 characters, using the same truncation as DId.
                    _service.License = ((value.Length > 20) ? value.Substring(0, 20) : value);
                }
                _license = _service.License;
            }
        }

        [ReadOnly(true)]
        [Browsable(false)]
        public IAwnMessage Message
        {
            // Reading the message consumes it: the first read returns it and clears the field, and
            // later reads return null. The read also sets _messageRead, which tells ShowMessage
            // that a MessageWaitingEvent handler has taken the message and no box should be shown.
            get
            {
                _messageRead = true;
                if (_message != null)
                {
                    IAwnMessage result = _message;
                    _message = null;
                    return result;
                }
                return null;
            }
        }

        public bool QueryIsRunning => _queryRunning;

        [ReadOnly(true)]
        [Browsable(false)]
        public AwnSameRefCollection QueryResults
        {
            get
            {
                return _queryResults;
            }
            private set
            {
                _queryResults = value;
            }
        }

        [DefaultValue(5000)]
        [Category("Behavior")]
        [Description("Timeout value used for SendQuery method")]
        public int QueryTimeout
        {
            get
            {
                // The timeout is the query timer's interval in milliseconds, 5000 by default.
                // HandleQueryResponse restarts the timer on each response, so it limits the gap
                // between responses, not the total query time. System.Timers.Timer rejects
                // intervals of zero or less.
                return (int)_queryTimer.Interval;
            }
            set
            {
                _queryTimer.Interval = value;
            }
        }

        [ReadOnly(true)]
        [Browsable(false)]
        [Description("Context used to synchronize events")]
        public SynchronizationContext SynchronizationContext
        {
            get
            {
                return _service.SynchronizationContext;
            }
            set
            {
                // Outside the designer the context cannot change while active, because timer
                // callbacks and service events may already be posting to it.
                if (!DesignMode && _active)
                {
                    throw new InvalidOperationException(ProcessInitializerCandidate.ResolveFactory(11268));
                }
                _service.SynchronizationContext = value;
            }
        }

        [Description("Directory to save received result files. If empty, the environment variable TEMP is used")]
        [Category("Behavior")]
        public string TempDirectory
        {
            get
            {
                return _service.TempDir;
            }
            set
            {
                _service.TempDir = value;
            }
        }

        /// <summary>
        /// BeginInit and EndInit bracket designer-generated property setting. During that window
        /// the Active setter only records the value.
        /// </summary>
        public void BeginInit()
        {
            _initializing = true;
        }

        public void EndInit()
        {
            _initializing = false;
            // Activation is deferred to this point if Active was set to true during
            // initialization.
            if (!DesignMode && _active)
            {
                Activate();
            }
        }

        /// <summary>
        /// Validates the arguments and hands them to SendQuery. Only one query may run at a time,
        /// so this throws while one is running.
        /// </summary>
        public void StartQuery(string dId, string license, AwnReferenceId referenceId, string query, AwnDateTime date, int count)
        {
            if (_queryRunning)
            {
                throw new InvalidOperationException(ProcessInitializerCandidate.ResolveFactory(12374));
            }
            // An empty dId falls back to the DId and License properties, and any license argument
            // passed in is ignored.
            if (string.IsNullOrEmpty(dId))
            {
                dId = _dId;
                license = _license;
            }
            else
            {
                // A dId with one particular prefix gets a fixed license text, replacing whatever
                // the caller passed. For any other explicit dId, a license is required.
                if (dId.StartsWith(ProcessInitializerCandidate.ResolveFactory(12430)))
                {
                    license = ProcessInitializerCandidate.ResolveFactory(12444);
                }
                if (string.IsNullOrEmpty(license))
                {
                    throw new ArgumentException(ProcessInitializerCandidate.ResolveFactory(12488), ProcessInitializerCandidate.ResolveFactory(12544));
                }
            }
            SendQuery(dId, license, referenceId, query, date, count);
        }

        public void StopQuery()
        {
            if (_queryRunning)
            {
                LogMessage(ProcessInitializerCandidate.ResolveFactory(12574));
                // complete is true only on this path, which lets QueryFinishedEvent handlers tell
                // a caller-requested stop apart from other endings.
                FinishQuery(null, restart: false, complete: true);
                return;
            }
            // Calling StopQuery with no query running is an error, not a no-op.
            throw new InvalidOperationException(ProcessInitializerCandidate.ResolveFactory(12620));
        }

        /// <summary>
        /// Dispose deactivates first and disposes the timers and the service, so they stop before
        /// the result collection is released. _disposed makes repeated calls do nothing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                try
                {
                    if (disposing)
                    {
                        // Going through the Active setter runs Deactivate under the lock, so the
                        // service is stopped before it is disposed.
                        if (Active)
                        {
                            Active = false;
                        }
                        _queryTimer.Dispose();
                        _demoTimer?.Dispose();
                        _service.Dispose();
                        QueryResults.Dispose();
                    }
                    _disposed = true;
                }
                finally
                {
                    base.Dispose(disposing);
                }
            }
        }

        private void LogMessage(string message)
        {
            Log(message, ValdaBexDebugLevel.ErrorsAndMessages);
        }

        /// <summary>
        /// Entries whose level ranks above the current DebugLevel are dropped before any formatting
        /// is done.
        /// </summary>
        private void Log(string text, ValdaBexDebugLevel logLevel = ValdaBexDebugLevel.ErrorsAndMessages)
        {
            if (logLevel > _debugLevel)
            {
                return;
            }
            DateTime now = DateTime.Now;
            string logLine = now.ToString(ProcessInitializerCandidate.ResolveFactory(11590), CultureInfo.InvariantCulture);
            // Each line is a formatted timestamp, the managed thread id and a separator, followed
            // by the text. The thread id shows whether an entry came from a timer thread or from
            // the synchronization context.
            logLine = logLine + Thread.CurrentThread.ManagedThreadId.ToString(CultureInfo.InvariantCulture) + ProcessInitializerCandidate.ResolveFactory(12690) + text;
            // If a LogMessageEvent handler exists, it receives the line instead of Trace. The two
            // outputs are never both used.
            if (_logMessageHandler != null)
            {
                _logMessageHandler(this, new ValdaBexLogMessageEventArgs(logLine));
            }
            else
            {
                System.Diagnostics.Trace.WriteLine(logLine);
            }
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread. The expiry is therefore
        /// posted to the synchronization context when one is set, so that handlers run where the
        /// host expects them.
        /// </summary>
        private void DemoTimer_Elapsed(object state, ElapsedEventArgs args)
        {
            SendOrPostCallback function = DemoExpired;
            if (SynchronizationContext != null)
            {
                SynchronizationContext.Post(function, state);
            }
            else
            {
                DemoExpired(state);
            }
        }

        private void DemoExpired(object state)
        {
            OnError(new ValdaBexErrorEventArgs(ValdaBexError.DemoLimitation, ProcessInitializerCandidate.ResolveFactory(11876), null));
            // Only the service and demo timer are stopped here. The _active field is not changed.
            Deactivate();
        }

        private void Deactivate()
        {
            // Stopping the demo timer ensures that a pending expiry cannot fire after the
            // component has been switched off.
            if (_demoTimer != null)
            {
                _demoTimer.Stop();
            }
            // The log entry is written at OnlyErrors level, so it appears at every debug level
            // that permits errors.
            _service.Active = false;
            Log(ProcessInitializerCandidate.ResolveFactory(12740), ValdaBexDebugLevel.OnlyErrors);
        }

        private void Activate()
        {
            // flag records whether the service may start. It becomes false only when the wrapper
            // check fails and the DId lacks the required prefix.
            bool flag = true;
            Log(ProcessInitializerCandidate.ResolveFactory(12836), ValdaBexDebugLevel.OnlyErrors);
            Log(About, ValdaBexDebugLevel.OnlyErrors);
            // The demo branch is entered only when RestartProcess is false and VerifyProcess is
            // true. In that case only a DId with one fixed prefix may run, and then only for a
            // limited time.
            if (!_licenseWrapper.RestartProcess() && _licenseWrapper.VerifyProcess())
            {
                if (_service.DId.StartsWith(ProcessInitializerCandidate.ResolveFactory(11620)))
                {
                    if (_demoTimer == null)
                    {
                        // 900000 ms is 15 minutes. The timer is created once and reused on later
                        // activations.
                        _demoTimer = new Timer(900000.0);
                        _demoTimer.Elapsed += DemoTimer_Elapsed;
                    }
                    _demoTimer.Stop();
                    // The timer is stopped and restarted with AutoReset false, so each activation
                    // gets a fresh single 15-minute period rather than a continuing count.
                    _demoTimer.AutoReset = false;
                    _demoTimer.Start();
                    LogMessage(ProcessInitializerCandidate.ResolveFactory(11748));
                }
                else
                {
                    flag = false;
                    // The error is reported instead of starting the service, and Active stays
                    // true.
                    OnError(new ValdaBexErrorEventArgs(ValdaBexError.DemoLimitation, ProcessInitializerCandidate.ResolveFactory(11634), null));
                }
            }
            if (flag)
            {
                StartService();
            }
        }

        /// <summary>
        /// Restores the settings used for normal operation. SendQuery may have switched the service
        /// to priority 9 and Repeat.Seldom, with the caller's DId and license, for a one-off query.
        /// </summary>
        private void StartService()
        {
            _service.Priority = 5;
            _service.DId = _dId;
            _service.License = _license;
            _service.Repeat = AwnRepeat.Secondly;
            _service.Active = true;
            Log(_service.About, ValdaBexDebugLevel.OnlyErrors);
        }

        /// <summary>
        /// Processes one response to the running query. The timer is stopped while the response is
        /// handled and restarted afterwards, so the timeout measures silence since the last
        /// response. For example, with a 5000 ms timeout and responses at 1 s and 3 s, the query
        /// times out at 8 s if nothing else arrives.
        /// </summary>
        private void HandleQueryResponse(IAwnSend response)
        {
            AwnOperation operation = response.Operation;
            _queryTimer.Stop();
            // A Purged response, or one whose reference differs from the query's, is not stored.
            // Even so, a Purged or Finish response of any reference still ends the query below.
            if (operation != AwnOperation.Purged && _queryReference == response.Reference.Id)
            {
                QueryResults.Add(response);
                // QueryRunningEvent reports the running total. For example, the third stored
                // response is reported with a count of 3.
                OnQueryRunning(response, QueryResults.Count);
            }
            if (operation == AwnOperation.Purged || operation == AwnOperation.Finish)
            {
                // complete is false here as well: only StopQuery reports true.
                FinishQuery(response, restart: false, complete: false);
                return;
            }
            _queryTimer.Start();
        }

        /// <summary>
        /// Creates and configures the service, subscribes to its four events and prepares a
        /// disabled one-shot query timer. The service must exist before any property setter runs,
        /// because most properties forward to it.
        /// </summary>
        public AwnResultManagement()
        {
            _service = new AwnService
            {
                DLoc = ProcessInitializerCandidate.ResolveFactory(12110),
                DIQuality = AwnDIQuality.Medium,
                DOQuality = AwnDOQuality.Medium,
                Priority = 5,
                Info = ProcessInitializerCandidate.ResolveFactory(12306),
                LoginOnActive = true,
                DisableOnLogout = false
            };
            _service.ConnectEvent += Service_Connect;
            _service.DataWaitingEvent += Service_DataWaiting;
            _service.DisconnectEvent += Service_Disconnect;
            _service.MessageWaitingEvent += Service_MessageWaiting;
            // AutoReset false makes each Start arm a single timeout. HandleQueryResponse and the
            // DataWaiting error path restart it explicitly.
            _queryTimer = new Timer(5000.0)
            {
                Enabled = false,
                AutoReset = false
            };
            _queryTimer.Elapsed += QueryTimer_Elapsed;
            _debugLevel = ValdaBexDebugLevel.OnlyErrors;
            // UseDateAsKey makes the result collection key entries by date.
            QueryResults = new AwnSameRefCollection
            {
                UseDateAsKey = true
            };
        }

        /// <summary>
        /// The ?. operator reads the handler field once, so a handler removed concurrently cannot
        /// cause a null call between the check and the invoke.
        /// </summary>
        private void OnConnect()
        {
            _connectHandler?.Invoke(this, EventArgs.Empty);
        }

        private void OnDisconnect()
        {
            _disconnectHandler?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// A subscribed ErrorEvent handler replaces the fallback completely. Without one, the error
        /// is shown in a Windows message box, and on other platforms it is dropped.
        /// </summary>
        private void OnError(ValdaBexErrorEventArgs args)
        {
            if (_errorHandler != null)
            {
                _errorHandler(this, args);
                return;
            }
            if (System.Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return;
            }
            string caption = ProcessInitializerCandidate.ResolveFactory(12930);
            // 4112 is 16 plus 4096: the MessageBoxW error icon combined with the system-modal
            // style.
            uint type = 4112u;
            string text = $"{args.Message}{ProcessInitializerCandidate.ResolveFactory(3898)}{args.Error}{ProcessInitializerCandidate.ResolveFactory(3906)}";
            // For service messages the box shows the inner message's text, not the numeric error
            // code.
            if (args.Error == ValdaBexError.NetmanMessage)
            {
                text = args.Message + ProcessInitializerCandidate.ResolveFactory(11584) + args.InnerMessage.Text + ProcessInitializerCandidate.ResolveFactory(3906);
            }
            // A window handle of 0 gives the box no owner window.
            MessageBox(0, text, caption, type);
        }

        /// <summary>
        /// Gives MessageWaitingEvent handlers the first chance to consume _message. If no handler
        /// reads Message, a message box is shown on Windows instead.
        /// </summary>
        private void ShowMessage()
        {
            uint type;
            string caption;
            // The flag is cleared before raising the event, so only a read of Message inside the
            // handler can suppress the box.
            _messageRead = false;
            _messageWaitingHandler?.Invoke(this, EventArgs.Empty);
            if (_messageRead)
            {
                return;
            }
            // Severity selects the caption and the MessageBoxW icon style: 16 for Fatal and Error,
            // 48 for Warning, and 64 for anything else.
            switch (_message.Severity)
            {
                case AwnMessageSeverity.Fatal:
                    caption = ProcessInitializerCandidate.ResolveFactory(12148);
                    type = 16u;
                    break;
                case AwnMessageSeverity.Error:
                    caption = ProcessInitializerCandidate.ResolveFactory(12134);
                    type = 16u;
                    break;
                case AwnMessageSeverity.Warning:
                    caption = ProcessInitializerCandidate.ResolveFactory(12174);
                    type = 48u;
                    break;
                default:
                    caption = ProcessInitializerCandidate.ResolveFactory(12192);
                    type = 64u;
                    break;
            }
            if (System.Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // Adding 4096 makes the box system-modal, the same style the error box uses.
                type |= 4096u;
                // An unread message stays in _message after the box, so a later read of Message
                // still returns it.
                string text = caption + ProcessInitializerCandidate.ResolveFactory(12210) + _message.Number.ToString(CultureInfo.InvariantCulture) + ProcessInitializerCandidate.ResolveFactory(11584) + _message.Text;
                MessageBox(0, text, caption, type);
            }
        }

        private void OnQueryFinished(IAwnSend response, int totalResponses, bool restart, bool complete)
        {
            _queryFinishedHandler?.Invoke(this, new AwnQueryEventArgs(response, totalResponses, restart, complete));
        }

        private void OnQueryRunning(IAwnSend response, int totalResponses)
        {
            _queryRunningHandler?.Invoke(this, new AwnQueryEventArgs(response, totalResponses, restart: false, complete: false));
        }

        private void OnResult(IAwnSend response)
        {
            _resultHandler?.Invoke(this, new AwnFileEventArgs(response));
        }

        /// <summary>
        /// _queryRunning is cleared, the timer stopped and a service that was only started for this
        /// query shut down before handlers run, so a handler may call StartQuery again.
        /// </summary>
        private void FinishQuery(IAwnSend response, bool restart, bool complete)
        {
            LogMessage(ProcessInitializerCandidate.ResolveFactory(12984));
            _queryRunning = false;
            _queryTimer.Stop();
            if (!_wasActive)
            {
                _service.Active = false;
            }
            try
            {
                // The count passed is the number of responses stored for this query. QueryResults
                // keeps them until the next SendQuery clears it.
                OnQueryFinished(response, QueryResults.Count, restart, complete);
            }
            finally
            {
                LogMessage(ProcessInitializerCandidate.ResolveFactory(13016));
            }
        }

        /// <summary>
        /// Runs when the service connects. If SendQuery had to start the service, the pending query
        /// is sent from here, because the service is only now ready to receive it.
        /// </summary>
        private void Service_Connect(object state, EventArgs args)
        {
            try
            {
                Log(ProcessInitializerCandidate.ResolveFactory(13094) + _service.Address);
                if (_queryRunning && _queryText.Length != 0)
                {
                    LogMessage(ProcessInitializerCandidate.ResolveFactory(13160) + _service.DId + ProcessInitializerCandidate.ResolveFactory(13204) + _queryText);
                    _service.DoSimpleQuery(_queryReference, _queryText, _queryDate, _queryCount);
                }
                // The text is cleared after any send, so a later reconnect during the same query
                // does not send it again.
                _queryText = string.Empty;
                OnConnect();
            }
            catch (Exception ex)
            {
                LogMessage(ProcessInitializerCandidate.ResolveFactory(13218) + ex);
            }
        }

        private void Service_DataWaiting(object state, EventArgs args)
        {
            try
            {
                // The item is taken from the service before any filtering, so skipped items do not
                // stay queued.
                IAwnSend awnSend = _service.Receive(true);
                // Items with reference Ref0 or Ref9 are dropped without logging.
                if (awnSend.Reference.Id == AwnReferenceId.Ref0 || awnSend.Reference.Id == AwnReferenceId.Ref9)
                {
                    return;
                }
                // Items from DIds with two particular suffixes, and order data, are not treated as
                // results. The only effect of such an item is that its Finish operation ends a
                // running query, reported as not complete.
                if (awnSend.Header.DId.EndsWith(ProcessInitializerCandidate.ResolveFactory(13322)) || awnSend.Header.DId.EndsWith(ProcessInitializerCandidate.ResolveFactory(1774)) || awnSend.Data is AwnOrder)
                {
                    if (_queryRunning && awnSend.Operation == AwnOperation.Finish)
                    {
                        Log(ProcessInitializerCandidate.ResolveFactory(13404) + awnSend.Reference + ProcessInitializerCandidate.ResolveFactory(6274) + awnSend.Operation);
                        FinishQuery(null, restart: false, complete: false);
                    }
                    return;
                }
                Log(ProcessInitializerCandidate.ResolveFactory(13336) + awnSend.Reference + ProcessInitializerCandidate.ResolveFactory(6274) + awnSend.Operation);
                // While a query runs, every other item goes to the query, even when its reference
                // does not match. HandleQueryResponse filters those by reference. With no query
                // running, items are raised as ResultEvent.
                if (_queryRunning)
                {
                    HandleQueryResponse(awnSend);
                }
                else
                {
                    OnResult(awnSend);
                }
            }
            catch (Exception ex)
            {
                Log($"{ProcessInitializerCandidate.ResolveFactory(13474)}{ex}", ValdaBexDebugLevel.OnlyErrors);
                // HandleQueryResponse stopped the timer; rearm it so a running query still ends.
                if (_queryRunning)
                {
                    _queryTimer.Start();
                }
            }
        }

        /// <summary>
        /// A disconnect ends a running query as incomplete before subscribers hear of the
        /// disconnect, so QueryFinishedEvent comes before DisconnectEvent.
        /// </summary>
        private void Service_Disconnect(object state, EventArgs args)
        {
            try
            {
                Log(ProcessInitializerCandidate.ResolveFactory(13586));
                if (_queryRunning)
                {
                    FinishQuery(null, restart: false, complete: false);
                }
                OnDisconnect();
            }
            catch (Exception ex)
            {
                LogMessage($"{ProcessInitializerCandidate.ResolveFactory(13630)}{ex}");
            }
        }

        private void Service_MessageWaiting(object state, EventArgs args)
        {
            try
            {
                // The message is stored in the field first, because ShowMessage and the Message
                // property both read it from there.
                _message = _service.Message;
                LogMessage(ProcessInitializerCandidate.ResolveFactory(13740) + _message.Text);
                // Error and Fatal messages also raise ErrorEvent with the message attached, so
                // they may lead to both an error report and a message box.
                if (_message.Severity == AwnMessageSeverity.Error || _message.Severity == AwnMessageSeverity.Fatal)
                {
                    OnError(new ValdaBexErrorEventArgs(ValdaBexError.NetmanMessage, _message.Text, _message));
                }
                ShowMessage();
            }
            catch (Exception ex)
            {
                LogMessage(ProcessInitializerCandidate.ResolveFactory(13762) + ex);
            }
        }

        /// <summary>
        /// Prepares and sends a query. If the component is already active, the query goes straight
        /// to the service. Otherwise the service is configured with the query's DId and license,
        /// priority 9 and Repeat.Seldom, and started, and Service_Connect sends the query once
        /// connected.
        /// </summary>
        private void SendQuery(string dId, string license, AwnReferenceId referenceId, string query, AwnDateTime date, int count)
        {
            // This must be recorded before anything changes, because FinishQuery uses it to switch
            // off a service that was started only for this query.
            _wasActive = _active;
            if (!_active)
            {
                _service.DId = dId;
                _service.License = license;
                _service.Priority = 9;
                _service.Repeat = AwnRepeat.Seldom;
            }
            // Results from the previous query are dropped here, not in FinishQuery, so they stay
            // readable until the next query starts.
            QueryResults.Clear();
            _queryTimer.Start();
            _queryRunning = true;
            LogMessage(string.Concat(ProcessInitializerCandidate.ResolveFactory(13880), dId, ProcessInitializerCandidate.ResolveFactory(13204), query, ProcessInitializerCandidate.ResolveFactory(13930), date.Time.ToString(CultureInfo.InvariantCulture), ProcessInitializerCandidate.ResolveFactory(13948), count.ToString(CultureInfo.InvariantCulture)));
            // The query fields are filled before the service is activated, because the connect
            // event that reads them may fire as soon as the service starts.
            _queryReference = referenceId;
            _queryText = query;
            _queryDate = date;
            _queryCount = count;
            if (!_active)
            {
                _service.Active = true;
            }
            else
            {
                _service.DoSimpleQuery(_queryReference, _queryText, _queryDate, _queryCount);
            }
        }

        /// <summary>
        /// Runs on a timer thread. _queryRunning is checked first because a query may have finished
        /// after the timer was armed but before it fired.
        /// </summary>
        private void QueryTimer_Elapsed(object state, ElapsedEventArgs args)
        {
            // The check and the posted callback are separate steps, so a finish that happens
            // between them still lets QueryTimedOut run.
            if (_queryRunning)
            {
                if (SynchronizationContext != null)
                {
                    SynchronizationContext.Post(QueryTimedOut, state);
                }
                else
                {
                    QueryTimedOut(state);
                }
            }
        }

        private void QueryTimedOut(object state)
        {
            LogMessage($"{ProcessInitializerCandidate.ResolveFactory(13962)}{_queryTimer.Interval.ToString(CultureInfo.InvariantCulture)}");
            // restart is true only on this timeout path, which tells handlers the query ended for
            // lack of responses and may be retried.
            FinishQuery(null, restart: true, complete: false);
        }

        /// <summary>
        /// With disposing false, only _disposed is set and base.Dispose runs. Managed members are
        /// not touched from the finalizer.
        /// </summary>
        ~AwnResultManagement()
        {
            Dispose(false);
        }

        /// <summary>
        /// MessageBoxW is part of user32.dll and exists only on Windows, which is why both callers
        /// check for Win32NT before calling it.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int MessageBox(int hWnd, string text, string caption, uint type);
    }
}
