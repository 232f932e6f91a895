/*
 * Exposes the public events and designer-visible properties of the AwnOrderClient component. Each
 * event keeps its handlers in a private delegate field, and its add and remove accessors update
 * that field with a lock-free compare-and-swap loop instead of a lock. Most properties store into
 * fields or forward to m_Configuration, which must already exist because ConfigFile, License,
 * DataLocation and DisplayAdapter use it without a null check. Active is where behaviour happens:
 * a change from false to true creates m_Instance, starts the service and may start the echo timer,
 * and a change from true to false stops them. About reads the m_Instance created by Active, so its
 * text depends on whether the component has been activated.
 */
using System;
using System.ComponentModel;
using CyneRa.Identifiers;
using CyneRa.Resolver;
using CyneRa.AwnClient.Interface;

#pragma warning disable 419, 1591, 1574

namespace CyneRa.AwnClient
{
    public sealed partial class AwnOrderClient : Component, ISupportInitialize
    {
        /// <summary>
        /// Event raised when the query is running. The event handler is called multiple times during
        /// a query with different states indicated by QueryEventType. This can be used to print update
        /// notifications or similar
        /// </summary>
        public event AwnClientQueryEventHandler QueryRunningEvent
        {
            // NoInlining keeps the JIT from inlining this accessor into its callers; every
            // accessor in this class carries the same attribute.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            add
            {
                // s holds the snapshot read from the field, t is the new delegate built from it,
                // and e is the value CompareExchange actually found in the field.
                AwnClientQueryEventHandler e;
                AwnClientQueryEventHandler s;
                AwnClientQueryEventHandler t;
                // The loop retries when another thread changed queryRunningHandler between the
                // read and the swap. Delegates are immutable, so a failed attempt leaves nothing
                // half-updated and the next pass starts again from a fresh snapshot.
                do
                {
                    s = queryRunningHandler;
                    // Delegate.Combine returns value when s is null and s when value is null, so
                    // the first subscription and a null subscription both work without special
                    // cases.
                    t = (AwnClientQueryEventHandler)Delegate.Combine(s, value);
                    // CompareExchange writes t only if the field still holds s, and it always
                    // returns the value it found. For example, if thread A reads s = H1 and thread
                    // B then stores H1+H2, A gets back e = H1+H2, sees e != s, and retries from
                    // H1+H2, so B's handler is kept.
                    e = System.Threading.Interlocked.CompareExchange(ref queryRunningHandler, t, s);
                } while (e != s);
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            remove
            {
                AwnClientQueryEventHandler e;
                AwnClientQueryEventHandler s;
                AwnClientQueryEventHandler t;
                do
                {
                    s = queryRunningHandler;
                    // Delegate.Remove removes the last occurrence of value's invocation list. If
                    // value is not subscribed, t equals s and the swap stores the same delegate.
                    // Removing the only handler gives null.
                    t = (AwnClientQueryEventHandler)Delegate.Remove(s, value);
                    e = System.Threading.Interlocked.CompareExchange(ref queryRunningHandler, t, s);
                } while (e != s);
            }
        }

        /// <summary>
        /// Event raised when query was restarted for verification
        /// </summary>
        public event AwnClientUpdateEventHandler ResumedEvent
        {
            // Same compare-and-swap pattern as QueryRunningEvent, applied to the _ResumedHandler field.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            add
            {
                AwnClientUpdateEventHandler e;
                AwnClientUpdateEventHandler s;
                AwnClientUpdateEventHandler t;
                do
                {
                    // Snapshot read for this event; a retry reads the field again instead of
                    // reusing a stale copy.
                    s = _ResumedHandler;
                    t = (AwnClientUpdateEventHandler)Delegate.Combine(s, value);
                    e = System.Threading.Interlocked.CompareExchange(ref _ResumedHandler, t, s);
                } while (e != s);
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            remove
            {
                AwnClientUpdateEventHandler e;
                AwnClientUpdateEventHandler s;
                AwnClientUpdateEventHandler t;
                do
                {
                    s = _ResumedHandler;
                    // Unsubscribing a handler that was never added leaves _ResumedHandler
                    // unchanged, because Remove returns s itself.
                    t = (AwnClientUpdateEventHandler)Delegate.Remove(s, value);
                    e = System.Threading.Interlocked.CompareExchange(ref _ResumedHandler, t, s);
                } while (e != s);
            }
        }

        /// <summary>
        /// Event raised when query is started
        /// </summary>
        public event AwnClientUpdateEventHandler StartingEvent
        {
            // Same compare-and-swap pattern, applied to the startingHandler field.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            add
            {
                AwnClientUpdateEventHandler e;
                AwnClientUpdateEventHandler s;
                AwnClientUpdateEventHandler t;
                do
                {
                    s = startingHandler;
                    t = (AwnClientUpdateEventHandler)Delegate.Combine(s, value);
                    // After a successful swap, startingHandler holds the combined delegate; a
                    // caller that raises the event reads whatever delegate is current at that
                    // moment.
                    e = System.Threading.Interlocked.CompareExchange(ref startingHandler, t, s);
                } while (e != s);
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            remove
            {
                AwnClientUpdateEventHandler e;
                AwnClientUpdateEventHandler s;
                AwnClientUpdateEventHandler t;
                do
                {
                    s = startingHandler;
                    t = (AwnClientUpdateEventHandler)Delegate.Remove(s, value);
                    e = System.Threading.Interlocked.CompareExchange(ref startingHandler, t, s);
                } while (e != s);
            }
        }

        /// <summary>
        /// Event raised when query is finished
        /// </summary>
        public event AwnClientUpdateEventHandler TerminatingEvent
        {
            // Same compare-and-swap pattern, applied to the _TerminatingHandler field.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            add
            {
                AwnClientUpdateEventHandler e;
                AwnClientUpdateEventHandler s;
                AwnClientUpdateEventHandler t;
                do
                {
                    s = _TerminatingHandler;
                    t = (AwnClientUpdateEventHandler)Delegate.Combine(s, value);
                    // Concurrent adds to different events never conflict, because each loop
                    // compares against its own field only.
                    e = System.Threading.Interlocked.CompareExchange(ref _TerminatingHandler, t, s);
                } while (e != s);
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            remove
            {
                AwnClientUpdateEventHandler e;
                AwnClientUpdateEventHandler s;
                AwnClientUpdateEventHandler t;
                do
                {
                    s = _TerminatingHandler;
                    t = (AwnClientUpdateEventHandler)Delegate.Remove(s, value);
                    e = System.Threading.Interlocked.CompareExchange(ref _TerminatingHandler, t, s);
                } while (e != s);
            }
        }

        /// <summary>
        /// Event raised when query resend is scheduled
        /// </summary>
        public event AwnClientUpdateEventHandler UnfinishingEvent
        {
            // Same compare-and-swap pattern, applied to the _UnfinishingHandler field.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            add
            {
                AwnClientUpdateEventHandler e;
                AwnClientUpdateEventHandler s;
                AwnClientUpdateEventHandler t;
                do
                {
                    // Subscribing the same handler twice stores it twice, and one remove then
                    // takes out only one copy.
                    s = _UnfinishingHandler;
                    t = (AwnClientUpdateEventHandler)Delegate.Combine(s, value);
                    e = System.Threading.Interlocked.CompareExchange(ref _UnfinishingHandler, t, s);
                } while (e != s);
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            remove
            {
                AwnClientUpdateEventHandler e;
                AwnClientUpdateEventHandler s;
                AwnClientUpdateEventHandler t;
                do
                {
                    s = _UnfinishingHandler;
                    t = (AwnClientUpdateEventHandler)Delegate.Remove(s, value);
                    e = System.Threading.Interlocked.CompareExchange(ref _UnfinishingHandler, t, s);
                } while (e != s);
            }
        }

        /// <summary>
        /// Event raised when own vehicle was updated
        /// </summary>
        public event AwnClientUpdateEventHandler UpdatingEvent
        {
            // Same compare-and-swap pattern, applied to the updatingHandler field.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            add
            {
                AwnClientUpdateEventHandler e;
                AwnClientUpdateEventHandler s;
                AwnClientUpdateEventHandler t;
                do
                {
                    s = updatingHandler;
                    t = (AwnClientUpdateEventHandler)Delegate.Combine(s, value);
                    // If CompareExchange finds the field already changed, the t built in this pass
                    // is discarded and the loop builds a new one.
                    e = System.Threading.Interlocked.CompareExchange(ref updatingHandler, t, s);
                } while (e != s);
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            remove
            {
                AwnClientUpdateEventHandler e;
                AwnClientUpdateEventHandler s;
                AwnClientUpdateEventHandler t;
                do
                {
                    s = updatingHandler;
                    t = (AwnClientUpdateEventHandler)Delegate.Remove(s, value);
                    e = System.Threading.Interlocked.CompareExchange(ref updatingHandler, t, s);
                } while (e != s);
            }
        }

        ///<summary>
        ///Readonly property for displaying version
        ///</summary>
        [System.ComponentModel.ReadOnly(true)]
        public string About
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                string s2;
                System.Reflection.Assembly a;
                // m_Instance stays null until Active is first switched from false to true outside
                // design mode and initialization, so a component that was never activated takes
                // this branch.
                if (m_Instance == null)
                {
                    s2 = Initializer.PublishListener(2314);
                }
                else if (m_Instance.CalculateSetter())
                {
                    s2 = Initializer.PublishListener(2280)
                         + m_Instance.CallSetter();
                }
                else if (m_Instance.CompareSetter() <= 0)
                {
                    s2 = Initializer.PublishListener(2248);
                }
                else
                {
                    // The number is formatted with the invariant culture, so the text does not
                    // change with the current thread's culture settings.
                    s2 = Initializer.PublishListener(2186) + m_Instance.CompareSetter().ToString(System.Globalization.CultureInfo.InvariantCulture)
                         + Initializer.PublishListener(2224);
                }

                // The name and version are read from the assembly that contains AwnOrderClient,
                // not from the application that hosts it.
                a = System.Reflection.Assembly.GetExecutingAssembly();
                // The result is the assembly name, a separator text, the version and then s2. If
                // Version is null, the ?. yields null and string concatenation treats it as empty,
                // so no exception is thrown.
                return a.GetName().Name
                       + Initializer.PublishListener(2412) + a.GetName().Version?.ToString() + s2;
            }
        }

        /// <summary>
        /// Set Active=True to start component, set Active=False to stop component
        /// </summary>
        [System.ComponentModel.Description("Activate (start) or deactivate (stop) control")]
        [System.ComponentModel.DefaultValue(false)]
        [System.ComponentModel.Category("Behavior")]
        public bool Active
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get => active;
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                // In the designer only the flag is stored, so toggling Active on a form at design
                // time never opens the service or starts a timer.
                if (DesignMode)
                {
                    active = value;
                    return;
                }

                // While isInitializing is set, only the flag is recorded and no start or stop
                // runs.
                if (isInitializing)
                {
                    active = value;
                    return;
                }

                // Only a real change acts: true to false stops, false to true starts, and setting
                // the same value again only reassigns the flag.
                if (active)
                {
                    if (!value)
                    {
                        // Stopping runs DetachService before StopEchoTimer. Keep this order
                        // when changing the shutdown.
                        DetachService();
                        StopEchoTimer();
                    }
                }
                else if (value)
                {
                    // m_Instance is created on every false-to-true change, before ActivateService
                    // runs. About reads this instance afterwards.
                    m_Instance = Invocation.InsertSetter(typeof(AwnOrderClient), this);
                    // If ActivateService throws, execution never reaches the assignment at the
                    // end, so active keeps its old value of false.
                    ActivateService();
                    // StartEchoTimer runs only when m_MonitorConnection is set after ActivateService.
                    if (m_MonitorConnection)
                    {
                        StartEchoTimer();
                    }
                }

                // The flag is updated only after the start or stop steps have finished, so Active
                // reads as true only once activation has completed.
                active = value;
            }
        }

        /// <summary>
        /// IP address of network manager, leave empty to use broadcasts
        /// </summary>
        [System.ComponentModel.Description("IP address of network manager, leave empty to use broadcasts")]
        [System.ComponentModel.Category("Behavior")]
        public string Address
        {
            // Once _Service exists, the getter reports its address rather than the stored
            // value. A value set afterwards is stored but is not what the getter returns while
            // _Service is present.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get => _Service == null ? address : _Service.Address;
            // The setter writes only the field and does not forward the value to an existing
            // _Service.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set => address = value;
        }

        /// <summary>
        /// Both accessors dereference m_Configuration, so it must be set before this property is
        /// read or assigned.
        /// </summary>
        [System.ComponentModel.Category("Behavior")]
        [System.ComponentModel.Description("path and filename of configuration file")]
        public string ConfigFile
        {
            // The value is held by m_Configuration rather than in a field of this class, so reads and
            // writes go through that object.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get => m_Configuration.GetConfigFile();
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set => m_Configuration.SetConfigFile(value);
        }

        /// <summary>
        /// If DeleteOnQuery is true, all lists will be deleted before a query is send.
        /// </summary>
        [System.ComponentModel.Description("clear lists before query is started")]
        [System.ComponentModel.Category("Behavior")]
        [System.ComponentModel.DefaultValue(false)]
        public bool DeleteOnQuery
        {
            // Only the flag is stored here; the clearing itself happens in the query code that
            // reads deleteOnQuery.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get => deleteOnQuery;
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set => deleteOnQuery = value;
        }

        /// <summary>
        /// AwnOrderDisplayAdapter set for order program
        /// </summary>
        [System.ComponentModel.Description("AwnOrderDisplayAdapter used for visualization")]
        [System.ComponentModel.Category("Appearance")]
        public IOrderDisplayAdapter DisplayAdapter
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get => m_DisplayAdapter;
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                // A non-null adapter receives the current order lists, the vehicle list, the
                // display location and the ShowAllOrders setting at the time of assignment. A
                // previously assigned adapter is not changed in this branch.
                if (value != null)
                {
                    m_DisplayAdapter = value;
                    m_DisplayAdapter.SetList(_OwnOrders);
                    m_DisplayAdapter.SetVehicleList(m_VehicleList);
                    m_DisplayAdapter.AllList = m_AllOrders;
                    m_DisplayAdapter.OwnDisplayLocation = m_Configuration.DLoc;
                    // ShowAllOrders is copied once here; later changes to it reach the adapter
                    // only through code that sets it again.
                    m_DisplayAdapter.ShowAllOrders = ShowAllOrders;
                    return;
                }

                // Assigning null detaches the current adapter: its lists are cleared and its Index
                // is set to -1 before the reference is dropped. When no adapter is set, this block
                // is skipped.
                if (m_DisplayAdapter != null)
                {
                    m_DisplayAdapter.SetList(null);
                    m_DisplayAdapter.SetVehicleList(null);
                    m_DisplayAdapter.AllList = null;
                    m_DisplayAdapter.Index = -1;
                }

                m_DisplayAdapter = null;
            }
        }

