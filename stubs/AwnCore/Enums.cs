// Stand-in for the enums of the core library CyneRa.AwnCore (not available here).
// Every member name the project uses is present; names share a value only where the project's
// code shows they are one thing (see the comments).
namespace CyneRa.AwnCore
{
    public enum AwnReferenceId
    {
        None,
        // The order list (Routing/ORDER) and its vehicle entries (Node/ORDERITEM) are queried as
        // Order and Vehicle and stored in the same order collections.
        Order,
        Routing = Order,
        ORDER = Order,
        Vehicle,
        Node = Vehicle,
        ORDERITEM = Vehicle,
        // AwnOrderClient queries Order and Vehicle and handles the answers as LoadInvoke (order
        // lists) and TimeInvoke (vehicle list).
        LoadInvoke = Order,
        TimeInvoke = Vehicle,
        OrderList,
        OrderComplete,
        Alphaneric,
        AsaResultTime,
        AsaResultRefTicket,
        AsaResultMachine,
        SessionID,
        SendOrder,
        SendLicensePlate,
        DataId,
        Ref0,
        Ref9,
        // OrderStateHandler takes orders and vehicles (and queries them on connect, -5
        // and 0) under the Request names and asks for its configuration under the Data names,
        // where its twin WriterIndexerTask uses Order/Vehicle and OrderList/OrderComplete.
        MaterialStreamToLagerRequest = Order,
        LagerToMaterialStreamRequest = Vehicle,
        MaterialStreamToLagerData = OrderList,
        LagerToMaterialStreamData = OrderComplete
    }

    public enum AwnOperation
    {
        // Data adds only what is missing, Deleted removes (AwnBaseCollection.Process); the vehicle
        // operations of AwnOrderItemsCollection.Process follow the same three cases.
        Data,
        GETREFLIST = Data,
        Delete,
        Deleted = Delete,
        DELETE = Delete,
        Update,
        VEHICLE = Update,
        Add,
        LIST,
        Query,
        Write,
        Select,
        Purged,
        Finish,
        AsaResult,
        AsaError,
        AsaStop,
        Renew,
        Flush,
        Entity,
        // OrderStateHandler and its twin WriterIndexerTask (the same order-state handler
        // under other names) use these names at the same places: Cancel where the twin has Delete
        // (delete an order, a vehicle, empty query answer), View where it has Update (stored and
        // answered sends), Rule where it has Add (a repeat insert throws
        // AwnAlreadyInsertedException), Exit where it has Flush (last send of a query answer).
        // Create, the service's query operation, has a value of its own: AwnOrderClient sends
        // StartOrder and UpdateOrder with Query, which must reach the state rules (ApplyOrderState).
        Create,
        Cancel = Delete,
        View = Update,
        Rule = Add,
        Exit = Flush,
        // AwnOrderClient counts a Result item and ends its query on it, as the order service
        // marks the last send of its answer Exit (its twin: Flush): the two ends of one exchange.
        Result = Flush
    }

