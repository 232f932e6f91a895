/*
 * Runs NamedPipeServer and NamedPipeClient end to end on uniquely named pipes in byte mode. The
 * tests cover connecting, exchanging framed messages in plain and Base64 form, restarting the
 * server after a client leaves, stopping at awkward moments, and dropping a frame the client
 * cannot decrypt. Each test records events into BlockingCollections and waits with timeouts, and
 * it polls Status and State with SpinWait where no event signals the change.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using TPipe.Communication;
using TPipe.Communication.Protocol;
using TPipe.Server;
using TPipe.Utils;
using Xunit;

public class PipeTests
{
    // Byte mode: message mode is Windows-only. A 64-byte buffer makes both ends read each frame in several chunks.
    [Fact]
    public void ServerAndClientExchange_ClientDisconnectRestartsServer_StopStops()
    {
        // Events then run on the thread pool, not on xunit's context that this waiting test holds.
        SynchronizationContext.SetSynchronizationContext(null);
        // A GUID in the name keeps each test's pipe apart from any other pipe.
        var server = new NamedPipeServer("tpipe-x-" + Guid.NewGuid().ToString("N"), 64, PipeDirection.InOut, PipeTransmissionMode.Byte);
        var started = new BlockingCollection<bool>();
        var stopped = new BlockingCollection<bool>();
        var got = new BlockingCollection<RemoteMessageReceivedEventArgs>();
        server.PipeServerStarted += up => started.Add(up);
        server.PipeServerStopped += () => stopped.Add(true);
        // The handler answers every incoming frame as a request, replying Ok with the same id, so
        // the client should see exactly one reply per request.
        server.MessageReceived += (s, e) => { got.Add(e); server.Write(ResponseEnvelope.serializeResponse(new Response(RequestEnvelope.deSerializeRequest(e.Content).Id, ResponseStatus.Ok, "echo"))); };
        server.Start();
        // One server serves both passes, first with plain frames and then with Base64 frames, and
        // each pass uses a fresh client.
        foreach (bool b64 in new[] { false, true })
        {
            // Each pass waits for a fresh PipeServerStarted(true): the first comes from Start, the
            // second from the restart after the previous client left.
            Assert.True(started.TryTake(out bool up, 10000) && up);
            // Both ends are set to the same mode before the client connects.
            server.UseBase64 = b64;
            var client = new NamedPipeClient(server.PipeName, 64) { UseBase64 = b64 };
            // Client and server feed the same collection. The server receives the request before
            // it writes the reply, and the fixed take order below relies on that.
            client.MessageReceived += (s, e) => got.Add(e);
            client.Start();
            Assert.True(SpinWait.SpinUntil(() => server.Status == NamedPipeServer.PipeServerStatus.Connected && client.Status == NamedPipeClient.CommunicationState.Connected, 10000));
            string request = RequestEnvelope.serializeRequest(new Request("id" + b64, "ping"));
            client.Write(request);
            Assert.True(got.TryTake(out var req, 10000));
            Assert.Equal(MessageType.Request, req.Type);
            Assert.Equal(request, req.Content);
            Assert.True(got.TryTake(out var rsp, 10000));
            Assert.Equal(MessageType.Response, rsp.Type);
            Assert.Equal("id" + b64, ResponseEnvelope.deSerializeResponse(rsp.Content).Id);
            // The client's disconnect makes the server raise PipeServerStopped and then start
            // listening again.
            client.Stop();
            Assert.True(stopped.TryTake(out _, 10000));
        }
        // After the last client leaves, the server has restarted once more, so an explicit Stop is
        // needed to end it.
        Assert.True(started.TryTake(out bool again, 10000) && again);
        server.Stop();
        Assert.True(stopped.TryTake(out _, 10000));
        // The event alone does not show that the worker has finished, so State is polled until it
        // reports stopped.
        Assert.True(SpinWait.SpinUntil(() => server.State == NamedPipeServer.PipeState.PIPE_SERVER_STOPPED, 10000));
        Assert.Equal(NamedPipeServer.PipeServerStatus.Stopped, server.Status);
    }

    [Fact]
    public void StopRightAfterStart_StopsTheServer()
    {
        SynchronizationContext.SetSynchronizationContext(null);
        var server = new NamedPipeServer("tpipe-x-" + Guid.NewGuid().ToString("N"), 64, PipeDirection.InOut, PipeTransmissionMode.Byte);
        var stopped = new BlockingCollection<bool>();
        server.PipeServerStopped += () => stopped.Add(true);
        server.Start();
        server.Stop(); // before the worker has made the pipe
        // Stop must still raise PipeServerStopped even though no connection ever existed.
        Assert.True(stopped.TryTake(out _, 10000));
        Assert.True(SpinWait.SpinUntil(() => server.State == NamedPipeServer.PipeState.PIPE_SERVER_STOPPED, 10000));
    }

    [Fact]
    public void ClientStopAfterItStopped_NextStartCanStillBeStopped()
    {
        SynchronizationContext.SetSynchronizationContext(null);
        var client = new NamedPipeClient("tpipe-x-" + Guid.NewGuid().ToString("N"), 64);
        var stopped = new BlockingCollection<bool>();
        client.PipeServerStopped += () => stopped.Add(true);
        // No server listens on this name, so the client is still trying to connect when it is
        // stopped.
        client.Start();
        client.Stop();
        Assert.True(stopped.TryTake(out _, 10000));
        client.Stop(); // nothing left to stop
        // The extra Stop on an already stopped client must leave it able to start again and to
        // raise the event a second time.
        client.Start();
        client.Stop();
        Assert.True(stopped.TryTake(out _, 10000));
    }

    [Fact]
    public void ClientLeavingWithReplyUnread_ServerServesNextClient()
    {
        SynchronizationContext.SetSynchronizationContext(null);
        var server = new NamedPipeServer("tpipe-x-" + Guid.NewGuid().ToString("N"), 64, PipeDirection.InOut, PipeTransmissionMode.Byte);
        var started = new BlockingCollection<bool>();
        server.PipeServerStarted += up => started.Add(up);
        server.Start();
        Assert.True(started.TryTake(out _, 10000));
        // A raw stream client is used instead of NamedPipeClient, so nothing ever reads the
        // server's frame.
        using (var first = new NamedPipeClientStream(".", server.PipeName, PipeDirection.InOut))
        {
            first.Connect(10000);
            Assert.True(SpinWait.SpinUntil(() => server.Status == NamedPipeServer.PipeServerStatus.Connected, 10000));
            server.Write("reply"); // left unread: closing resets the server's read
        }
        // Disposing the stream disconnects it, and the server has to recover and raise
        // PipeServerStarted(true) again.
        Assert.True(started.TryTake(out bool up, 10000) && up);
        var client = new NamedPipeClient(server.PipeName, 64);
        var got = new BlockingCollection<string>();
        client.MessageReceived += (s, e) => got.Add(e.Content);
        client.Start();
        Assert.True(SpinWait.SpinUntil(() => server.Status == NamedPipeServer.PipeServerStatus.Connected && client.Status == NamedPipeClient.CommunicationState.Connected, 10000));
        server.Write("second");
        // The first text the new client receives must be "second", so nothing from the earlier
        // connection reaches it.
        Assert.True(got.TryTake(out string m, 10000));
        Assert.Equal("second", m);
        client.Stop();
        server.Stop();
    }

    [Fact]
    public void FramesWrittenInARow_AllArriveOnBothSides()
    {
        SynchronizationContext.SetSynchronizationContext(null);
        var server = new NamedPipeServer("tpipe-x-" + Guid.NewGuid().ToString("N"), 64, PipeDirection.InOut, PipeTransmissionMode.Byte);
        var client = new NamedPipeClient(server.PipeName, 64);
        var atServer = new BlockingCollection<string>();
        var atClient = new BlockingCollection<string>();
        server.MessageReceived += (s, e) => atServer.Add(e.Content);
        client.MessageReceived += (s, e) => atClient.Add(e.Content);
        server.Start();
        client.Start();
        Assert.True(SpinWait.SpinUntil(() => server.Status == NamedPipeServer.PipeServerStatus.Connected && client.Status == NamedPipeClient.CommunicationState.Connected, 10000));
        // Each message is a digit followed by 100 'x', 101 characters in all, larger than the
        // 64-byte buffer, so every frame needs several reads. The leading digit also makes the
        // sorted order equal to the sending order.
        string[] sent = Enumerable.Range(0, 3).Select(i => i + new string('x', 100)).ToArray();
        foreach (string m in sent)
        {
            // Writes from both sides are interleaved, so each end is reading while it writes.
            client.Write(m);
            server.Write(m);
        }
        foreach (var got in new[] { atServer, atClient })
            Assert.Equal(sent, sent.Select(_ => got.TryTake(out string m, 10000) ? m : null).OrderBy(m => m));
        client.Stop();
        server.Stop();
    }

    [Fact]
    public void ClientDropsFrameItCannotDecrypt()
    {
        SynchronizationContext.SetSynchronizationContext(null);
        string name = "tpipe-x-" + Guid.NewGuid().ToString("N");
        // Encrypted with "secret" (see CodecTests), then a frame under the pipe's own password.
        byte[] bad = Convert.FromBase64String("U2FsdGVkX1/CVlc61HhqhmWA6ror/g9x3TAdN2VB678=");
        byte[] good = new OpensslCompatibleAES(Encoding.Unicode).CryptToByteArray("CHANGE_ME_PIPE_PASSWORD", "good");
        // A bare server stream writes hand-built frames, so the client can be handed a payload it
        // cannot decrypt.
        using (var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte))
        {
            // A buffer of exactly the bad frame's size, so the good frame begins a new read.
            var client = new NamedPipeClient(name, 6 + bad.Length);
            var got = new BlockingCollection<string>();
            client.MessageReceived += (s, e) => got.Add(e.Content);
            client.Start();
            server.WaitForConnection();
            foreach (byte[] p in new[] { bad, good })
                server.Write(new byte[] { 253, 252 }.Concat(BitConverter.GetBytes(p.Length)).Concat(p).ToArray(), 0, 6 + p.Length);
            // The bad frame raises no event and the client keeps reading, so the good frame still
            // arrives.
            Assert.True(got.TryTake(out string m, 10000));
            Assert.Equal("good", m);
            Assert.False(got.TryTake(out _, 500)); // events may arrive out of order
            client.Stop();
        }
    }
}
