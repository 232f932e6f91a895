/*
 * Declares the delegate types for ValdaBex events: the before-delete check on orders, order state
 * changes, files, errors, log lines, master, station count changes, vehicles and queries. Each
 * takes the sender and a dedicated event-args type.
 */
namespace CyneRa.ValdaBex
{
    public delegate void AwnBeforeDeleteOrderEventHandler(object sender, AwnBeforeDeleteOrderEventArgs e);

    public delegate void AwnOrderStateEventHandler(object sender, AwnOrderStateEventArgs e);

    public delegate void AwnFileEventHandler(object sender, AwnFileEventArgs e);

    public delegate void ValdaBexErrorEventHandler(object sender, ValdaBexErrorEventArgs e);

    public delegate void ValdaBexLogMessageEventHandler(object sender, ValdaBexLogMessageEventArgs e);

    public delegate void AwnMasterEventHandler(object sender, AwnMasterEventArgs e);

    public delegate void AwnStationCountChangedEventHandler(object sender, AwnStationCountEventArgs e);

    public delegate void AwnVehicleEventHandler(object sender, AwnVehicleEventArgs e);

    public delegate void AwnQueryEventHandler(object sender, AwnQueryEventArgs e);
}