    public enum AwnOrderState
    {
        // DataGridStateColumn relies on New, NotCompleted and Active coming first.
        //
        // Service and client meet on these values. OrderStateHandler.ApplyOrderState takes
        // Undefined, Confirmed, Announced, Break, Complete, and RaiseOrderState raises the state it
        // took; AwnOrderManagement.HandleOrderState turns New, Unfinished, Activated, Finished,
        // Interrupted, Aborted, Updated into the OrderItem*Event of that state. Both switches list
        // their cases in ascending value order (as does AwnOrderClient's own EndSelectedOrder switch:
        // Error, Finished, Interrupted, Print), and position by position they are one state:
        // Undefined = New (a new order raises OrderItemUpdatedEvent), Confirmed = Unfinished,
        // Announced = Activated, Break = Finished, Complete = Interrupted. The restart path
        // (order state Delete) raises Delete, which HandleOrderState must see as Aborted; the twin
        // WriterIndexerTask restarts on Aborted where the program restarts on Delete.
        // The client: StartOrder sets Processed, which ApplyOrderState must take as the started state
        // Announced (HasAnnouncedItem keeps an order with an Announced position from deletion, the
        // twin's HasStartedOrder looks for Started); FinishOrder sends Finish = Break; AbortOrder
        // sends Abort = Delete (restart with BeforeAbortOrderEvent, OrderItemAbortedEvent);
        // InterruptOrder sends Interrupted = Complete; UnfinishOrder sends Unfinished = Confirmed.
        // The twin WriterIndexerTask names the same places NewOrder, Cancelled, Started, Finished,
        // NewVehicle; OrderQueryFilter skips Completed where its twin Merchant skips Done.
        New,
        // AwnOrderClient selects Created, ReadyForPickup or Accepted orders and starts New,
        // Interrupted or Unfinished ones: position by position one state.
        Created = New,
        Undefined = New,
        NewOrder = New,
        NotCompleted,
        Unfinished = NotCompleted,
        // UnfinishOrder passes Unfinished, which AwnOrderClient handles (UnfinishingEvent) as Error.
        Error = Unfinished,
        Confirmed = Unfinished,
        Cancelled = Unfinished,
        // See Created: selected as Accepted, started as Unfinished.
        Accepted = Unfinished,
        Active,
        Activated = Active,
        Processed = Active,
        // AwnOrderClient starts an order as Processed and finishes, aborts or resumes it only in
        // Choice; with multiple orders a running (AwaitingPickup) order can be selected again.
        Choice = Processed,
        AwaitingPickup = Processed,
        Announced = Processed,
        Started = Processed,
        Finish,
        // FinishOrder passes Finish, which AwnOrderClient handles (FinishingEvent) as Finished.
        Finished = Finish,
        Break = Finish,
        Interrupted,
        Complete = Interrupted,
        NewVehicle = Interrupted,
        // See Created: selected as ReadyForPickup, started as Interrupted.
        ReadyForPickup = Interrupted,
        Abort,
        // AbortOrder passes Abort, which AwnOrderClient handles (TerminatingEvent) as Print.
        Print = Abort,
        Aborted = Abort,
        Delete = Abort,
        Updated,
        Free,
        Paused,
        Completed,
        Done = Completed
    }

    public enum AwnResult
    {
        Free,
        NoError,
        Apt,
        Cond,
        Nok,
        Interrupted,
        OrderRestore,
        // OrderStateHandler.HandleDeleteState sets AlreadyInOrderList on a restarted order
        // where its twin WriterIndexerTask.RestartOrder sets NoError.
        AlreadyInOrderList = NoError
    }

    public enum AwnDateTimeType
    {
        Void,
        Now,
        DateNow,
        Server,
        // OrderStateHandler stamps its connect queries and restarts with Now where its
        // twin WriterIndexerTask uses Remote.
        Remote = Now
    }

    public enum AwnHeaderId
    {
        Posting,
        // OrderStateHandler.SendQueryResults marks query answers SPS50Id where its twin
        // WriterIndexerTask.PostSends marks them Posting.
        SPS50Id = Posting
    }

    public enum AwnMessageSeverity
    {
        Warning,
        Error,
        Fault,
        // OrderStateHandler raises Error and Fatal messages as errors where its twin
        // WriterIndexerTask raises Error and Critical; AwnOrderManagement captions Fault with the
        // same hidden-string entry (12148) that AwnResultManagement uses for Fatal.
        Critical = Fault,
        Fatal = Fault
    }

    public enum AwnRepeat
    {
        NeverAccepted,
        Once,
        Seldom,
        Secondly,
        OnlyError,
        Text,
        Task
    }

    public enum AwnServiceState
    {
        Connecting,
        ServiceReady
    }

    public enum AwnDIQuality
    {
        Normal,
        Medium
    }

    public enum AwnDOQuality
    {
        Normal,
        Medium
    }
}
