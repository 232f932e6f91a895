/*
 * Runs one echo round trip over a named pipe: the server's MessageReceived handler decodes each
 * request and writes back an Ok response reading "echo " plus its action. Client handlers signal
 * connection and reply, and Main waits up to ten seconds for each before stopping both; exit code
 * 0 means a reply arrived.
 */
using System;
using System.IO.Pipes;
using System.Threading;
using TPipe.Communication;
using TPipe.Server;

// PipeEcho: starts a NamedPipeServer that answers each request, connects a NamedPipeClient,
// sends one request, prints the response the server wrote back, and stops.
class Program
{
    static int Main()
    {
        // The "N" format gives 32 hex digits without hyphens, so each run gets its own pipe name.
        string pipeName = "PipeEcho-" + Guid.NewGuid().ToString("N");
        var connected = new ManualResetEventSlim();
        var answered = new ManualResetEventSlim();
        var stopped = new ManualResetEventSlim();
        string answer = null;

        // Byte transmission mode: message mode is Windows-only.
        var server = new NamedPipeServer(pipeName, 0x7FFF, PipeDirection.InOut, PipeTransmissionMode.Byte);
        server.MessageReceived += (s, e) =>
        {
            Console.WriteLine("Server got {0}: {1}", e.Type, e.Content);
            Request request = RequestEnvelope.deSerializeRequest(e.Content);
            server.Write(ResponseEnvelope.serializeResponse(new Response(request.Id, ResponseStatus.Ok, "echo " + request.Action)));
        };
        server.PipeServerStopped += () => stopped.Set();

        var client = new NamedPipeClient(pipeName);
        // Fires on any property change, but only sets connected once Status reads Connected.
        client.PropertyChanged += (s, e) => { if (client.Status == NamedPipeClient.CommunicationState.Connected) connected.Set(); };
        client.MessageReceived += (s, e) => { answer = e.Content; answered.Set(); };

        server.Start();
        client.Start();
        // On timeout no request is sent, answer stays null and Main returns 1.
        if (connected.Wait(10000))
        {
            client.Write(RequestEnvelope.serializeRequest(new Request("1", "hello")));
            answered.Wait(10000);
        }
        Console.WriteLine(answer != null ? "Client got Response: " + answer : "No response.");

        server.Stop();
        client.Stop();
        // The wait result is ignored, so "Stopped." prints even if the server never raises
        // PipeServerStopped.
        stopped.Wait(10000);
        Console.WriteLine("Stopped.");
        return answer != null ? 0 : 1;
    }
}
