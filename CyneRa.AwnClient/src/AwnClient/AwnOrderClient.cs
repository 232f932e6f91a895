/*
 * Holds the state of an order client component and the nine public events that have accessors
 * here: disconnect, connect, crashed, query ended, data changed, deleting, finishing, interrupting
 * and message. Each event keeps its subscribers in a private delegate field. Its add and remove
 * accessors replace that field through a compare-and-swap loop, so two threads subscribing at the
 * same moment cannot overwrite each other's change. The class also imports the Windows MessageBoxW
 * function and keeps fields for timers, order collections, the current selection, configuration, a
 * synchronization context and a timeout.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using AwnClient.Net.Specifications;
using AwnClient.Net.Items;
using CyneRa.AwnClient.Interface;
using CyneRa.AwnCollection;
using CyneRa.AwnCore;

namespace CyneRa.AwnClient
{
    sealed public partial class AwnOrderClient : Component, ISupportInitialize
    {

        /// <summary>
        /// Binds straight to the Unicode entry point MessageBoxW. CharSet.Auto marshals the strings
        /// as UTF-16 on Windows, which is what the W function expects. SetLastError lets a caller
        /// read the failure code through Marshal.GetLastWin32Error after the call. The Win32
        /// function returns the ID of the button pressed, or zero if it fails.
        /// </summary>
        [DllImport( "user32.dll",
            EntryPoint= @"MessageBoxW",
            CharSet = CharSet.Auto,
            SetLastError = true)]
        static extern int MessageBox(
            int hWnd,
            String text,
            String caption,
            uint type);

        /// <summary>
        /// A const, so its value is fixed when the code is compiled and is copied into each place
        /// that uses it.
        /// </summary>
        private const int m_EchoInterval = 300000;

        /// <summary>
        /// Unlike active, this flag is not volatile, so reads and writes of it get no cross-thread
        /// visibility guarantee.
        /// </summary>
        private bool m_AbortRequested;
        /// <summary>
        /// volatile makes every read fetch the latest written value across threads. It does not
        /// make a test-then-set sequence atomic, so two threads can still both see false and both
        /// set true.
        /// </summary>
        private volatile bool active;
        private IOrderDisplayAdapter m_DisplayAdapter;
        private string address;
        private AwnSameRefCollection m_AllOrders;
        private ClientConfiguration m_Configuration;
        private string selectedLicensePlate;
        private AwnSameRefCollection _OrderList;
        private string selectedOrderReference;
        private int _SelectedPos;
        private bool _OrderStarted;
        private bool _Disposed;
        private Timer m_EchoTimer;
        private bool m_RestoringOrder;
        private bool isInitializing;
        private Decorator m_Instance;
        private bool m_MonitorConnection;
        private AwnService _Service;
        private AwnSameRefCollection _OwnOrders;
        private int _QueryCount;
        private bool m_QueryRunning;
        private Timer queryTimer;
        private bool _ShowAllOrders;
        private AwnSameRefCollection m_VehicleList;
        /// <summary>
        /// Each handler field backs one public event and holds an immutable delegate list. null
        /// means there are no subscribers, so anything that raises an event must copy the field to
        /// a local and test it for null before invoking it.
        /// </summary>
        private EventHandler connectHandler;
        private AwnClientUpdateEventHandler crashedHandler;
        private EventHandler dataChangedHandler;
        private AwnClientDeleteEventHandler _DeletingHandler;
        private EventHandler disconnectHandler;
        private AwnClientUpdateEventHandler finishingHandler;
        private AwnClientUpdateEventHandler _InterruptingHandler;
        private AwnClientMessageEventHandler messageHandler;
        private AwnClientQueryEventHandler m_QueryEndedHandler;
        private AwnClientQueryEventHandler queryRunningHandler;
        private AwnClientUpdateEventHandler _ResumedHandler;
        private AwnClientUpdateEventHandler startingHandler;
        private AwnClientUpdateEventHandler _TerminatingHandler;
        private AwnClientUpdateEventHandler _UnfinishingHandler;
        private AwnClientUpdateEventHandler updatingHandler;
        private bool deleteOnQuery;
        private string m_Filter;
        private string m_ListSaveDir;
        private bool queryOnStart;
        private SynchronizationContext m_SynchronizationContext;
        private int m_Timeout;
        private bool useMultipleOrders;

        /// <summary>
        /// Disconnect notifications use plain EventHandler, so subscribers receive only a sender
        /// and EventArgs.
        /// </summary>
        public event EventHandler DisconnectEvent 
        {
            // NoInlining stops the JIT from inlining this accessor into its callers. The accessor
            // always runs as its own call.
            [MethodImpl( MethodImplOptions.NoInlining )]
            add
            {
                // previousHandler holds the value last seen in the field, currentHandler is the
                // snapshot being extended, and newHandler is the candidate list to swap in.
                EventHandler previousHandler, currentHandler, newHandler;
                previousHandler = disconnectHandler;
                // CompareExchange writes newHandler only if the field still equals currentHandler,
                // and always returns what the field held. Example: the field holds A, thread 1
                // adds B and thread 2 adds C. Thread 1 swaps A for A+B. Thread 2's swap finds A+B
                // rather than A, gets A+B back, loops, builds A+B+C and succeeds.
                do
                {
                    currentHandler = previousHandler;
                    // Combine with a null currentHandler returns value itself, and combining with
                    // a null value returns currentHandler unchanged. Either way it builds a new
                    // list and never alters the old one, which is why the swap can safely retry.
                    newHandler = (EventHandler) Delegate.Combine( currentHandler, value );
                    previousHandler = Interlocked.CompareExchange( ref disconnectHandler, newHandler, currentHandler );
                } while( previousHandler != currentHandler );
            }
            
            [MethodImpl( MethodImplOptions.NoInlining )]
            remove
            {
                // The remove accessor follows the same lock-free pattern as add. If the last
                // handler is removed, disconnectHandler becomes null, so code that raises this event has
                // to allow for a null field.
                EventHandler previousHandler, currentHandler, newHandler;
                // Removal reruns the snapshot, build and swap cycle until no other thread has
                // changed the field in between.
                previousHandler = disconnectHandler;
                do
                {
                    currentHandler = previousHandler;
                    // Remove takes out the last occurrence of value's invocation list. If value is
                    // not subscribed, it returns the list unchanged. If value was added twice, one
                    // removal leaves one copy still subscribed.
                    newHandler = (EventHandler) Delegate.Remove( currentHandler, value );
                    previousHandler = Interlocked.CompareExchange( ref disconnectHandler, newHandler, currentHandler );
                } while( previousHandler != currentHandler );
            }
        }

        /// <summary>
        /// Connect notifications also use plain EventHandler, stored in connectHandler.
        /// </summary>
        public event EventHandler ConnectEvent
        {
            [MethodImpl( MethodImplOptions.NoInlining )]
            add
            {
                EventHandler previousHandler, currentHandler, newHandler;
                // The field is read once before the loop. After that, each retry uses the value
                // returned by the failed swap instead of reading the field again.
                previousHandler = connectHandler;
                do
                {
                    currentHandler = previousHandler;
                    newHandler = (EventHandler) Delegate.Combine( currentHandler, value );
                    previousHandler = Interlocked.CompareExchange( ref connectHandler, newHandler, currentHandler );
                } while( previousHandler != currentHandler );
            }

            [MethodImpl( MethodImplOptions.NoInlining )]
            remove
            {
                EventHandler previousHandler, currentHandler, newHandler;
                previousHandler = connectHandler;
                do
                {
                    currentHandler = previousHandler;
                    newHandler = (EventHandler) Delegate.Remove( currentHandler, value );
                    previousHandler = Interlocked.CompareExchange( ref connectHandler, newHandler, currentHandler );
                } while( previousHandler != currentHandler );
            }
        }

        /// <summary>
        /// AwnClientUpdateEventHandler is the delegate type shared by the crashed, finishing and
        /// interrupting events and by several handler fields that have no accessors here.
        /// </summary>
        public event AwnClientUpdateEventHandler CrashedEvent
        {
            [MethodImpl( MethodImplOptions.NoInlining )]
            add
            {
                AwnClientUpdateEventHandler previousHandler, currentHandler, newHandler;
                previousHandler = crashedHandler;
                do
                {
                    currentHandler = previousHandler;
                    // Combine returns the base Delegate type, so the result is cast back. Both
                    // operands are the same delegate type, so Combine does not throw for a type
                    // mismatch.
                    newHandler = (AwnClientUpdateEventHandler) Delegate.Combine( currentHandler, value );
                    previousHandler = Interlocked.CompareExchange( ref crashedHandler, newHandler, currentHandler );
                } while( previousHandler != currentHandler );
            }
            
            [MethodImpl( MethodImplOptions.NoInlining )]
            remove
            {
                AwnClientUpdateEventHandler previousHandler, currentHandler, newHandler;
                previousHandler = crashedHandler;
                do
                {
                    currentHandler = previousHandler;
                    newHandler = (AwnClientUpdateEventHandler) Delegate.Remove( currentHandler, value );
                    previousHandler = Interlocked.CompareExchange( ref crashedHandler, newHandler, currentHandler );
                } while( previousHandler != currentHandler );
            }
        }

        /// <summary>
        /// Query-ended subscribers are kept apart from queryRunningHandler even though both use
        /// AwnClientQueryEventHandler.
        /// </summary>
        public event AwnClientQueryEventHandler QueryEndedEvent
        {
            [MethodImpl( MethodImplOptions.NoInlining )]
            add
            {
                AwnClientQueryEventHandler previousHandler, currentHandler, newHandler;
                // QueryEndedEvent keeps its handlers in m_QueryEndedHandler. queryRunningHandler has the same delegate
                // type but is never touched by these accessors.
                previousHandler = m_QueryEndedHandler;
                do
                {
                    currentHandler = previousHandler;
                    newHandler = (AwnClientQueryEventHandler) Delegate.Combine( currentHandler, value );
                    previousHandler = Interlocked.CompareExchange( ref m_QueryEndedHandler, newHandler, currentHandler );
                } while( previousHandler != currentHandler );
            }
            
            [MethodImpl( MethodImplOptions.NoInlining )]
            remove
            {
                AwnClientQueryEventHandler previousHandler, currentHandler, newHandler;
                previousHandler = m_QueryEndedHandler;
                do
                {
                    currentHandler = previousHandler;
                    newHandler = (AwnClientQueryEventHandler) Delegate.Remove( currentHandler, value );
                    previousHandler = Interlocked.CompareExchange( ref m_QueryEndedHandler, newHandler, currentHandler );
                } while( previousHandler != currentHandler );
            }
        }

        /// <summary>
        /// Data-changed subscribers get plain EventHandler arguments, so a change carries no
        /// payload.
        /// </summary>
        public event EventHandler DataChangedEvent
        {
            [MethodImpl( MethodImplOptions.NoInlining )]
            add
            {
                EventHandler previousHandler, currentHandler, newHandler;
                // DataChangedEvent handlers are stored in dataChangedHandler. Each add or remove swaps in a
                // whole new list rather than changing it in place.
                previousHandler = dataChangedHandler;
                do
                {
                    currentHandler = previousHandler;
                    newHandler = (EventHandler) Delegate.Combine( currentHandler, value );
                    previousHandler = Interlocked.CompareExchange( ref dataChangedHandler, newHandler, currentHandler );
                } while( previousHandler != currentHandler );
            }

            [MethodImpl( MethodImplOptions.NoInlining )]
            remove
            {
                EventHandler previousHandler, currentHandler, newHandler;
                previousHandler = dataChangedHandler;
                do
                {
                    currentHandler = previousHandler;
                    newHandler = (EventHandler) Delegate.Remove( currentHandler, value );
                    previousHandler = Interlocked.CompareExchange( ref dataChangedHandler, newHandler, currentHandler );
                } while( previousHandler != currentHandler );
            }
        }

        /// <summary>
        /// The only event here using AwnClientDeleteEventHandler.
        /// </summary>
        public event AwnClientDeleteEventHandler DeletingEvent
        {
            [MethodImpl( MethodImplOptions.NoInlining )]
            add
            {
                AwnClientDeleteEventHandler previousHandler, currentHandler, newHandler;
                // DeletingEvent stores its handlers in _DeletingHandler, and only these accessors write to
                // that field.
                previousHandler = _DeletingHandler;
                do
                {
                    currentHandler = previousHandler;
                    // The cast succeeds because value and the stored list share the delegate type.
                    newHandler = (AwnClientDeleteEventHandler) Delegate.Combine(
                        currentHandler,
                        value );
                    previousHandler = Interlocked.CompareExchange(
                        ref _DeletingHandler,
                        newHandler,
                        currentHandler );
                } while( previousHandler != currentHandler );
            }

            [MethodImpl( MethodImplOptions.NoInlining )]
            remove
            {
                AwnClientDeleteEventHandler previousHandler, currentHandler, newHandler;
                previousHandler = _DeletingHandler;
                do
                {
                    currentHandler = previousHandler;
                    newHandler = (AwnClientDeleteEventHandler)Delegate.Remove( currentHandler, value );
                    previousHandler = Interlocked.CompareExchange( ref _DeletingHandler, newHandler, currentHandler );
                } while( previousHandler != currentHandler );
            }
        }

        /// <summary>
        /// Finishing subscribers are stored in finishingHandler.
        /// </summary>
        public event AwnClientUpdateEventHandler FinishingEvent
        {
            [MethodImpl( MethodImplOptions.NoInlining )]
            add
            {
                AwnClientUpdateEventHandler previousHandler, currentHandler, newHandler;
                // FinishingEvent keeps its handlers in finishingHandler. The swap loop is the same
                // as for the other events.
                previousHandler = finishingHandler;
                do
                {
                    currentHandler = previousHandler;
                    newHandler = (AwnClientUpdateEventHandler) Delegate.Combine(
                        currentHandler,
                        value );
                    previousHandler = Interlocked.CompareExchange(
                        ref finishingHandler,
                        newHandler,
                        currentHandler );
                } while( previousHandler != currentHandler );
            }
            
            [MethodImpl( MethodImplOptions.NoInlining )]
            remove
            {
                AwnClientUpdateEventHandler previousHandler, currentHandler, newHandler;
                previousHandler = finishingHandler;
                do
                {
                    currentHandler = previousHandler;
                    newHandler = (AwnClientUpdateEventHandler) Delegate.Remove( currentHandler, value );
                    // The swap fails and the loop repeats only if another thread changed
                    // finishingHandler after the snapshot.
                    previousHandler = Interlocked.CompareExchange(
                        ref finishingHandler,
                        newHandler,
                        currentHandler );
                } while( previousHandler != currentHandler );
            }
        }

        /// <summary>
        /// Interrupting subscribers share the update delegate type with the crashed and finishing
        /// events.
        /// </summary>
        public event AwnClientUpdateEventHandler InterruptingEvent
        {
            [MethodImpl( MethodImplOptions.NoInlining )]
            add
            {
                AwnClientUpdateEventHandler previousHandler, currentHandler, newHandler;
                // InterruptingEvent stores its handlers in _InterruptingHandler.
                previousHandler = _InterruptingHandler;
                do
                {
                    currentHandler = previousHandler;
                    newHandler = (AwnClientUpdateEventHandler)Delegate.Combine( currentHandler, value );
                    previousHandler = Interlocked.CompareExchange( ref _InterruptingHandler, newHandler, currentHandler );
                } while( previousHandler != currentHandler );
            }
            
            [MethodImpl( MethodImplOptions.NoInlining )]
            remove
            {
                AwnClientUpdateEventHandler previousHandler, currentHandler, newHandler;
                previousHandler = _InterruptingHandler;
                do
                {
                    currentHandler = previousHandler;
                    newHandler = (AwnClientUpdateEventHandler) Delegate.Remove( currentHandler, value );
                    previousHandler = Interlocked.CompareExchange(
                        ref _InterruptingHandler,
                        newHandler,
                        currentHandler );
                } while( previousHandler != currentHandler );
            }
        }

        /// <summary>
        /// The only event here that uses AwnClientMessageEventHandler.
        /// </summary>
        public event AwnClientMessageEventHandler MessageEvent
        {
            [MethodImpl( MethodImplOptions.NoInlining )]
            add
            {
                AwnClientMessageEventHandler previousHandler, currentHandler, newHandler;
                // MessageEvent stores its handlers in messageHandler, a delegate list.
                previousHandler = messageHandler;
                do
                {
                    currentHandler = previousHandler;
                    newHandler = (AwnClientMessageEventHandler) Delegate.Combine( currentHandler, value );
                    previousHandler = Interlocked.CompareExchange( ref messageHandler, newHandler, currentHandler );
                } while( previousHandler != currentHandler );
            }

            [MethodImpl( MethodImplOptions.NoInlining )]
            remove
            {
                AwnClientMessageEventHandler previousHandler, currentHandler, newHandler;
                previousHandler = messageHandler;
                do
                {
                    currentHandler = previousHandler;
                    newHandler = (AwnClientMessageEventHandler)Delegate.Remove( currentHandler, value );
                    // When the last subscriber is removed, messageHandler becomes null, and the
                    // next add starts a new list from value alone.
                    previousHandler = Interlocked.CompareExchange( ref messageHandler, newHandler, currentHandler );
                } while( previousHandler != currentHandler );
            }
        }
    }
}
