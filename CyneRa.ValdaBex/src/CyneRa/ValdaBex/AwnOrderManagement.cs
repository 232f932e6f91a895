/*
 * Wraps a network map that tracks stations and master/slave role, and an order state handler that
 * keeps the order lists and state files, in one designer component whose own events re-raise
 * theirs. Setting Active starts or stops both under a lock, and between BeginInit and EndInit it
 * only stores the flag. Starting checks the license, loads state files, starts the network,
 * applies the role and configures the handler. When the map reports a disconnect, the service
 * stops and a one-shot timer retries the start, posted to the captured SynchronizationContext when
 * there is one. Errors and network messages go to subscribers, or on Windows NT to a message box
 * when no subscriber takes them.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using ValdaBex.Net.Dictionaries;
using ValdaBex.Net.Expressions;
using ValdaBex.Net.Serialization;
using CyneRa.AwnCollection;
using CyneRa.AwnCore;
using CyneRa.AwnCore.Interfaces;
using CyneRa.Candidates;

namespace CyneRa.ValdaBex
{
	public sealed class AwnOrderManagement : Component, ISupportInitialize
	{
		/// <summary>
		/// 900000 ms is 15 minutes. CheckLicense uses it as a one-shot delay, after which StopDemo
		/// reports a limitation and stops the service.
		/// </summary>
		private const int DemoTimerInterval = 900000;

		/// <summary>
		/// Only the Active setter and Reconnect lock this, so a caller toggling Active and a
		/// timer-driven restart do not interleave StartService and StopService.
		/// </summary>
		private readonly object syncRoot = new object();

		private bool active;

		private Map networkMap;

		private ValdaBexDebugLevel debugLevel;

		private System.Timers.Timer demoTimer;

		private bool disposed;

		private AwnOrdersCollection foreignOrders;

		private string info;

		private bool initializing;

		private Wrapper licenseWrapper;

		/// <summary>
		/// Holds the last message passed to ReceiveMessage until the Message getter hands it out; a
		/// newer message replaces an unread one.
		/// </summary>
		private IAwnMessage pendingMessage;

		/// <summary>
		/// Set by the Message getter so ShowMessage can tell whether a MessageWaitingEvent handler
		/// read the message.
		/// </summary>
		private bool messageRead;

		private AwnOrdersCollection orders;

		private OrderStateHandler stateHandler;

		private System.Timers.Timer reconnectTimer;

		private string sharedMasterDLoc;

		private bool sharedStateFiles;

		private SynchronizationContext synchronizationContext;

		private readonly Assembly assembly;

		[DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Auto, SetLastError = true)]
		private static extern int MessageBox(int hWnd, string text, string caption, uint type);

		public event AwnBeforeDeleteOrderEventHandler BeforeDeleteOrderEvent;

		public event AwnOrderStateEventHandler BeforeAbortOrderEvent;

		public event AwnFileEventHandler ConfigReceivedEvent;

		public event EventHandler ConnectEvent;

		public event EventHandler DisconnectEvent;

		public event ValdaBexErrorEventHandler ErrorEvent;

		public event EventHandler ForeignOrderListChangedEvent;

		public event ValdaBexLogMessageEventHandler LogMessageEvent;

		public event AwnMasterEventHandler MasterChangedEvent;

		public event EventHandler MasterEvent;

		public event EventHandler MessageWaitingEvent;

		public event AwnOrderStateEventHandler OrderItemAbortedEvent;

		public event AwnOrderStateEventHandler OrderItemActivatedEvent;

		public event AwnOrderStateEventHandler OrderItemFinishedEvent;

		public event AwnOrderStateEventHandler OrderItemInterruptedEvent;

		public event AwnOrderStateEventHandler OrderItemUnfinishedEvent;

		public event AwnOrderStateEventHandler OrderItemUpdatedEvent;

		public event AwnOrderStateEventHandler OrderItemUpdatedOnSlaveEvent;

		public event EventHandler OrderListChangedEvent;

		public event EventHandler SlaveEvent;

		public event AwnStationCountChangedEventHandler StationCountChangedEvent;

		public event AwnVehicleEventHandler VehicleUpdatedEvent;

		[ReadOnly(true)]
		public string About
		{
			// The suffix depends on the license wrapper's state, which Active assigns when it
			// starts the service; before that the wrapper is null and the first branch applies.
			get
			{
				string licenseInfo;
				if (licenseWrapper == null)
				{
					licenseInfo = ProcessInitializerCandidate.ResolveFactory(11108);
				}
				else if (licenseWrapper.RestartProcess())
				{
					licenseInfo = ProcessInitializerCandidate.ResolveFactory(11074) + licenseWrapper.SortProcess();
				}
				else if (licenseWrapper.InterruptProcess() > 0 && !licenseWrapper.VerifyProcess())
				{
					licenseInfo = ProcessInitializerCandidate.ResolveFactory(10980) + licenseWrapper.InterruptProcess().ToString(CultureInfo.InvariantCulture) + ProcessInitializerCandidate.ResolveFactory(11018);
				}
				else
				{
					licenseInfo = ProcessInitializerCandidate.ResolveFactory(11042);
				}
				Assembly executingAssembly = Assembly.GetExecutingAssembly();
				return executingAssembly.GetName().Name + ProcessInitializerCandidate.ResolveFactory(11184) + executingAssembly.GetName().Version?.ToString() + licenseInfo;
			}
		}

		[Category("Behavior")]
		[Description("Activate (start) or deactivate (stop) control")]
		[DefaultValue(false)]
		public bool Active
		{
			get
			{
				return active;
			}
			set
			{
				// In design mode, or between BeginInit and EndInit, only the flag is stored and
				// nothing starts or stops; EndInit starts the service later if the flag is true.
				if (DesignMode || initializing)
				{
					active = value;
					return;
				}
				lock (syncRoot)
				{
					bool wasActive = active;
					// Assigning the current value is a no-op, so setting true twice does not
					// restart the service.
					if (wasActive == value)
					{
						return;
					}
					active = value;
					if (wasActive)
					{
						StopService();
					}
					else
					{
						// The wrapper is fetched again on every start through this setter, before
						// StartService passes it to CheckLicense.
						licenseWrapper = Bridge.ReadProcess(typeof(AwnOrderManagement), this);
						StartService();
					}
				}
			}
		}

		[Description("IP address of network manager, leave empty to use broadcasts")]
		[Category("Behavior")]
		public string Address
		{
			get
			{
				return networkMap.GetAddress();
			}
			set
			{
				networkMap.SetAddress(value);
			}
		}

		[Browsable(false)]
		[ReadOnly(true)]
		internal Assembly ComponentAssembly
		{
			get
			{
				return assembly;
			}
		}

		[Category("Behavior")]
		[DefaultValue(ValdaBexDebugLevel.OnlyErrors)]
		[Description("Debug level for tracing messages")]
		public ValdaBexDebugLevel DebugLevel
		{
			get
			{
				return debugLevel;
			}
			set
			{
				debugLevel = value;
				// Only ValdaBexDebugLevel.All turns on the state handler's debug mode; any other
				// level turns it off.
				stateHandler.SetDebug(value == ValdaBexDebugLevel.All);
			}
		}

		[Category("asanetwork")]
		[Description("DId of order service")]
		public string DId
		{
			get
			{
				return networkMap.GetDId();
			}
			set
			{
				// Values longer than 20 characters keep their first 20; a 25-character DId is
				// stored as its first 20 characters, and null is passed through unchanged.
				if (value != null && value.Length > 20)
				{
					networkMap.SetDId(value.Substring(0, 20));
					return;
				}
				networkMap.SetDId(value);
			}
		}

		[Category("asanetwork")]
		[Description("DLoc of order service")]
		public string DLoc
		{
			get
			{
				return networkMap.GetDLoc();
			}
			set
			{
				if (value != null && value.Length > 20)
				{
					networkMap.SetDLoc(value.Substring(0, 20));
				}
				else
				{
					networkMap.SetDLoc(value);
				}
				// Info is rebuilt from the stored DLoc after truncation, so it shows at most 20
				// characters of it; a later Info assignment replaces this text.
				info = ProcessInitializerCandidate.ResolveFactory(11208) + networkMap.GetDLoc();
			}
		}

		[Browsable(false)]
		[ReadOnly(true)]
		public AwnOrdersCollection ForeignOrders
		{
			get
			{
				return foreignOrders;
			}
		}

		[Description("asanetwork service information")]
		[Category("asanetwork")]
		public string Info
		{
			get
			{
				return info;
			}
			set
			{
				info = value;
			}
		}

		[Description("asanetwork license string for customer order service")]
		[Category("asanetwork")]
		public string License
		{
			get
			{
				return networkMap.GetLicenseText();
			}
			set
			{
				// The license text is capped at 40 characters, and shorter values or null are
				// passed through unchanged.
				if (value != null && value.Length > 40)
				{
					networkMap.SetLicenseText(value.Substring(0, 40));
					return;
				}
				networkMap.SetLicenseText(value);
			}
		}

		[Browsable(false)]
		[ReadOnly(true)]
		public IAwnMessage Message
		{
			get
			{
				// Reading marks the message as read even when none is pending. It also clears the
				// pending message, so a second read returns null.
				messageRead = true;
				if (pendingMessage != null)
				{
					IAwnMessage message = pendingMessage;
					pendingMessage = null;
					return message;
				}
				return null;
			}
		}

		[DefaultValue(ValdaBexMode.Auto)]
		[Category("asanetwork")]
		[Description("asanetwork configuration of the AwnOrderManagement object")]
		public ValdaBexMode Mode
		{
			get
			{
				return networkMap.GetMode();
			}
			set
			{
				networkMap.SetMode(value);
			}
		}

		[Browsable(false)]
		[ReadOnly(true)]
		public AwnOrdersCollection Orders
		{
			get
			{
				return orders;
			}
		}

		[ReadOnly(true)]
		[Browsable(false)]
		public AwnSendCollection QueryResults
		{
			get
			{
				return stateHandler.GetQueryResults();
			}
		}

		[Category("Behavior")]
		[Description("Directory to save an order state file. If empty, IsolatedStorage is used")]
		public string SaveDirectory
		{
			get
			{
				return stateHandler.GetSaveDirectory();
			}
			set
			{
				stateHandler.SetSaveDirectory(value);
			}
		}

		[Category("asanetwork")]
		[Description("The service location for the master station")]
		public string SharedMasterDLoc
		{
			get
			{
				return sharedMasterDLoc;
			}
			set
			{
				// Capped at 20 characters like DId and DLoc. When it is still empty, StartService
				// fills it from the map's DLoc.
				if (value != null && value.Length > 20)
				{
					sharedMasterDLoc = value.Substring(0, 20);
					return;
				}
				sharedMasterDLoc = value;
			}
		}

		[Category("Behavior")]
		[Description("If true, use a shared, common network directory for the state file.")]
		public bool SharedStateFiles
		{
			get
			{
				return sharedStateFiles;
			}
			set
			{
				sharedStateFiles = value;
			}
		}

		[Browsable(false)]
		[ReadOnly(true)]
		public int StationCount
		{
			get
			{
				return networkMap.GetStationCount();
			}
		}

		[Browsable(false)]
		[ReadOnly(true)]
		public string[] Stations
		{
			get
			{
				return networkMap.GetStations();
			}
		}

		[Browsable(false)]
		[ReadOnly(true)]
		[Description("Context used to synchronize events")]
		public SynchronizationContext SynchronizationContext
		{
			get
			{
				return synchronizationContext;
			}
			set
			{
				// The context can change only while inactive, because the timer callbacks read it
				// when they fire.
				if (active)
				{
					throw new InvalidOperationException(ProcessInitializerCandidate.ResolveFactory(11268));
				}
				synchronizationContext = value;
			}
		}

		public void BeginInit()
		{
			initializing = true;
		}

		public void EndInit()
		{
			initializing = false;
			// A start deferred during initialization happens here, outside the Active setter's
			// lock.
			if (!DesignMode && active)
			{
				StartService();
			}
		}

		public void DeleteOrder(string destroyId)
		{
			// Each public operation throws InvalidOperationException while the component is
			// inactive, before anything reaches the state handler.
			if (!active)
			{
				throw new InvalidOperationException(ProcessInitializerCandidate.ResolveFactory(4382));
			}
			stateHandler.RemoveOrder(destroyId);
		}

		public void GetConfig(bool useCache)
		{
			if (!active)
			{
				throw new InvalidOperationException(ProcessInitializerCandidate.ResolveFactory(11372));
			}
			stateHandler.RequestConfig(useCache);
		}

		public void Process(IAwnSend order)
		{
			if (!active)
			{
				throw new InvalidOperationException(ProcessInitializerCandidate.ResolveFactory(11454));
			}
			// The caller's header DId and DLoc are overwritten with this component's values before
			// dispatch.
			order.Header.DId = DId;
			order.Header.DLoc = DLoc;
			stateHandler.DispatchSend(order, false, false);
		}

		public void InternalProcess(IAwnSend order)
		{
			if (!active)
			{
				throw new InvalidOperationException(ProcessInitializerCandidate.ResolveFactory(11454));
			}
			order.Header.DId = DId;
			order.Header.DLoc = DLoc;
			// Same as Process, except both dispatch flags are true instead of false.
			stateHandler.DispatchSend(order, true, true);
		}

		public void SendOrderItems(AwnOrderItemsCollection orderItemList, AwnOperation operation)
		{
			if (!active)
			{
				throw new InvalidOperationException(ProcessInitializerCandidate.ResolveFactory(4468));
			}
			stateHandler.SendItems(orderItemList, operation);
		}

		protected override void Dispose(bool disposing)
		{
			if (!disposed)
			{
				try
				{
					// Only explicit disposal stops a running service through the Active setter.
					// The finalizer path, where disposing is false, leaves the map and state
					// handler alone.
					if (disposing && Active)
					{
						Active = false;
					}
					disposed = true;
				}
				finally
				{
					base.Dispose(disposing);
				}
			}
		}

		~AwnOrderManagement()
		{
			Dispose(false);
		}

		internal void RaiseBeforeDeleteOrder(AwnBeforeDeleteOrderEventArgs e)
		{
			BeforeDeleteOrderEvent?.Invoke(this, e);
		}

		internal void RaiseConfigReceived(AwnFileEventArgs e)
		{
			ConfigReceivedEvent?.Invoke(this, e);
		}

		internal void RaiseConnected(EventArgs e)
		{
			ConnectEvent?.Invoke(this, e);
		}

		internal void OnDisconnected(object key)
		{
			// Only a disconnect reported for this component's own map stops the service and
			// schedules a reconnect; any other key only raises DisconnectEvent.
			if (key == networkMap)
			{
				StopService();
			}
			DisconnectEvent?.Invoke(this, EventArgs.Empty);
			if (key == networkMap && active)
			{
				// One-shot 3000 ms timer, because AutoReset is false. A reconnect is scheduled
				// only while active is still true, and Reconnect disposes the timer after it
				// fires.
				reconnectTimer = new System.Timers.Timer(3000.0);
				reconnectTimer.Elapsed += HandleReconnectTimerElapsed;
				reconnectTimer.AutoReset = false;
				reconnectTimer.Start();
			}
		}

		internal void ReportError(ValdaBexErrorEventArgs e)
		{
			// A subscriber replaces the message box entirely. On non-Windows NT platforms without
			// a subscriber, the error is not shown anywhere.
			ValdaBexErrorEventHandler handler = ErrorEvent;
			if (handler != null)
			{
				handler(this, e);
				return;
			}
			if (Environment.OSVersion.Platform == PlatformID.Win32NT)
			{
				string caption = ProcessInitializerCandidate.ResolveFactory(11532);
				// 4112 is 0x1010, the Win32 MessageBox flags MB_SYSTEMMODAL and MB_ICONHAND.
				uint type = 4112u;
				string text = e.Message + ProcessInitializerCandidate.ResolveFactory(3898) + e.Error.ToString() + ProcessInitializerCandidate.ResolveFactory(3906);
				// For network manager messages, the inner message text replaces the error code in
				// the box.
				if (e.Error == ValdaBexError.NetmanMessage)
				{
					text = e.Message + ProcessInitializerCandidate.ResolveFactory(11584) + e.InnerMessage.Text + ProcessInitializerCandidate.ResolveFactory(3906);
				}
				MessageBox(0, text, caption, type);
			}
		}

		internal void RaiseForeignOrderListChanged()
		{
			ForeignOrderListChangedEvent?.Invoke(this, EventArgs.Empty);
		}

		internal void RaiseOrderListChanged(EventArgs e)
		{
			OrderListChangedEvent?.Invoke(this, e);
		}

		internal void RaiseVehicleUpdated(AwnVehicleEventArgs e)
		{
			VehicleUpdatedEvent?.Invoke(this, e);
		}

		internal void ReceiveMessage(IAwnMessage msg)
		{
			pendingMessage = msg;
			// ShowMessage reads pendingMessage, so it must be assigned first.
			ShowMessage();
		}

		internal void WriteLogLine(string msg, ValdaBexDebugLevel logLevel)
		{
			// A line is dropped when its level comes after debugLevel in the enum's order, so
			// lowering DebugLevel silences the later levels.
			if (logLevel > debugLevel)
			{
				return;
			}
			string logLine = DateTime.Now.ToString(ProcessInitializerCandidate.ResolveFactory(11590), CultureInfo.InvariantCulture);
			// The line is the invariant-culture timestamp, then the managed thread id, a separator
			// and the message. It goes to LogMessageEvent when subscribed, otherwise to Trace.
			logLine = logLine + Thread.CurrentThread.ManagedThreadId.ToString(CultureInfo.InvariantCulture) + ProcessInitializerCandidate.ResolveFactory(3892) + msg;
			ValdaBexLogMessageEventHandler handler = LogMessageEvent;
			if (handler == null)
			{
				System.Diagnostics.Trace.WriteLine(logLine);
			}
			else
			{
				handler(this, new ValdaBexLogMessageEventArgs(logLine));
			}
		}

		/// <summary>
		/// On a role change the state handler runs ConfigureService and ActivateService again before
		/// subscribers are told the new role.
		/// </summary>
		private void HandleMaster(object sender, EventArgs e)
		{
			stateHandler.ConfigureService();
			stateHandler.ActivateService();
			MasterEvent?.Invoke(this, e);
		}

		private void HandleMasterChanged(object source, AwnMasterEventArgs e)
		{
			MasterChangedEvent?.Invoke(this, e);
		}

		private void HandleSlave(object sender, EventArgs e)
		{
			stateHandler.ConfigureService();
			stateHandler.ActivateService();
			SlaveEvent?.Invoke(this, e);
		}

		private void HandleStationCountChanged(object sender, AwnStationCountEventArgs e)
		{
			StationCountChangedEvent?.Invoke(this, e);
		}

		private bool CheckLicense()
		{
			// Returns true at once when RestartProcess reports true or VerifyProcess reports
			// false. Only the remaining case goes on to the DId prefix test.
			if (licenseWrapper.RestartProcess() || !licenseWrapper.VerifyProcess())
			{
				return true;
			}
			if (networkMap.GetDId().StartsWith(ProcessInitializerCandidate.ResolveFactory(11620)))
			{
				// The timer is created once and reused. Stopping it before Start makes every
				// successful start begin a full 15-minute interval again.
				if (demoTimer == null)
				{
					demoTimer = new System.Timers.Timer(DemoTimerInterval);
					demoTimer.Elapsed += HandleDemoTimerElapsed;
				}
				demoTimer.Stop();
				demoTimer.AutoReset = false;
				demoTimer.Start();
				LogInfo(ProcessInitializerCandidate.ResolveFactory(11748));
				return true;
			}
			// Returning false makes StartService return before any state file loads or the network
			// starts. The active flag stays true.
			ReportError(new ValdaBexErrorEventArgs(ValdaBexError.DemoLimitation, ProcessInitializerCandidate.ResolveFactory(11634), null));
			return false;
		}

		private void LogInfo(string message)
		{
			Log(message, ValdaBexDebugLevel.ErrorsAndMessages);
		}

		/// <summary>
		/// Every message through Log gets the same resolved prefix before WriteLogLine filters it
		/// by level.
		/// </summary>
		private void Log(string message, ValdaBexDebugLevel level)
		{
			WriteLogLine(ProcessInitializerCandidate.ResolveFactory(11836) + message, level);
		}

		private void HandleDemoTimerElapsed(object sender, ElapsedEventArgs e)
		{
			// Elapsed fires on a thread-pool thread. With a captured context, StopDemo is posted
			// to that context; without one it runs on the timer thread.
			if (synchronizationContext == null)
			{
				StopDemo(sender);
				return;
			}
			synchronizationContext.Post(StopDemo, sender);
		}

		private void StopDemo(object state)
		{
			// Stops the service without changing the active field, so Active still reads true
			// afterwards.
			ReportError(new ValdaBexErrorEventArgs(ValdaBexError.DemoLimitation, ProcessInitializerCandidate.ResolveFactory(11876), null));
			StopService();
		}

		/// <summary>
		/// Order matters: the state handler is told to stop before its state file is written and
		/// before the map is disabled, so no order traffic arrives after the state is saved. Both
		/// timers are stopped here so a pending demo stop or reconnect cannot fire on a stopped
		/// service.
		/// </summary>
		private void StopService()
		{
			stateHandler.DeactivateService();
			// With shared state files only the station for which IsMaster is true writes the state
			// file, so several stations sharing one directory do not overwrite each other.
			if (!sharedStateFiles || networkMap.IsMaster())
			{
				stateHandler.SaveStateFiles(true);
			}
			if (!networkMap.IsMonitor())
			{
				networkMap.AnnounceLeaving();
			}
			networkMap.StopNetworkService();
			demoTimer?.Stop();
			reconnectTimer?.Stop();
			Log(ProcessInitializerCandidate.ResolveFactory(11924), ValdaBexDebugLevel.OnlyErrors);
		}

		private void StartService()
		{
			Log(ProcessInitializerCandidate.ResolveFactory(12018), ValdaBexDebugLevel.OnlyErrors);
			Log(About, ValdaBexDebugLevel.OnlyErrors);
			// An empty SharedMasterDLoc takes the map's current DLoc at start, so later DLoc
			// changes do not update it.
			if (string.IsNullOrEmpty(sharedMasterDLoc))
			{
				sharedMasterDLoc = networkMap.GetDLoc();
			}
			if (!CheckLicense())
			{
				return;
			}
			// State files load before the network service starts. ConfigureService runs only after
			// ApplyRole, so it sees the applied role.
			stateHandler.LoadStateFiles();
			networkMap.StartNetworkService();
			networkMap.ApplyRole();
			stateHandler.ConfigureService();
			// ActivateService runs here only when IsUndecided is false; HandleMaster and HandleSlave run
			// the same pair once the role is known.
			if (!networkMap.IsUndecided())
			{
				stateHandler.ActivateService();
			}
		}

		/// <summary>
		/// Defaults the map to Normal DI and DO quality and a start value of 0, then wires map and
		/// state handler events to this component's handlers.
		/// </summary>
		public AwnOrderManagement()
		{
			// Captures the context of the constructing thread. On a thread without one this is
			// null, and the timer callbacks then run on timer threads.
			synchronizationContext = SynchronizationContext.Current;
			info = ProcessInitializerCandidate.ResolveFactory(11208);
			sharedMasterDLoc = string.Empty;
			sharedStateFiles = false;
			Map map = new Map(this);
			map.SetDLoc(ProcessInitializerCandidate.ResolveFactory(12110));
			map.SetDIQuality(AwnDIQuality.Normal);
			map.SetDOQuality(AwnDOQuality.Normal);
			map.SetPriority(0);
			networkMap = map;
			networkMap.BecameMaster += HandleMaster;
			networkMap.BecameSlave += HandleSlave;
			networkMap.MasterStationChanged += HandleMasterChanged;
			networkMap.StationCountChanged += HandleStationCountChanged;
			orders = new AwnOrdersCollection();
			foreignOrders = new AwnOrdersCollection();
			// The handler gets the same collections and map that Orders, ForeignOrders and the
			// station properties expose, so its changes show through them.
			stateHandler = new OrderStateHandler(this, orders, foreignOrders, networkMap);
			stateHandler.OrderStateChanged += HandleOrderState;
			stateHandler.OrderUpdatedOnSlave += HandleOrderUpdatedOnSlave;
			stateHandler.BeforeAbortOrder += HandleBeforeAbortOrder;
		}

		private void ShowMessage()
		{
			// Reset before the event so that a handler reading Message during the event suppresses
			// the message box.
			messageRead = false;
			MessageWaitingEvent?.Invoke(this, EventArgs.Empty);
			if (messageRead)
			{
				return;
			}
			string caption;
			uint type;
			// Error and Fault use flag 16 (MB_ICONERROR), Warning uses 48 (MB_ICONWARNING), and
			// every other severity uses 64 (MB_ICONINFORMATION), each with its own caption.
			switch (pendingMessage.Severity)
			{
			case AwnMessageSeverity.Error:
				caption = ProcessInitializerCandidate.ResolveFactory(12134);
				type = 16u;
				break;
			case AwnMessageSeverity.Fault:
				caption = ProcessInitializerCandidate.ResolveFactory(12148);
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
			if (Environment.OSVersion.Platform == PlatformID.Win32NT)
			{
				// OR-ing 4096 adds MB_SYSTEMMODAL, matching the flags used by ReportError.
				type |= 4096u;
				string text = caption + ProcessInitializerCandidate.ResolveFactory(12210) + pendingMessage.Number.ToString(CultureInfo.InvariantCulture) + ProcessInitializerCandidate.ResolveFactory(11584) + pendingMessage.Text;
				MessageBox(0, text, caption, type);
			}
		}

		private void OnOrderItemAborted(IAwnSend send, AwnOrderState orderState)
		{
			OrderItemAbortedEvent?.Invoke(this, new AwnOrderStateEventArgs(send, orderState));
		}

		private void OnOrderItemActivated(IAwnSend send, AwnOrderState orderState)
		{
			OrderItemActivatedEvent?.Invoke(this, new AwnOrderStateEventArgs(send, orderState));
		}

		private void OnOrderItemFinished(IAwnSend send, AwnOrderState orderState)
		{
			OrderItemFinishedEvent?.Invoke(this, new AwnOrderStateEventArgs(send, orderState));
		}

		private void OnOrderItemInterrupted(IAwnSend send, AwnOrderState orderState)
		{
			OrderItemInterruptedEvent?.Invoke(this, new AwnOrderStateEventArgs(send, orderState));
		}

		private void OnOrderItemUnfinished(IAwnSend send, AwnOrderState orderState)
		{
			OrderItemUnfinishedEvent?.Invoke(this, new AwnOrderStateEventArgs(send, orderState));
		}

		private void OnOrderItemUpdated(IAwnSend send, AwnOrderState orderState)
		{
			OrderItemUpdatedEvent?.Invoke(this, new AwnOrderStateEventArgs(send, orderState));
		}

		private void OnOrderItemUpdatedOnSlave(IAwnSend send, AwnOrderState orderState)
		{
			OrderItemUpdatedOnSlaveEvent?.Invoke(this, new AwnOrderStateEventArgs(send, orderState));
		}

		private void HandleOrderState(object sender, AwnOrderStateEventArgs e)
		{
			// New and Updated both raise OrderItemUpdatedEvent. A state not listed here raises no
			// event.
			switch (e.OrderState)
			{
			case AwnOrderState.New:
				OnOrderItemUpdated(e.Send, e.OrderState);
				break;
			case AwnOrderState.Unfinished:
				OnOrderItemUnfinished(e.Send, e.OrderState);
				break;
			case AwnOrderState.Activated:
				OnOrderItemActivated(e.Send, e.OrderState);
				break;
			case AwnOrderState.Finished:
				OnOrderItemFinished(e.Send, e.OrderState);
				break;
			case AwnOrderState.Interrupted:
				OnOrderItemInterrupted(e.Send, e.OrderState);
				break;
			case AwnOrderState.Aborted:
				OnOrderItemAborted(e.Send, e.OrderState);
				break;
			case AwnOrderState.Updated:
				OnOrderItemUpdated(e.Send, e.OrderState);
				break;
			}
		}

		private void HandleBeforeAbortOrder(object sender, AwnOrderStateEventArgs e)
		{
			BeforeAbortOrderEvent?.Invoke(this, e);
		}

		private void HandleOrderUpdatedOnSlave(object sender, AwnOrderStateEventArgs e)
		{
			OnOrderItemUpdatedOnSlave(e.Send, e.OrderState);
		}

		private void HandleReconnectTimerElapsed(object source, ElapsedEventArgs e)
		{
			// Same marshaling as the demo timer: Reconnect is posted to the captured context, or
			// runs directly on the timer thread when there is none.
			if (synchronizationContext == null)
			{
				Reconnect(source);
				return;
			}
			synchronizationContext.Post(Reconnect, source);
		}

		/// <summary>
		/// The timer is disposed and cleared before restarting, so a failed start can later create
		/// a new timer without leaking the old one. The restart takes the Active setter's lock and
		/// is skipped when Active was set to false after the timer fired.
		/// </summary>
		private void Reconnect(object source)
		{
			Log(ProcessInitializerCandidate.ResolveFactory(12232), ValdaBexDebugLevel.OnlyErrors);
			reconnectTimer.Stop();
			reconnectTimer.Close();
			reconnectTimer = null;
			lock (syncRoot)
			{
				if (active)
				{
					StartService();
				}
			}
		}
	}
}
