/*
 * Turns callbacks from the Awn service into this component's own events and list updates. Connect,
 * disconnect, message and data-waiting notifications arrive at the Handle methods, and each of
 * them catches and traces its exceptions. A received send is routed by reference id either to the
 * vehicle list or to the order path. The order path applies the send to the own-order list,
 * filtered by the configured rules, and to the full order list, each under its SyncRoot lock. It
 * also advances or ends a running query, whose flags, count and timer are shared with the timer
 * callback.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Diagnostics;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;
using System.Security.Permissions;
using System.Runtime.CompilerServices;

using System.IO;

using CyneRa.Identifiers;

using CyneRa.AwnCore;
using CyneRa.AwnCore.Interfaces;
using CyneRa.AwnCollection;
using CyneRa.AwnClient.Interface;
using CyneRa.Writers;
using AwnClient.Net.Specifications;

namespace CyneRa.AwnClient
{
	public sealed partial class AwnOrderClient : Component, System.ComponentModel.ISupportInitialize
	{
		/// <summary>
		/// Each Raise method checks its handler for null first, so raising an event with no
		/// subscriber does nothing. These three wrap the send, order and result in one
		/// AwnClientUpdateEventArgs.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)] 
		private void RaiseTerminatingEvent(IAwnSend send, AwnOrder order, string result)
		{
			if (this._TerminatingHandler != null)
			{
				_TerminatingHandler(this, new AwnClientUpdateEventArgs(send, order, result));
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)] 
		private void RaiseUnfinishingEvent(IAwnSend send, AwnOrder order, string result)
		{
			if (this._UnfinishingHandler != null)
			{
				_UnfinishingHandler(this, new AwnClientUpdateEventArgs(send, order, result));
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)] 
		private void RaiseUpdatingEvent(IAwnSend send, AwnOrder order, string result)
		{
			if (this.updatingHandler != null)
			{
				updatingHandler(this, new AwnClientUpdateEventArgs(send, order, result));
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)] 
		private void RaiseConnectEvent()
		{
			if (connectHandler != null)
			{
				connectHandler(this, EventArgs.Empty);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)] 
		private void NotifyListChanged()
		{
			// Copying the field to a local means the null check and the call use the same
			// delegate, even if the field is replaced in between.
			EventHandler handler = dataChangedHandler;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}

			// Index is set on any adapter, but only an adapter that is also an IGridAdapter gets a
			// Refresh.
			if (this.m_DisplayAdapter != null)
			{
				// The display adapter index is synchronized before the grid is redrawn, so the refresh
				// shows the current selection.
				m_DisplayAdapter.Index = SelectedOrderIndex;
				IGridAdapter display = this.m_DisplayAdapter as IGridAdapter;
				if (display != null)
				{
					display.Refresh();
				}
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)] 
		private void RaiseDisconnectEvent()
		{
			if (disconnectHandler != null)
			{
				disconnectHandler(this, EventArgs.Empty);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)] 
		private void ShowServiceMessage(IAwnMessage msg)
		{
			uint options = 0;
			string title = string.Empty;
			
			// A subscribed message handler takes over completely, and the built-in box is then not
			// shown.
			if (this.messageHandler != null)
			{
				messageHandler(this, new AwnClientMessageEventArgs(msg));
				return;
			}

			// Severity picks the title and the option value. Error and Fatal share 16, Warning
			// uses 48, and any other severity uses 64.
			AwnMessageSeverity severity = msg.Severity;
			if (severity == AwnMessageSeverity.Error)
			{
				title = Initializer.PublishListener(2436);
				options = 16;
			}
			else if (severity == AwnMessageSeverity.Fatal)
			{
				title = Initializer.PublishListener(2450);
				options = 16;
			}
			else if (severity == AwnMessageSeverity.Warning)
			{
				title = Initializer.PublishListener(2476);
				options = 48;
			}
			else
			{
				title = Initializer.PublishListener(2494);
				options = 64;
			}

			// On platforms other than Win32NT the title is chosen but nothing is shown, so the
			// message is dropped.
			if (Environment.OSVersion.Platform == PlatformID.Win32NT)
			{
				// The flag is added to the severity value, so a Warning gives 48 | 4096 = 4144.
				options |= 4096;
				string text = msg.Number.ToString(CultureInfo.InvariantCulture);
				string boxText = string.Concat(
					title,
					Initializer.PublishListener(2512),
					text,
					Initializer.PublishListener(2534),
					msg.Text);
				MessageBox(0, boxText, title, options);
			}
		}

		/// <summary>
		/// With a SynchronizationContext, the count is boxed and posted, so the handler runs later
		/// on that context, possibly after this method has returned. Without one, the handler runs
		/// synchronously on the calling thread.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)] 
		private void RaiseQueryEndedEvent(int count)
		{
			SendOrPostCallback delegateMethod = null;
			if (this.SynchronizationContext != null)
			{
				delegateMethod = new SendOrPostCallback(InvokeQueryEnded);
				this.SynchronizationContext.Post(delegateMethod, count);
				return;
			}
			this.InvokeQueryEnded(count);
		}

		[MethodImpl(MethodImplOptions.NoInlining)] 
		private void InvokeQueryEnded(object count)
		{
			if (m_QueryEndedHandler != null)
			{
				// The unboxing cast needs a boxed int, which is what RaiseQueryEndedEvent always
				// passes.
				m_QueryEndedHandler(this, new AwnClientQueryEventArgs((int)count));
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)] 
		private void RaiseQueryRunningEvent(int pos)
		{
			if (queryRunningHandler != null)
			{
				queryRunningHandler(this, new AwnClientQueryEventArgs(pos));
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)] 
		private void HandleServiceConnect(object sender, EventArgs e)
		{
			try
			{
				// Orders are queried before vehicles, and both before the connect event. If a
				// query throws, RaiseConnectEvent is skipped because the catch only traces.
				if (QueryOnStart)
				{
					this.QueryOrder(Initializer.PublishListener(3044), -5);
					this.QueryVehicle(Initializer.PublishListener(3044));
				}
				RaiseConnectEvent();
			}
			catch (Exception exception)
			{
				Trace.WriteLine(Initializer.PublishListener(3712) + exception);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)] 
		private void HandleServiceDataWaiting(object sender, EventArgs e)
		{
			try
			{
				IAwnSend received = this._Service.Receive(false);

				// Stops the timer first; it is restarted with Timeout only while m_QueryRunning is
				// set, so a pending exchange gets a fresh full period.
				this.queryTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
				if (m_QueryRunning)
				{
					queryTimer.Change(Timeout, System.Threading.Timeout.Infinite);
				}
				DispatchReceivedSend(received);
			}
			catch (Exception exception)
			{
				Trace.WriteLine(Initializer.PublishListener(3814) + exception);
			}

			// This runs even when receiving or dispatching threw. If an abort was requested during
			// a running query, the service gets the Task readiness and the query ends. In every
			// other case it gets the Text readiness.
			if (m_AbortRequested && m_QueryRunning)
			{
				_Service.SayReady(AwnRepeat.Task, new AwnDateTime(), false);
				EndQuery();
				return;
			}
			_Service.SayReady(AwnRepeat.Text, new AwnDateTime(), false);
		}

		[MethodImpl(MethodImplOptions.NoInlining)] 
		private void HandleServiceDisconnect(object sender, EventArgs e)
		{
			try
			{
				RaiseDisconnectEvent();
			}
			catch (Exception exception)
			{
				Trace.WriteLine(Initializer.PublishListener(3924) + exception);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)] 
		private void HandleServiceMessageWaiting(object sender, EventArgs e)
		{
			try
			{
				// Messages are shown only when the sender is an AwnService and its Message is not
				// null. Any other sender is ignored.
				AwnService service = sender as AwnService;
				if (service != null)
				{
					IAwnMessage message = service.Message;
					if (message != null)
					{
						ShowServiceMessage(message);
					}
				}
			}
			catch (Exception exception)
			{
				Trace.WriteLine(Initializer.PublishListener(4032) + exception);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)] 
		private bool MatchesRule(IAwnSend send)
		{
			bool matches = false;
			AwnOrder data = null;
			string orderId = null;

			data = send.Data as AwnOrder;
			if (data == null)
			{
				return matches;
			}
			orderId = data.OrderDId;

			IEnumerator iterator = this.m_Configuration.GetRules().GetEnumerator();
			try
			{
				while (iterator.MoveNext())
				{
					if (((Rule)iterator.Current).Service.Header.DId == orderId)
					{
						matches = true;
						break;
					}
				}
			}
			finally
			{
				// Disposing the enumerator when it supports IDisposable matches what a foreach
				// loop would do.
				IDisposable disposable = iterator as IDisposable;
				if (disposable != null)
				{
					disposable.Dispose();
				}
			}

			return matches;
		}

		[MethodImpl(MethodImplOptions.NoInlining)] 
		private IAwnSend CreateWriteSend(IAwnReference reference, int pos, string result, string fileName)
		{
			// Builds a Write send that carries a file created from the file name, together with the
			// caller's position, result and reference.
			IAwnFile file = AwnFactory.CreateAwnFile(fileName);
			IAwnSend send = AwnFactory.CreateAwnSend(null);
			send.Pos = pos;
			send.Result = result;
			send.Operation = AwnOperation.Write;
			send.Data = file;
			send.Reference = reference;
			return send;
		}

		[MethodImpl(MethodImplOptions.NoInlining)] 
		private void ProcessOrderSend(IAwnSend send)
		{
			bool isSelected = false;
			bool removed = false;
			object syncRoot = null;
			bool lockTaken = false;
			int index;

			// Computed before the lock, because the scan walks m_Configuration and not _OwnOrders.
			isSelected = MatchesRule(send);

			syncRoot = _OwnOrders.SyncRoot;
			lockTaken = false;
			try
			{
				Monitor.Enter(syncRoot, ref lockTaken);
				index = _OwnOrders.Find(send);
				// A send already listed that no longer matches a known order is dropped; removed
				// records the removal so the display is still refreshed below.
				if (index > -1 && !isSelected)
				{
					removed = true;
					_OwnOrders.RemoveAt(index);
				}
				if (isSelected)
				{
					if (send.Operation == AwnOperation.Delete)
					{
						// The delete counts as the own order only when both the position and the
						// order reference equal the current selection.
						bool ownOrder = send.Pos == _SelectedPos && send.Reference.Order == this.selectedOrderReference;
						RaiseDeletingEvent(send, ownOrder);
					}
					_OwnOrders.Process(send);
				}
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(syncRoot);
				}
			}

			// The full list receives every order send, whether or not it matched a rule. Its lock
			// is taken only after the own-order lock has been released, so the two are never held
			// together.
			syncRoot = m_AllOrders.SyncRoot;
			lockTaken = false;
			try
			{
				Monitor.Enter(syncRoot, ref lockTaken);
				this.m_AllOrders.Process(send);
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(syncRoot);
				}
			}

			// While a query runs, Delete ends it at once. Result ends it after counting a matching
			// send. Write and Update count matching sends and report the running count. For
			// example, starting from 0, three matching Updates raise 1, 2 and 3, and a matching
			// Result then makes the count 4 before EndQuery.
			if (m_QueryRunning)
			{
				switch (send.Operation)
				{
					case AwnOperation.Delete:
						EndQuery();
						break;
					case AwnOperation.Result:
						if (isSelected)
						{
							_QueryCount++;
						}
						EndQuery();
						break;
					case AwnOperation.Write:
					case AwnOperation.Update:
						if (isSelected)
						{
							_QueryCount++;
						}
						RaiseQueryRunningEvent(_QueryCount);
						break;
				}
			}

			// The display is refreshed only when the own-order list may have changed.
			if (isSelected || removed)
			{
				NotifyListChanged();
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)] 
		private void DispatchReceivedSend(IAwnSend send)
		{
			// TimeInvoke sends go to the vehicle list and LoadInvoke sends to the order path.
			// Sends with any other reference id are ignored.
			AwnReferenceId referenceId;

				referenceId = send.Reference.Id;
				if (referenceId == AwnReferenceId.TimeInvoke)
				{
					ProcessVehicleSend(send);
					return;
				}

				if (referenceId == AwnReferenceId.LoadInvoke)
				{
					ProcessOrderSend(send);
				}
		}

		[MethodImpl(MethodImplOptions.NoInlining)] 
		private void ProcessVehicleSend(IAwnSend send)
		{
			object syncRoot = null;
			bool lockTaken = false;

			syncRoot = m_VehicleList.SyncRoot;

			lockTaken = false;
			try
			{
				Monitor.Enter(syncRoot, ref lockTaken);
				this.m_VehicleList.Process(send);
			}
			finally
			{
				if (lockTaken)
				{
						Monitor.Exit(syncRoot);
				}
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)] 
		private void QueryTimerElapsed(object state)
		{
			// Fires when no data arrived within Timeout. Without an abort request, _QueryCount
			// becomes -1 before the query ends. After an abort, the count reached so far is kept.
			if (m_QueryRunning)
			{
				if (!m_AbortRequested)
				{
					_QueryCount = -1;
				}
				EndQuery();
			}
		}

		/// <summary>
		/// Writes one line holding one of two strings chosen by _OrderStarted, then the number of
		/// widths, then one width per line. With the fallback widths the output after the state
		/// line is 6, 5, 75, 25, 50, 150 and 200.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)] 
		private void WriteStateAndWidths(Stream stream)
		{
			// Six fallback widths, used when the display adapter is not a grid.
			int[] defaultWidths = (new int[] { 5, 0x4b, 0x19, 0x32, 150, 200 });
			int[] widths;
			int i;
			int width;

			// Disposing the StreamWriter also closes the passed stream, so the caller cannot write
			// to it afterwards.
			using (StreamWriter writer = new StreamWriter(stream))
			{
				writer.WriteLine( _OrderStarted ? Initializer.PublishListener(596) : Initializer.PublishListener(4148));
				widths = null;
				IGridAdapter grid = m_DisplayAdapter as IGridAdapter;
				if (grid == null)
				{
					widths = defaultWidths;
				}
				else
				{
					widths = grid.ColumnWidths;
				}
				// If a grid returns null widths, only the state line is written.
				if (widths != null)
				{
					writer.WriteLine(widths.Length.ToString(CultureInfo.InvariantCulture));
					for (i = 0; i < widths.Length; i++)
					{
						width = widths[i];
						writer.WriteLine(width.ToString(CultureInfo.InvariantCulture));
					}
				}
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)] 
		private void WriteAllOrders(Stream stream)
		{
			object syncRoot = null;
			bool lockTaken = false;

			syncRoot = m_AllOrders.SyncRoot;
			lockTaken = false;
			try
			{
				// Holding the list lock during the save keeps ProcessOrderSend from changing the
				// list in the middle of the write.
				Monitor.Enter(syncRoot, ref lockTaken);
				this.m_AllOrders.SaveToStream(stream);
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(syncRoot);
				}
			}
		}
	}
}
