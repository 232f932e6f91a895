/*
 * Manages the order client's service connection, restores saved lists and state, ends the selected
 * order, runs the keep-alive echo and the query timer, and raises client events. The constructor
 * creates empty collections, with _OrderList first pointing at _OwnOrders, and a stopped query
 * timer. ActivateService loads configuration, prepares and wires the service, activates it, then
 * calls LoadLists to read grid state, vehicles and orders from a directory or isolated storage,
 * and saves again. EndSelectedOrder moves the selected order from Choice to a final state, raises
 * the matching event, sends it, clears the selection, saves and notifies listeners. Shared lists
 * are guarded by their SyncRoot objects.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Threading;
using AwnClient.Net.Specifications;

using CyneRa.AwnClient.Interface;

using CyneRa.AwnCollection;

using CyneRa.AwnCore;
using CyneRa.AwnCore.Exceptions;
using CyneRa.AwnCore.Interfaces;
using CyneRa.Identifiers;

namespace CyneRa.AwnClient
	{
	public sealed partial class AwnOrderClient
		{
		/// <summary>
		/// Disarms the timer before disposing it so no further ticks are scheduled; nulling the
		/// field lets StartEchoTimer create a new one, and the method does nothing when no timer
		/// exists.
		/// </summary>
		private void StopEchoTimer()
			{
			if (m_EchoTimer != null)
				{
				m_EchoTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
				m_EchoTimer.Dispose();
				m_EchoTimer = null;
				}
			}

		/// <summary>
		/// Ends the selected order with a final state, or with no index selected in single-order
		/// mode falls back to the stored reference; throws if the client is inactive.
		/// </summary>
		private void EndSelectedOrder(AwnOrderState state, AwnResult result, String resultText, String argument, String extra)
			{
			IAwnSend send;
			AwnOrder order;
			IAwnReference reference;
			Int32 index;
			Object syncRoot;
			Boolean lockTaken;
			if (IsInactive())
				throw new AwnNotActiveException(Initializer.PublishListener(3178));
			index = SelectedOrderIndex;
			// With no list index selected, multiple-order mode treats this as an error, while
			// single-order mode works from the stored plate and reference without touching the
			// list.
			if (index <= -1)
				{
				if (UseMultipleOrders)
					throw new AwnInvalidIndexException(index.ToString(CultureInfo.InvariantCulture));
				// The fallback needs a recorded position and a non-empty reference; a result is
				// posted only if plate and argument are both non-empty, using position 0 and an
				// empty order id, but the selection is cleared and lists saved either way.
				if (_SelectedPos > -1 && selectedOrderReference.Length > 0)
					{
					if (selectedLicensePlate.Length > 0 && argument.Length > 0)
						{
						reference = AwnFactory.CreateAwnReference(null);
						reference.SetIdAndReference(AwnReferenceId.SessionID, selectedLicensePlate);
						reference.Order = selectedOrderReference;
						PostResult(reference, 0, String.Empty, resultText, argument, extra);
						}
					SelectedOrderIndex = -1;
					SaveLists();
					}
				NotifyListChanged();
				return;
				}
			// Only the lookup is done under the list lock; the order is changed afterwards without
			// it.
			syncRoot = _OrderList.SyncRoot;
			lockTaken = false;
			try
				{
				Monitor.Enter(syncRoot, ref lockTaken);
				send = _OrderList[index];
				order = send.Data as AwnOrder;
				}
			finally
				{
				if (lockTaken) Monitor.Exit(syncRoot);
				}
			// An entry whose data is not an AwnOrder is skipped and only NotifyListChanged runs.
			if (order == null)
				{
				NotifyListChanged();
				return;
				}
			// Only an order still in Choice can be ended; any other state throws with that state's
			// name.
			if (order.OrderState != AwnOrderState.Choice)
				throw new AwnWrongStateException(order.OrderState.ToString());
			order.OrderRealEnd = new AwnDateTime();
			order.OrderRealDLoc = m_Configuration.DLoc;
			order.OrderState = state;
			order.ResultCode = result;
			// A null or empty resultText leaves the send's existing Result in place.
			if (!String.IsNullOrEmpty(resultText))
				send.Result = resultText;
			// Select is the default operation; only Print changes it to Renew. Other states raise
			// no event but are still sent.
			send.Operation = AwnOperation.Select;
			switch (state)
				{
				case AwnOrderState.Error:
					RaiseUnfinishingEvent(send, order, argument);
					break;
				case AwnOrderState.Finished:
					RaiseFinishingEvent(send, order, argument);
					break;
				case AwnOrderState.Interrupted:
					RaiseInterruptingEvent(send, order, argument);
					break;
				case AwnOrderState.Print:
					send.Operation = AwnOperation.Renew;
					RaiseTerminatingEvent(send, order, argument);
					break;
				}
			// Events are raised before sending, with the order already updated.
			_Service.Send(send);
			_OrderStarted = false;
			SelectedOrderIndex = -1;
			// While m_RestoringOrder is set, the save is skipped.
			if (!m_RestoringOrder)
				SaveLists();
			// The result is posted only when argument is non-empty, using a reference built from
			// the send's reference, the send's position and the order's DId.
			if (!String.IsNullOrEmpty(argument))
				{
				reference = AwnFactory.CreateAwnReference(send.Reference);
				PostResult(reference, send.Pos, order.OrderDId, resultText, argument, extra);
				}
			NotifyListChanged();
			}

		/// <summary>
		/// Timer callback for the keep-alive; it sends an empty Select at position 0 and does
		/// nothing once IsInactive reports inactive.
		/// </summary>
		private void SendEcho(Object state)
			{
			IAwnSend send;
			if (IsInactive())
				return;
			send = AwnFactory.CreateAwnSend(null);
			send.Reference.Id = AwnReferenceId.DataId;
			send.Operation = AwnOperation.Select;
			send.Pos = 0;
			_Service.Send(send);
			}

		/// <summary>
		/// Configuration must load first because the rule lookup and DLoc come from it; handlers
		/// are attached before Active is set so they are in place when the service starts.
		/// </summary>
		private void ActivateService()
			{
			m_Configuration.LoadConfig(true, SynchronizationContext);
			if (m_DisplayAdapter != null) { m_DisplayAdapter.OwnDisplayLocation = m_Configuration.DLoc; }
			// The service is prepared from the rule found by the first rule DId, repeating once.
			_Service = m_Configuration.PrepareService(m_Configuration.FindRule(m_Configuration.GetFirstRuleDId()), AwnRepeat.Once);
			// A null or empty address makes the service use broadcasts.
			_Service.Address = address; _Service.UseBroadcasts = string.IsNullOrEmpty(_Service.Address);
			_Service.ConnectEvent += new EventHandler(HandleServiceConnect);
			_Service.DataWaitingEvent += new EventHandler(HandleServiceDataWaiting); _Service.DisconnectEvent += new EventHandler(HandleServiceDisconnect);
			// The MessageWaiting subscription is made only if messageHandler is non-null at this
			// moment.
			if (messageHandler != null)
				_Service.MessageWaitingEvent += new EventHandler(HandleServiceMessageWaiting);
			_Service.Active = true;
			// Saved lists are restored after the connection is activated, then SaveLists
			// runs.
			LoadLists();
			SaveLists();
			}

		/// <summary>
		/// Does nothing if a timer exists; m_EchoInterval serves as both the first delay and the
		/// period.
		/// </summary>
		private void StartEchoTimer()
			{
			if (m_EchoTimer == null)
				{
				// The timer is created stopped and then armed, so the callback cannot fire before
				// m_EchoTimer is assigned.
				m_EchoTimer = new Timer(new TimerCallback(SendEcho), null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
				m_EchoTimer.Change(m_EchoInterval, m_EchoInterval);
				}
			}

		/// <summary>
		/// Flags are cleared before QueryEnded is raised, so handlers see the query as finished.
		/// </summary>
		private void EndQuery()
			{
				queryTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
				m_QueryRunning=false;
				m_AbortRequested = false;

				RaiseQueryEndedEvent(_QueryCount);
			}

		public AwnOrderClient()
			{
			m_MonitorConnection = true;
			// Captures the creating thread's context, which can be null, for later configuration
			// loading.
			SynchronizationContext = SynchronizationContext.Current;
			m_Configuration = new ClientConfiguration();
			_OwnOrders = new AwnSameRefCollection();
			m_AllOrders = new AwnSameRefCollection();
			m_VehicleList = new AwnSameRefCollection();
			// _OrderList and _OwnOrders refer to the same collection instance here.
			_OrderList = _OwnOrders;
			// Created stopped (due time Infinite); it runs only when changed elsewhere.
			queryTimer = new Timer(new TimerCallback(QueryTimerElapsed), null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
			// -1 means no selected position, as tested in EndSelectedOrder.
			_SelectedPos = -1;
			}

		/// <summary>
		/// Reads a started flag from the first line's prefix, then a width count N and N integer
		/// lines; e.g. count 3 followed by 120, 80, 60 gives widths {120, 80, 60}. Counts outside
		/// 1..9 stop after the flag.
		/// </summary>
		private void ReadStateAndWidths(Stream s)
			{
			String line;
			Int32 length;
			Int32[] widths;
			IGridAdapter grid;
			Int32 i;
			String numberLine;
			try {
					// Disposing the reader also closes s; a non-numeric line makes int.Parse throw
					// FormatException, which is not caught here.
					using (StreamReader reader = new StreamReader(s))
					{
						line = reader.ReadLine();
						if (line != null)
						{
							_OrderStarted = line.StartsWith(Initializer.PublishListener(596));
						}
						numberLine = reader.ReadLine();
						if (string.IsNullOrEmpty(numberLine))
							return;
						length = int.Parse(numberLine, CultureInfo.InvariantCulture);
						if (length <= 0 || length >= 10)
							return;
						widths = new int[length];
						i = 0;
						while (i < length)
						{
							numberLine = reader.ReadLine();
							// A missing width line leaves that entry 0.
							if (numberLine != null)
								widths[i] = int.Parse(numberLine, CultureInfo.InvariantCulture);
							i++;
						}
						// Widths are applied only when the display adapter is an IGridAdapter.
						if (m_DisplayAdapter == null)
							return;
						grid = m_DisplayAdapter as IGridAdapter;
						if (grid == null)
							return;
						grid.ColumnWidths = widths;
					}
				}
				catch (IOException) {}
				catch (ArgumentNullException) {}
			}

		/// <summary>
		/// Rebuilds both lists from the stream; m_AllOrders gets every entry, _OwnOrders only those
		/// MatchesRule accepts.
		/// </summary>
		private void ReadOrders(Stream s)
			{
			AwnSameRefCollection list;
			Object syncRoot;
			Boolean lockTaken;
			// Entries are first loaded into a temporary list, then distributed to both shared
			// lists.
			list=new AwnSameRefCollection();
			syncRoot=m_AllOrders.SyncRoot;
			lockTaken=false;
			try
				{
				// Lock order is m_AllOrders then _OwnOrders; other code taking both must use the same
				// order to avoid deadlock.
				Monitor.Enter(syncRoot, ref lockTaken);
				m_AllOrders.Clear();
				lock (_OwnOrders.SyncRoot) _OwnOrders.Clear();
				list.LoadFromStream(s);
				lock (_OwnOrders.SyncRoot)
					{
					foreach (IAwnSend send in list)
						{
						if (MatchesRule(send))
							_OwnOrders.Add(send);
						m_AllOrders.Add(send);
						}
					}
				// DeleteFileOnRemove is turned off before the temporary list is cleared, since its
				// entries now live in the shared lists.
				list.DeleteFileOnRemove=false;
				list.Clear();
				// Runs while the m_AllOrders lock is still held.
				RestoreProcessedOrders();
				}
			finally
				{
				if (lockTaken) Monitor.Exit(syncRoot);
				}
			}

		/// <summary>
		/// Reads the state, vehicle and order files in that order, each skipped on its own if
		/// missing; NotifyListChanged runs once at the end regardless.
		/// </summary>
		private void LoadLists()
			{
			String path;
			if (!String.IsNullOrEmpty(ListSaveDir))
				{
				path = Path.Combine(ListSaveDir, Initializer.PublishListener(3550));
				try
					{
					// FileShare.None opens exclusively; a sharing violation raises IOException,
					// which these catches do not handle.
					using (FileStream s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None, 8192))
						{ReadStateAndWidths(s);}
					}
				catch (FileNotFoundException) {}	// file missing is perfectly acceptable
				catch (DirectoryNotFoundException) {}
				path = Path.Combine(ListSaveDir, Initializer.PublishListener(3604));
				try
					{
					using (FileStream s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None, 8192))
						{ReadVehicles(s);}
					}
				catch (FileNotFoundException) {}
				catch (DirectoryNotFoundException) {}
				path = Path.Combine(ListSaveDir, Initializer.PublishListener(3660));
				try
					{
					using (FileStream s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None, 8192))
						{ReadOrders(s);}
					}
				catch (FileNotFoundException) {}
				catch (DirectoryNotFoundException) {}
				}
			else
				{
				using IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForDomain();
				// Isolated-storage names are DLoc plus a fixed suffix, so each display location
				// has its own files.
				path = m_Configuration.DLoc + Initializer.PublishListener(3382);
				try
					{
					using (IsolatedStorageFileStream s = new IsolatedStorageFileStream(path, FileMode.Open, storage))
						{ReadStateAndWidths(s);}
					}
				catch (FileNotFoundException) {}
				catch (DirectoryNotFoundException) {}
				catch (IsolatedStorageException) {}
				path = m_Configuration.DLoc + Initializer.PublishListener(3438);
				try
					{
					using (IsolatedStorageFileStream s = new IsolatedStorageFileStream(path, FileMode.Open, storage))
						{ReadVehicles(s);}
					}
				catch (FileNotFoundException) {}
				catch (DirectoryNotFoundException) {}
				catch (IsolatedStorageException) {}
				path = m_Configuration.DLoc + Initializer.PublishListener(3496);
				try
					{
					using (IsolatedStorageFileStream s = new IsolatedStorageFileStream(path, FileMode.Open, storage))
						{ReadOrders(s);}
					}
				catch (FileNotFoundException) {}
				catch (DirectoryNotFoundException) {}
				catch (IsolatedStorageException) {}
				}
			NotifyListChanged();
			}

		/// <summary>
		/// Loads into the existing vehicle list under its lock; unlike ReadOrders it does not clear
		/// the list first.
		/// </summary>
		private void ReadVehicles(Stream s)
			{
			Object syncRoot;
			Boolean lockTaken;
			syncRoot=m_VehicleList.SyncRoot;
			lockTaken=false;
			try
				{
				Monitor.Enter(syncRoot, ref lockTaken);
				m_VehicleList.LoadFromStream(s);
				}
			finally
				{
				if (lockTaken) Monitor.Exit(syncRoot);
				}
			}

		/// <summary>
		/// Each Raise method calls its handler synchronously on the calling thread only when a
		/// handler is attached.
		/// </summary>
		private void RaiseCrashedEvent(IAwnSend send, AwnOrder order, String fileName)
			{
			if (crashedHandler != null)
				crashedHandler(this, new AwnClientUpdateEventArgs(send, order, fileName));
			}

		private void RaiseResumedEvent(IAwnSend send, AwnOrder order, String fileName)
			{
			if (_ResumedHandler != null)
				_ResumedHandler(this, new AwnClientUpdateEventArgs(send, order, fileName));
			}

		/// <summary>
		/// Deleting passes the send and a success flag rather than an order and file name.
		/// </summary>
		private void RaiseDeletingEvent(IAwnSend send, Boolean ok)
			{
			if (_DeletingHandler != null)
				_DeletingHandler(this, new AwnClientDeleteEventArgs(send, ok));
			}

		private void RaiseFinishingEvent(IAwnSend send, AwnOrder order, String fileName)
			{
			if (finishingHandler != null)
				finishingHandler(this, new AwnClientUpdateEventArgs(send, order, fileName));
			}

		private void RaiseInterruptingEvent(IAwnSend send, AwnOrder order, String fileName)
			{
			if (_InterruptingHandler != null)
				_InterruptingHandler(this, new AwnClientUpdateEventArgs(send, order, fileName));
			}

		private void RaiseStartingEvent(IAwnSend send, AwnOrder order, String fileName)
			{
			if (startingHandler != null)
				startingHandler(this, new AwnClientUpdateEventArgs(send, order, fileName));
			}
		}
	}