        [System.ComponentModel.ReadOnly(true)]
        [System.ComponentModel.Browsable(false)]
        public string DataLocation
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                // This is the same m_Configuration.DLoc value that DisplayAdapter hands to the
                // adapter as OwnDisplayLocation.
                return m_Configuration.DLoc;
            }
        }

        /// <summary>
        /// Filter string that is used to filter order list for operators or group
        /// </summary>
        [System.ComponentModel.Description("Filter string used to filter order list for operator or group")]
        [System.ComponentModel.Category("Behavior")]
        [System.ComponentModel.DefaultValue("")]
        public string Filter
        {
            // The filter string is stored only; nothing in these accessors applies it to any list.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get => m_Filter;
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set => m_Filter = value;
        }

        [System.ComponentModel.Description("asanetwork license string for customer order service")]
        [System.ComponentModel.Category("asanetwork")]
        public string License
        {
            // The getter returns whatever m_Configuration.WriteSetter yields, which need not be
            // the exact string that was assigned.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get => m_Configuration.WriteSetter();
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set
            {
                // Values longer than 20 characters are cut to their first 20. For example, a
                // 25-character string keeps characters 0 to 19. A null value throws at Length
                // before m_Configuration is called.
                if (value.Length <= 20)
                {
                    m_Configuration.InstantiateSetter(value);
                    return;
                }

                m_Configuration.InstantiateSetter(value.Substring(0, 20));
            }
        }

        /// <summary>
        /// If <see cref="ListSaveDir"/> contains a valid path, all lists will be saved in a text file when the program is [de]activated
        /// </summary>
        [System.ComponentModel.Description("Path used to save internal lists, if empty, IsolatedStorage is used")]
        [System.ComponentModel.Category("Behavior")]
        [System.ComponentModel.DefaultValue("")]
        public string ListSaveDir
        {
            // Only the path is stored; these accessors do not check whether the path exists.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get => m_ListSaveDir;
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set => m_ListSaveDir = value;
        }
    }
}
