/*
 * Exercises the codec layer without any pipe: OpensslCompatibleAES round trips in text, Base64 and
 * byte form, decryption of a ciphertext made by the openssl command line, the JSON envelopes for
 * requests and responses, and TBus, which rebuilds JSON objects from arbitrarily split text chunks
 * and raises MessageReceived once per complete object. The TBus tests collect events in a
 * BlockingCollection and take them with timeouts, so a missing event fails the test instead of
 * hanging it.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using TPipe.Communication;
using TPipe.Communication.Protocol;
using TPipe.Utils;
using Xunit;

public class CodecTests
{
    [Fact]
    public void AesRoundTripsTextBase64AndBytesWithSaltedHeader()
    {
        // "héllo" has a character outside ASCII, so using one encoding to encrypt and another to
        // decrypt would change the text.
        var aes = new OpensslCompatibleAES(Encoding.Unicode);
        byte[] ct = aes.CryptToByteArray("pw", "héllo");
        // The first 8 bytes of the ciphertext are the openssl salt header in ASCII, and the salt
        // follows it.
        Assert.Equal("Salted__", Encoding.ASCII.GetString(ct, 0, 8));
        Assert.Equal("héllo", aes.DecryptFromByteArray("pw", ct));
        // The text was written through a StreamWriter, so the bytes begin with the encoding's preamble.
        Assert.Equal(Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes("héllo")), aes.DecryptFromBytesToBytes("pw", ct));
        string b64 = aes.CryptToBase64("pw", "héllo");
        Assert.StartsWith("U2FsdGVkX1", b64); // "Salted__"
        Assert.Equal("héllo", aes.DecryptFromBase64("pw", b64));
        // Fixed zero salt, no header.
        Assert.Equal("héllo", aes.DecryptFromByteArrayFixedSalt("pw", aes.CryptToBytesFixedSalt("pw", "héllo")));
        // The byte overloads round-trip raw bytes exactly, with no encoding preamble added, unlike
        // the text path above.
        Assert.Equal(new byte[] { 1, 2, 3 }, aes.DecryptFromBytesToBytesFixedSalt("pw", aes.CryptToBytesFixedSalt("pw", new byte[] { 1, 2, 3 })));
    }

    [Fact]
    public void AesDecryptsOpensslOutput_WrongPasswordThrows()
    {
        // printf 'hello openssl' | openssl enc -aes-256-cbc -md md5 -pass pass:secret -base64
        const string fromOpenssl = "U2FsdGVkX1/CVlc61HhqhmWA6ror/g9x3TAdN2VB678=";
        var aes = new OpensslCompatibleAES();
        // This only matches if the key and IV are derived the same way as openssl with -md md5
        // derives them.
        Assert.Equal("hello openssl", aes.DecryptFromBase64("secret", fromOpenssl));
        // A wrong password has to surface as a CryptographicException rather than as garbled text.
        Assert.Throws<CryptographicException>(() => aes.DecryptFromBase64("wrong", fromOpenssl));
    }

    [Fact]
    public void EnvelopesUseTheirJsonKeys()
    {
        var req = new Request("1", "go");
        // 5L is stored as a long. It serializes as the bare number 5 and reads back as a long,
        // which the object comparison below needs, because a boxed int 5 does not equal a boxed
        // 5L.
        req.PutExtra("n", 5L);
        string rq = RequestEnvelope.serializeRequest(req);
        Assert.Equal("{\"req\":{\"id\":\"1\",\"action\":\"go\",\"data\":{\"n\":5}}}", rq);
        Request back = RequestEnvelope.deSerializeRequest(rq);
        Assert.Equal(new object[] { "1", "go", 5L }, new[] { back.Id, back.Action, back.GetExtra("n") });
        string rs = ResponseEnvelope.serializeResponse(new Response("1", ResponseStatus.Pending, "wait"));
        // Status is written by its name, and an empty data object is still emitted.
        Assert.Equal("{\"rsp\":{\"id\":\"1\",\"status\":\"Pending\",\"message\":\"wait\",\"data\":{}}}", rs);
        Assert.False(ResponseStatus.IsOk(ResponseEnvelope.deSerializeResponse(rs).Status));
        // IsOk is true for "ok" and also when the status is missing (null).
        Assert.True(ResponseStatus.IsOk("ok") && ResponseStatus.IsOk(null));
        // Text that is not JSON is classified as Unknown instead of throwing.
        Assert.Equal(new[] { MessageType.Request, MessageType.Response, MessageType.Unknown },
            new[] { rq, rs, "not json" }.Select(TBus.GetMessageType).ToArray());
    }

    [Fact]
    public void EnvelopesGiveNullForEmptyInput()
    {
        // Empty input yields null rather than an exception.
        Assert.Null(RequestEnvelope.deSerializeRequest(""));
        Assert.Null(ResponseEnvelope.deSerializeResponse(""));
    }

    [Fact]
    public void TBusDropsTextBeforeFirstBraceAndSplitsTwoMessagesInOneChunk()
    {
        var bus = new TBus();
        var got = new BlockingCollection<MessageReceivedEventArgs>();
        bus.MessageReceived += (s, e) => got.Add(e);
        // "noise" comes before any brace and is discarded. The request object is cut mid-value and
        // only completes in the next chunk.
        bus.Enqueue("noise{\"req\":{\"id\":");
        // This chunk finishes the request. The stray "x" between objects is dropped, a whole
        // response follows, and a third object starts but never closes.
        bus.Enqueue("\"1\"}}x{\"rsp\":{}}{\"open\"");
        // Two events are expected. A timeout gives null, and sorting by type keeps the assertions
        // independent of arrival order.
        var all = new[] { 0, 1 }.Select(_ => got.TryTake(out var e, 5000) ? e : null).OrderBy(e => e?.Type).ToArray();
        Assert.Equal("{\"req\":{\"id\":\"1\"}}", all[0]?.Content);
        Assert.Equal(MessageType.Request, all[0].Type);
        Assert.Equal("{\"rsp\":{}}", all[1]?.Content);
        Assert.Equal(MessageType.Response, all[1].Type);
        Assert.False(got.TryTake(out _, 300)); // "{\"open\"" waits for its closing brace
    }

    [Fact]
    public void TBusIgnoresBracesInStrings_AndServesEveryListener()
    {
        var bus = new TBus();
        var got = new BlockingCollection<string>();
        bus.MessageReceived += (s, e) => got.Add("a" + e.Content);
        bus.MessageReceived += (s, e) => got.Add("b" + e.Content);
        // The id value holds a closing brace, an opening brace and an escaped quote, so the
        // scanner has to track string state and backslash escapes; counting raw braces would end
        // the message early.
        string msg = "{\"req\":{\"id\":\"}{\\\"}\"}}";
        bus.Enqueue(msg);
        // Each listener adds its own tag, so one message must produce exactly one event per
        // handler.
        var all = new[] { 0, 1 }.Select(_ => got.TryTake(out var m, 5000) ? m : null).OrderBy(m => m).ToArray();
        Assert.Equal(new[] { "a" + msg, "b" + msg }, all);
        Assert.False(got.TryTake(out _, 300));
    }
}
