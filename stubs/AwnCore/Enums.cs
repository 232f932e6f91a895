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
        OrderList,
        OrderComplete,
        Alphaneric,
        AsaResultTime,
        AsaResultRefTicket,
        AsaResultMachine,
        MaterialStreamToLagerRequest,
        LagerToMaterialStreamRequest,
        MaterialStreamToLagerData,
        LagerToMaterialStreamData,
        TimeInvoke,
        LoadInvoke,
        SessionID,
        SendOrder,
        SendLicensePlate,
        DataId,
        Ref0,
        Ref9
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
        Cancel,
        View,
        Create,
        Write,
        Select,
        Rule,
        Purged,
        Finish,
        AsaResult,
        AsaError,
        AsaStop,
        Result,
        Renew,
        Flush,
        Exit,
        Entity
    }

    public enum AwnOrderState
    {
        // DataGridStateColumn relies on New, NotCompleted and Active coming first.
        New,
        NotCompleted,
        Active,
        Free,
        Undefined,
        NewOrder,
        NewVehicle,
        Created,
        Accepted,
        Confirmed,
        Announced,
        ReadyForPickup,
        AwaitingPickup,
        Choice,
        Processed,
        Started,
        Activated,
        Updated,
        Paused,
        Break,
        Interrupted,
        Unfinished,
        Finish,
        Finished,
        Complete,
        Completed,
        Done,
        Print,
        Abort,
        Aborted,
        Cancelled,
        Delete,
        Error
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
        AlreadyInOrderList
    }

    public enum AwnDateTimeType
    {
        Void,
        Now,
        DateNow,
        Server,
        Remote
    }

    public enum AwnHeaderId
    {
        Posting,
        SPS50Id
    }

    public enum AwnMessageSeverity
    {
        Warning,
        Error,
        Fault,
        Critical,
        Fatal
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
