namespace CyneRa.ValdaBex;

public enum AwnResultMode
{
    ReadOnly = 0,
    DoQuery = 1
};

/// <summary>
/// None is 0, so a default-initialised value means no error.
/// </summary>
public enum ValdaBexError
{
    None = 0,
    MasterAlreadyRunning,
    NoMasterIsRunning,
    NetmanMessage,
    DemoLimitation
};

public enum ValdaBexMode
{
    /// <summary>
    /// Master is 0, so an unset mode defaults to Master.
    /// </summary>
    Master = 0,
    Slave,
    Auto,
    Monitor
};

public enum ValdaBexDebugLevel
{
    None = 0,
    OnlyErrors,
    ErrorsAndMessages,
    All
};
