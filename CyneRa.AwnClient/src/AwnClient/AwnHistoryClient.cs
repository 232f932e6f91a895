/*
 * A designer-hostable component that queries configured history services one after another,
 * gathers the result items they return into a shared result collection, and raises events on
 * connect, data change, progress and query end. QueryResult resets the query state and calls
 * StartQuery. NextService detaches the previous service, attaches to the next matching rule's
 * service, activates it and arms a one-shot timeout timer. Items arrive through
 * OnServiceDataWaiting and go to ProcessResult. An end or error item, an abort or a timer expiry
 * moves on through QueryNextService until no service is left, and then QueryEnded is raised. Code
 * that reads or changes the result list after construction first takes the list's SyncRoot lock.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using AwnClient.Net.Items;
using AwnClient.Net.Specifications;
using CyneRa.AwnCore;
using CyneRa.AwnCore.Interfaces;
using CyneRa.AwnCollection;
using CyneRa.AwnClient.Interface;
using CyneRa.Writers;
using CyneRa.Resolver;
using CyneRa.Identifiers;

namespace CyneRa.AwnClient
{
	/// <summary>
	/// Implements a history client
	/// </summary>
    public sealed class AwnHistoryClient : Component, ISupportInitialize
    {
		#region Fields
		/// <summary>
		/// Set by AbortQuery only while a query runs and cleared by QueryResult; NextService,
		/// ProcessResult, OnServiceDataWaiting and OnTimerElapsed read it to stop the query.
		/// </summary>
		private bool _abortRequested;
		/// <summary>
		/// Volatile, so a read from a timer or service callback thread sees the latest value the
		/// property wrote.
		/// </summary>
		private volatile bool _active;
		private IHistoryDisplayAdapter _displayAdapter;
		private ClientConfiguration _configuration;
		private bool _disposed;
		private bool _initializing;
		/// <summary>
		/// Obtained when Active switches from false to true outside design mode and initialization;
		/// About builds its suffix from it and treats null as its own case.
		/// </summary>
		private Decorator _license;
		/// <summary>
		/// Counts AsaError and AsaStop items of the current query. OnTimerElapsed sets it to -1 on
		/// a timeout without abort, and NextService then ends the whole query.
		/// </summary>
		private int _resultCount;
		private string _deviceId;
		/// <summary>
		/// Index of the rule whose service is being queried. -1 means none has been attached yet,
		/// and 9999 means the query is finished; both are outside the rule range, so NextService
		/// skips the detach step for them.
		/// </summary>
		private int _serviceIndex;
		private string _queryValue;
		/// <summary>
		/// True from the moment NextService attaches a service until QueryNextService moves on;
		/// timer expiry and ProcessResult act on the query only while it is set.
		/// </summary>
		private bool _queryRunning;
		private AwnDateTime _queryDate;
		private AwnSameRefCollection _resultList;
		/// <summary>
		/// Service of the current rule; OnServiceConnect and OnServiceDataWaiting read it rather
		/// than their sender.
		/// </summary>
		private AwnService _service;
		/// <summary>
		/// One-shot timeout timer, created disabled; each Change call uses Infinite as the period,
		/// so it fires at most once per arming.
		/// </summary>
		private Timer _timer;
		private AwnReferenceId _usedReference;
		private string _address;
		private bool _deleteOnQuery;
		private string _listSaveDir;
		/// <summary>
		/// Captured from the creating thread in the constructor; only QueryEnded is posted through
		/// it, and the other events are raised on the calling thread.
		/// </summary>
		private SynchronizationContext _synchronizationContext;
		/// <summary>
		/// Milliseconds without data before the current service is given up; 5000 unless changed.
		/// </summary>
		private int _timeout;
		#endregion

		#region Custom Events
		/// <summary>
		/// Is fired if register setter is found
		/// </summary>
		public event EventHandler ConnectEvent;

		/// <summary>
		/// Is fired after query has completed
		/// </summary>
		public event EventHandler DataChangedEvent;

		/// <summary>
		/// Is fired if unregister setter is found
		/// </summary>
		public event EventHandler DisconnectEvent;

		/// <summary>
		/// Is fired when receiving process message
		/// </summary>
		public event AwnClientMessageEventHandler MessageEvent;

		/// <summary>
		/// Is fired when query has ended
		/// </summary>
        public event AwnClientQueryEventHandler QueryEndedEvent;

		/// <summary>
		/// Is fired on server query
		/// </summary>
        public event AwnClientQueryEventHandler QueryRunningEvent;
		#endregion

		#region User Properties
        /// <summary>
        /// Returns the name and the version of this control
        /// </summary>
        [ReadOnly(true)]
        public string About
        {
			get
            {
                string licenseText;
                // The text suffix depends on whether _license is set and on what CalculateSetter
                // and CompareSetter return; in the last case CompareSetter's value is formatted
                // with the invariant culture between two text pieces.
                if (_license == null)
                    licenseText = Initializer.PublishListener(2314);
                else if (_license.CalculateSetter())
                    licenseText = Initializer.PublishListener(2280) + _license.CallSetter();
                else if (_license.CompareSetter() <= 0)
                    licenseText = Initializer.PublishListener(2248);
                else
                    licenseText = Initializer.PublishListener(2186) + _license.CompareSetter().ToString(CultureInfo.InvariantCulture) + Initializer.PublishListener(2224);
                Assembly assembly = Assembly.GetExecutingAssembly();
                // Result is the assembly name, a separator text, the assembly version and the
                // license suffix chosen above.
                return assembly.GetName().Name + Initializer.PublishListener(2412) + assembly.GetName().Version + licenseText;
            }
        }

		/// <summary>
		/// Activate (start) or deactivate (stop) control
		/// </summary>
		[Browsable(true)]
		[Category("Behavior")]
		[DefaultValue(false)]
		[Description("Activate (start) or deactivate (stop) control")]
		public bool Active
		{
			get
            {
                return _active;
            }
			set
            {
                // In design mode, or between BeginInit and EndInit, the flag is only stored;
                // EndInit starts processing later if it is true.
                if (DesignMode || _initializing)
                {
                    _active = value;
                    return;
                }

                // Only a change of state does work: true to false saves the column widths, and
                // false to true obtains the license and loads the configuration. Setting the
                // current value again does nothing beyond storing it.
                if (_active)
                {
                    if (!value)
                        Deactivate();
                }
                else if (value)
                {
                    _license = Invocation.InsertSetter(typeof (AwnHistoryClient), this);
                    StartProcessing();
                }

                // Stored after the work, so if StartProcessing throws, the flag keeps its old
                // value.
                _active = value;
			}
		}

		/// <summary>
		/// IP address of network manager, leave empty to use broadcasts
		/// </summary>
		[Browsable(true)]
		[Category("Behavior")]
		[Description("IP address of network manager, leave empty to use broadcasts")]
		public string Address
		{
			get => _address;
			set => _address = value;
		}

        /// <summary>
        /// path and filename of configuration file
        /// </summary>
        [Browsable(true)]
        [Category("Behavior")]
        [Description("path and filename of configuration file")]
        public string ConfigFile
        {
			get => _configuration.GetConfigFile();
			set => _configuration.SetConfigFile(value);
		}

		/// <summary>
		/// clear list before query is started
		/// </summary>
		[Browsable(true)]
        [Category("Behavior")]
        [DefaultValue(false)]
        [Description("clear list before query is started")]
        public bool DeleteOnQuery
        {
			get => _deleteOnQuery;
			set => _deleteOnQuery = value;
		}

		/// <summary>
		/// AwnHistoryDisplayAdapter used for visualization
		/// </summary>
		[Browsable(true)]
        [Category("Appearance")]
        [Description("AwnHistoryDisplayAdapter used for visualization")]
        public IHistoryDisplayAdapter DisplayAdapter
        {
			get => _displayAdapter;
			set
            {
                // Clearing the adapter first detaches the result list from the old adapter, so it
                // no longer shows this list.
                if (value == null)
                {
                    if (_displayAdapter != null)
                        _displayAdapter.SetList(null);
                    _displayAdapter = null;
                }
                else
                {
                    _displayAdapter = value;
                    // The new adapter gets the configured data location before it receives the
                    // list.
                    _displayAdapter.OwnDLoc = _configuration.DLoc;

                    // The list is handed over under its lock so that a concurrent ProcessResult
                    // cannot change it during SetList.
                    bool lockTaken = false;
                    object syncRoot = _resultList.SyncRoot;
                    try
                    {
                        Monitor.Enter(syncRoot, ref lockTaken);
                        _displayAdapter.SetList(_resultList);
                    }
                    finally { if (lockTaken) Monitor.Exit(syncRoot); }
                }
            }
        }

		/// <summary>
		/// Data location used by the result processor
		/// </summary>
		[Browsable(false)]
        public string DataLocation => _configuration.DLoc;

		/// <summary>
		/// asanetwork license string for private result services
		/// </summary>
		[Browsable(true)]
        [Category("asanetwork")]
        [DefaultValue("")]
        [Description("asanetwork license string for private result services")]
        public string License
		{
			get => _configuration.WriteSetter();
			set
            {
                // Keeps at most the first 20 characters; a 25-character string is stored as its
                // characters 0 to 19.
                if (value.Length > 20)
                    _configuration.InstantiateSetter(value.Substring(0, 20));
                else
                    _configuration.InstantiateSetter(value);
            }
        }

		/// <summary>
		/// Path used to save internal lists, if empty, IsolatedStorage is used
		/// </summary>
		[Browsable(true)]
        [Category("Behavior")]
        [DefaultValue("")]
        [Description("Path used to save internal lists, if empty, IsolatedStorage is used")]
        public string ListSaveDir
        {
			get => _listSaveDir;
			set => _listSaveDir = value;
		}

		/// <summary>
		/// Result list from last query, can't be set
		/// </summary>
		[Browsable(false)]
        public AwnSameRefCollection ResultList
        {
			get
            {
                // The lock is held only while the reference is read and is released when the
                // getter returns.
                bool lockTaken = false;
                object syncRoot = _resultList.SyncRoot;
                try
                {
                    Monitor.Enter(syncRoot, ref lockTaken);
                    return _resultList;
                }
                finally { if (lockTaken) Monitor.Exit(syncRoot); }
            }
        }

		/// <summary>
		/// The key used to sort the result list
		/// </summary>
		[Browsable(true)]
        [Category("Behavior")]
        [DefaultValue(default(AwnCollectionSortKey))]
        [Description("The key used to sort the result list")]
        public AwnCollectionSortKey SortKey
        {
			get
            {
                // Sort key reads and writes take the list lock so they do not interleave with
                // ProcessResult or Clear.
                bool lockTaken = false;
                object syncRoot = _resultList.SyncRoot;
                try
                {
                    Monitor.Enter(syncRoot, ref lockTaken);
                    return _resultList.SortKey;
                }
                finally { if (lockTaken) Monitor.Exit(syncRoot); }
            }
			set
			{
				bool lockTaken = false;
                object syncRoot = _resultList.SyncRoot;
                try
                {
                    Monitor.Enter(syncRoot, ref lockTaken);
                    _resultList.SortKey = value;
                }
                finally { if (lockTaken) Monitor.Exit(syncRoot); }
            }
        }

		/// <summary>
		/// Context used to synchronize events
		/// </summary>
        [Browsable(false)]
        [ReadOnly(true)]
        [Description("Context used to synchronize events")]
        public SynchronizationContext SynchronizationContext
        {
			get => _synchronizationContext;
			set => _synchronizationContext = value;
		}

		/// <summary>
		/// The directory used to save the result data
		/// </summary>
		[Browsable(true)]
        [Category("Behavior")]
        [Description("The directory used to save the result data")]
        public string TempDir
        {
			get => _configuration.GetTempDir();
			set => _configuration.SetTempDir(value);
		}

		/// <summary>
		/// query timeout in ms
		/// </summary>
		[Browsable(true)]
        [Category("asanetwork")]
        [DefaultValue(5000)]
        [Description("query timeout in ms")]
        public int Timeout
        {
			get => _timeout;
			set => _timeout = value;
		}

		/// <summary>
		/// Use AwnMemory objects instead of AwnFile object if true
		/// </summary>
		[Browsable(true)]
        [Category("Behavior")]
        [DefaultValue(false)]
        [Description("Use AwnMemory objects instead of AwnFile object if true")]
        public bool UseAwnMemoryObjects
        {
			get => _configuration.GetUseAwnMemoryObjects();
			set => _configuration.SetUseAwnMemoryObjects(value);
		}

		/// <summary>
		/// the reference used for the result query
		/// </summary>
		[Browsable(true)]
        [Category("Behavior")]
        [DefaultValue(AwnReferenceId.AsaResultTime)]
        [Description("the reference used for the result query")]
        public AwnReferenceId UsedReference
        {
			get => _usedReference;
			set
			{
				// Only the three result references are accepted; any other value is stored as
				// AsaResultTime without an error.
				if (value == AwnReferenceId.AsaResultTime 
					|| value == AwnReferenceId.AsaResultRefTicket 
					|| value == AwnReferenceId.AsaResultMachine)
				{
					_usedReference = value;
				}
				else
				{
					_usedReference = AwnReferenceId.AsaResultTime;
				}
			}
        }
		#endregion

		#region Public Methods
        /// <summary>
        /// Starts second stage in the initialization process
        /// </summary>
		public void BeginInit()
        {
            // While set, the Active setter only records the value instead of starting or stopping.
            _initializing = true;
        }

        /// <summary>
        /// Finishes the initialization and starts processing
        /// if the control was activated
        /// </summary>
		public void EndInit()
		{
			// Cleared before the checks so that later Active changes act normally.
			_initializing = false;
			if (DesignMode)
				return;

			// Applies an activation that was requested while initializing; _license is not fetched
			// on this path.
			if (_active)
			{
				StartProcessing();
			}
		}

		/// <summary>
		/// Cancels current query. It may need some seconds until cancel takes affect
		/// </summary>
		public void AbortQuery()
		{
			// Only sets a flag; the query stops when the next data item, timer expiry or
			// NextService call checks it, which can take up to the timeout.
			if (_queryRunning)
				_abortRequested = true;
		}

		/// <summary>
		/// Clears the result list and notifies listeners
		/// </summary>
		public void ClearList()
		{
            ClearResults();
		}

		/// <summary>
		/// Delete entry from ResultList, optionally delete the history entry from the server as well
		/// </summary>
		/// <param name="index">zero based index in list</param>
		/// <param name="onserver">true: delete history entry on server</param>
		public void DeleteResult(int index, bool onserver)
        {
            IAwnSend result;
            bool lockTaken = false;
            object syncRoot = _resultList.SyncRoot;
            
            try
            {
                Monitor.Enter(syncRoot, ref lockTaken);
				// The item is taken before removal because it is reused below as the server delete
				// request.
				result = _resultList[index];
				// Set on the list before RemoveAt and left true afterwards.
				_resultList.DeleteFileOnRemove = true;
				_resultList.RemoveAt(index);
            }
			finally { if (lockTaken) Monitor.Exit(syncRoot); }

			// Raised after the lock is released so that handlers can read the list without
			// blocking.
			NotifyDataChanged();

			if (!onserver)
				return;

			// The rule is found by the device id in the removed item's header; without a matching
			// rule only the local removal happens.
			Rule rule = _configuration.FindRule(result.Header.DId);
			if (rule == null)
				return;

			// The removed item becomes a request with operation AsaResult and empty data, sent
			// through the rule's service, which is activated with login only for this send and
			// then deactivated.
			_configuration.VerifySetter(rule, AwnRepeat.NeverAccepted);
			result.Operation = AwnOperation.AsaResult;
			result.Data = AwnFactory.CreateAwnData(string.Empty);
			rule.Service.LoginOnActive = true;
			rule.Service.Active = true;
			rule.Service.Send(result);
			rule.Service.Active = false;
		}

		/// <summary>
		/// Start server query
		/// </summary>
		public void QueryResult(string deviceId, string referenceValue, AwnDateTime dateTime)
        {
            // With DeleteOnQuery the list is cleared here without raising DataChanged; the first
            // processed item raises it later.
            if (DeleteOnQuery)
            {
                bool lockTaken = false;
                object syncRoot = _resultList.SyncRoot;
                try
                {
                    Monitor.Enter(syncRoot, ref lockTaken);
                    _resultList.Clear();
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(syncRoot);
                }
            }

            // Resetting _resultCount to 0 also clears a -1 left by an earlier timeout, which would
            // otherwise end the new query at once in NextService.
            _abortRequested = false;
            _resultCount = 0;
            _deviceId = deviceId;
            _queryValue = referenceValue;
            _queryDate = dateTime;
            StartQuery();
        }
		#endregion

		#region Protected Methods
		protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
				try
				{
					if (disposing)
					{
						// Going through the property saves the column widths when the control was
						// active.
						if (Active)
							Active = false;

						lock (_resultList.SyncRoot)
                        {
                            _resultList.Clear();
                        }

						// The timer is disposed only on the explicit Dispose path; a finalizer
						// call only marks the object disposed.
						_timer.Dispose();
					}

					_disposed = true;
				}
				finally
				{
					base.Dispose(disposing);
				}
            }
        }
		#endregion

		#region Internals
		private void ShowMessage(IAwnMessage message)
        {
            // When any handler is subscribed, the message goes only to the handlers and no message
            // box appears.
            if (MessageEvent != null)
            {
                MessageEvent(this, new AwnClientMessageEventArgs(message));
                return;
            }

            string caption;
            uint flags;

            // The flags are Win32 MessageBox styles: 16 is the error icon, 48 the warning icon and
            // 64 the information icon.
            switch (message.Severity)
            {
                case AwnMessageSeverity.Error:
                    caption = Initializer.PublishListener(2436);
                    flags = 16;
                    break;

                case AwnMessageSeverity.Fatal:
                    caption = Initializer.PublishListener(2450);
                    flags = 16;
                    break;

                case AwnMessageSeverity.Warning:
                    caption = Initializer.PublishListener(2476);
                    flags = 48;
                    break;

                default:
                    caption = Initializer.PublishListener(2494);
                    flags = 64;
                    break;
            }

            // On platforms other than Windows NT the message is dropped when there are no
            // handlers.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return;

            // 4096 adds the system-modal style; a window handle of 0 gives the box no owner.
            flags |= 4096;
			string text = caption + Initializer.PublishListener(2512) + message.Number.ToString(CultureInfo.InvariantCulture) + Initializer.PublishListener(2534) + message.Text;
            MessageBox(0, text, caption, flags);
        }

		[DllImport("user32.dll", EntryPoint = "MessageBoxW", SetLastError = true, CharSet = CharSet.Auto)]
		private static extern int MessageBox(int hWnd, string text, string caption, uint type);

		private void ClearResults()
        {
            bool lockTaken = false;
            object syncRoot = _resultList.SyncRoot;

            try
            {
                Monitor.Enter(syncRoot, ref lockTaken);
                _resultList.Clear();
            }
            finally { if (lockTaken) Monitor.Exit(syncRoot); }

            // Listeners are notified only after the lock is released.
            NotifyDataChanged();
        }

		private void Deactivate()
		{
			SaveColumnWidths();
		}

		private void StartProcessing()
		{
			// The configuration must be loaded first, because LoadColumnWidths and the adapter
			// both use its DLoc.
			_configuration.LoadConfig(false, SynchronizationContext);

			LoadColumnWidths();

			if (_displayAdapter != null)
				_displayAdapter.OwnDLoc = _configuration.DLoc;
		}

		private void QueryNextService()
        {
            // Stop the timer first so it cannot fire while the next service is being set up. A due
            // time of Infinite disables the timer, and NextService starts it again only if a service is found.
            _timer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            // Cleared before NextService, which sets it again only if it attaches another service.
            _queryRunning = false;

            // NextService already armed the timer; this arms it again with the same timeout.
            if (NextService())
                _timer.Change(Timeout, System.Threading.Timeout.Infinite);
            else
                RaiseQueryEnded(_resultCount);
        }

		public AwnHistoryClient()
        {
            // Null on threads without a context, and then QueryEnded is raised directly on the
            // thread that ends the query.
            SynchronizationContext = SynchronizationContext.Current;
            Address = string.Empty;
            _timeout = 5000;
            _usedReference = AwnReferenceId.AsaResultTime;
            _configuration = new ClientConfiguration();
            // Starts with an empty license string in the configuration.
            _configuration.InstantiateSetter(string.Empty);
            // UseDateAsKey is also set again after every processed item in ProcessResult.
            _resultList = new AwnSameRefCollection { UseDateAsKey = true };
            // Created disabled; NextService arms it only once a service is active.
            _timer = new Timer(OnTimerElapsed, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        }

		private void ReadColumnWidths(Stream stream)
        {
            try
            {
                using (StreamReader reader = new StreamReader(stream))
                {
                    // The format is a count line followed by one width per line, for example "3",
                    // "100", "80", "120", which gives [100, 80, 120].
                    string line = reader.ReadLine();
                    if (string.IsNullOrEmpty(line))
                        return;

                    int count = int.Parse(line, CultureInfo.InvariantCulture);
                    // Counts outside 1 to 9 leave the grid widths unchanged.
                    if (count <= 0 || count >= 10)
                        return;

                    int[] widths = new int[count];
                    for (int index = 0; index < count; index++)
                    {
                        string value = reader.ReadLine();
                        // If the file ends early, the remaining entries stay 0.
                        if (value != null)
                            widths[index] = int.Parse(value, CultureInfo.InvariantCulture);
                    }

                    // Widths are parsed even when no adapter is set, and are then discarded.
                    if (_displayAdapter == null)
                        return;

                    IGridAdapter grid = _displayAdapter as IGridAdapter;
                    if (grid != null)
                        grid.ColumnWidths = widths;
                }
            }
            catch (IOException)
            {
            }
        }

		private void LoadColumnWidths()
        {
            // A set ListSaveDir takes precedence; otherwise the file lives in per-user, per-domain
            // isolated storage under the DLoc directory.
            if (!string.IsNullOrEmpty(ListSaveDir))
            {
                string fileName = ListSaveDir + Initializer.PublishListener(2540);
                try
                {
                    using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read,
                        FileShare.None, 8192))
                    {
                        ReadColumnWidths(stream);
                    }
                }
                catch (FileNotFoundException)
                {
                }
            }
            else
            {
                using IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForDomain();
                // Same file name as the one SaveColumnWidths writes into the store.
                string fileName = _configuration.DLoc + Initializer.PublishListener(2540);
                try
                {
                    using (Stream stream = new IsolatedStorageFileStream(fileName, FileMode.Open, store))
                    {
                        ReadColumnWidths(stream);
                    }
                }
                catch (FileNotFoundException)
                {
                }
                catch (DirectoryNotFoundException)
                {
                }
                catch (IsolatedStorageException)
                {
                }
            }
        }

		private void RaiseConnect()
        {
            ConnectEvent?.Invoke(this, EventArgs.Empty);
        }

		private void NotifyDataChanged()
        {
            // Raised synchronously on the calling thread, which can be a service or timer thread
            // during a query.
            DataChangedEvent?.Invoke(this, EventArgs.Empty);

            if (_displayAdapter == null)
                return;

            // Only adapters that implement IGridAdapter are refreshed.
            IGridAdapter grid = _displayAdapter as IGridAdapter;
            if (grid != null)
                grid.Refresh();
        }

		private void RaiseDisconnect()
        {
            DisconnectEvent?.Invoke(this, EventArgs.Empty);
        }

		private void RaiseQueryEnded(int count)
        {
            // Without a captured context the event runs on the thread that ended the query; with
            // one it is posted there asynchronously.
            if (SynchronizationContext == null)
                OnQueryEnded(count);
            else
                SynchronizationContext.Post(OnQueryEnded, count);
        }

		private void OnQueryEnded(object state)
        {
            // The state is the count boxed by RaiseQueryEnded.
            QueryEndedEvent?.Invoke(this, new AwnClientQueryEventArgs((int) state));
        }

		private void RaiseQueryRunning(int count)
        {
            QueryRunningEvent?.Invoke(this, new AwnClientQueryEventArgs(count));
        }

		private void ProcessResult(IAwnSend result)
        {
            // During a query the operation decides progress. AsaResult moves on without counting,
            // AsaError counts and moves on, and AsaStop counts, reports progress and moves on only
            // when aborting. For example, three AsaStop items followed by AsaResult leave the
            // count at 3 when the query moves on.
            if (_queryRunning)
            {
                switch (result.Operation)
                {
                    case AwnOperation.AsaResult:
                        QueryNextService();
                        break;

                    case AwnOperation.AsaError:
                        _resultCount++;
                        QueryNextService();
                        break;

                    case AwnOperation.AsaStop:
                        _resultCount++;
                        RaiseQueryRunning(_resultCount);
                        if (_abortRequested)
                            QueryNextService();
                        break;
                }
            }

            bool lockTaken = false;
            object syncRoot = _resultList.SyncRoot;
            try
            {
                Monitor.Enter(syncRoot, ref lockTaken);
                // Each item, including an end or error item and items arriving after the query
                // ended, is passed to the list's Process.
                _resultList.Process(result);
                // Restored after every Process call so that date keying stays in effect.
                _resultList.UseDateAsKey = true;
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncRoot);
                }
            }

            // The grid is refreshed here and again inside NotifyDataChanged.
            if (_displayAdapter != null)
            {
                IGridAdapter grid = _displayAdapter as IGridAdapter;
                if (grid != null)
                    grid.Refresh();
            }

            NotifyDataChanged();
        }

		private void OnServiceConnect(object sender, EventArgs e)
        {
            try
            {
                // Once the service has connected, it is asked for history by the chosen reference,
                // value and date with the fixed argument -5.
                _service.DoSimpleQuery(_usedReference, _queryValue, _queryDate, -5);
                RaiseConnect();
            }
            catch (Exception ex)
            {
                // Exceptions are traced and not rethrown, so they do not propagate into the
                // service's event raising.
                Trace.WriteLine(Initializer.PublishListener(2600) + ex);
            }
        }

		private void OnServiceDataWaiting(object sender, EventArgs e)
        {
            // The service that delivered the item is the one acknowledged below, even when
            // ProcessResult has moved on to the next service.
            AwnService service = _service;
            try
            {
                // Receive is called on the current service field, which is the one captured above
                // at this point.
                IAwnSend result = _service.Receive(false);
                // Stopping and then re-arming the timer gives every received item a fresh timeout
                // window, and this happens only while the query is still running.
                _timer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                if (_queryRunning)
                    _timer.Change(Timeout, System.Threading.Timeout.Infinite);

                AwnReferenceId reference = result.Reference.Id;
                // Items with other references are ignored but are still acknowledged below.
                if (reference == AwnReferenceId.AsaResultTime
                    || reference == AwnReferenceId.AsaResultRefTicket
                    || reference == AwnReferenceId.AsaResultMachine)
                {
                    ProcessResult(result);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(Initializer.PublishListener(2704) + ex);
            }

            // On abort the item is acknowledged with NeverAccepted and the query moves on;
            // otherwise it is acknowledged with OnlyError.
            if (_abortRequested && _queryRunning)
            {
                service.SayReady(AwnRepeat.NeverAccepted, new AwnDateTime(), false);
                QueryNextService();
            }
            else
            {
                service.SayReady(AwnRepeat.OnlyError, new AwnDateTime(), false);
            }
        }

		private void OnServiceDisconnect(object sender, EventArgs e)
        {
            try
            {
                RaiseDisconnect();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(Initializer.PublishListener(2816) + ex);
            }
        }

		private void OnServiceMessageWaiting(object sender, EventArgs e)
        {
            try
            {
                // Reads the message from the sender, so messages from any service these handlers
                // were attached to are shown.
                AwnService service = sender as AwnService;
                if (service == null)
                    return;

                IAwnMessage message = service.Message;
                if (message != null)
                    ShowMessage(message);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(Initializer.PublishListener(2926) + ex);
            }
        }

		private void WriteColumnWidths(Stream stream)
        {
			using (StreamWriter writer = new StreamWriter(stream))
            {
                // FileMode.Create has already truncated the file, so with no grid or null widths
                // it stays empty, and ReadColumnWidths returns at the empty first line.
                if (_displayAdapter != null)
                {
                    IGridAdapter grid = _displayAdapter as IGridAdapter;
                    if (grid == null)
                        return;

                    int[] widths = grid.ColumnWidths;
                    if (widths == null)
                        return;

                    // Writes the format ReadColumnWidths expects: the count, then one width per
                    // line.
                    writer.WriteLine(widths.Length.ToString(CultureInfo.InvariantCulture));
                    for (int index = 0; index < widths.Length; index++)
                        writer.WriteLine(widths[index].ToString(CultureInfo.InvariantCulture));
                }
			}
        }

		private void SaveColumnWidths()
        {
            // Uses the same file location rules as LoadColumnWidths; IO errors here are not
            // caught.
            if (!string.IsNullOrEmpty(ListSaveDir))
            {
                FileStream stream = new FileStream(ListSaveDir + Initializer.PublishListener(2540), FileMode.Create, FileAccess.Write,
                    FileShare.None, 8192);
                try
                {
                    WriteColumnWidths(stream);
                }
                finally
                {
                    stream?.Dispose();
                }
            }
            else
            {
                using IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForDomain();
                // The DLoc directory is created in the store if it is missing, because creating
                // the file needs it.
                if (store.GetDirectoryNames(_configuration.DLoc).Length == 0)
                    store.CreateDirectory(_configuration.DLoc);

                Stream stream = new IsolatedStorageFileStream(_configuration.DLoc + Initializer.PublishListener(2540), FileMode.Create, store);
                try
                {
                    WriteColumnWidths(stream);
                }
                finally
                {
                    stream?.Dispose();
                }
            }
        }

		private void StartQuery()
        {
            // -1 makes the first NextService call start at index 0, and skips the detach step
            // because no service was attached yet. A query that finds no service ends at once.
            _serviceIndex = -1;
            if (!NextService())
                RaiseQueryEnded(_resultCount);
        }

		private bool NextService()
        {
            // Filtering is off when the device id is empty or equals one fixed text; then every
            // usable rule is queried.
            bool filterByDevice = !string.IsNullOrEmpty(_deviceId)
                && _deviceId != Initializer.PublishListener(3044);

            // Detaches the handlers and deactivates the previous service, so events from it no
            // longer reach this client.
            if (_serviceIndex >= 0 && _serviceIndex < _configuration.GetRules().Count)
            {
                Rule previous = _configuration.GetRules()[_serviceIndex] as Rule;
                if (previous != null)
                {
                    previous.Service.ConnectEvent -= OnServiceConnect;
                    previous.Service.DataWaitingEvent -= OnServiceDataWaiting;
                    previous.Service.DisconnectEvent -= OnServiceDisconnect;
                    previous.Service.MessageWaitingEvent -= OnServiceMessageWaiting;
                    previous.Service.Active = false;
                }
            }

            // A timeout marker or an abort ends the whole query here instead of trying later
            // rules.
            if (_resultCount == -1 || _abortRequested)
            {
                _serviceIndex = 9999;
                return false;
            }

            // Scanning starts after the previous rule; with previous index 2 and five rules it
            // checks 3 and 4.
            _serviceIndex++;

            for (int index = _serviceIndex; index < _configuration.GetRules().Count; index++)
            {
                Rule rule = _configuration.GetRules()[index] as Rule;
                // Rules whose GetExpressionType() is 0 are skipped. When filtering, only services
                // whose DId matches the requested device are queried.
                if (rule == null || rule.GetExpressionType() == 0)
                    continue;

                if (filterByDevice && rule.Service.DId != _deviceId)
                    continue;

                // The handlers are attached before the service is activated, so its connect event
                // reaches OnServiceConnect.
                _configuration.PrepareService(rule, AwnRepeat.NeverAccepted);
                rule.Service.ConnectEvent += OnServiceConnect;
                rule.Service.DisconnectEvent += OnServiceDisconnect;
                rule.Service.DataWaitingEvent += OnServiceDataWaiting;
                rule.Service.MessageWaitingEvent += OnServiceMessageWaiting;
                rule.Service.LoginOnActive = true;
                // A set Address overrides the service address; empty keeps the configured one.
                if (!string.IsNullOrEmpty(Address))
                    rule.Service.Address = Address;
                rule.Service.Active = true;

                // Timer armed for the connect and first reply; OnServiceDataWaiting re-arms it for
                // each item.
                _timer.Change(Timeout, System.Threading.Timeout.Infinite);
                _serviceIndex = index;
                _queryRunning = true;
                _service = rule.Service;
                return true;
            }

            // No matching rule is left, so the index is set to the finished marker.
            _serviceIndex = 9999;
            return false;
        }

		private void OnTimerElapsed(object state)
        {
            // A fire that arrives after the query moved on is ignored.
            if (!_queryRunning)
                return;

            // A timeout without abort sets the count to -1, which makes NextService end the query.
            // For example, a service silent for 5000 ms ends the query and QueryEnded reports -1.
            if (!_abortRequested)
                _resultCount = -1;

            QueryNextService();
        }

		~AwnHistoryClient()
		{
			// Only the unmanaged-safe part runs here: no deactivation, list clearing or timer
			// disposal.
			Dispose(false);
		}
		#endregion
    }
}
