/*
 * Declares the delegate types for AwnClient update, delete, message and query events, each taking
 * the sender and its own event-args type.
 */
namespace CyneRa.AwnClient
{
    public delegate void AwnClientUpdateEventHandler(object sender, AwnClientUpdateEventArgs e);

    public delegate void AwnClientDeleteEventHandler(object sender, AwnClientDeleteEventArgs e);

    public delegate void AwnClientMessageEventHandler(object sender, AwnClientMessageEventArgs e);

    public delegate void AwnClientQueryEventHandler(object sender, AwnClientQueryEventArgs e);
}
