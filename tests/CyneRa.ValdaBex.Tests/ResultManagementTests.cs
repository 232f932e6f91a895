/*
 * Runs the result-management service against stored and live results. Store builds services that
 * send results under a DId, and Send adds a reference, position, operation and data to each.
 * Create builds the queried service and adds it to owned for reverse disposal. Start puts a
 * licence into the private _licenseWrapper field before activating. Tests wait on
 * QueryFinishedEvent, ConnectEvent and DisconnectEvent through blocking collections, semaphores
 * and reset events, because those events arrive on other threads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using CyneRa.AwnCore;
using CyneRa.AwnCore.Interfaces;
using CyneRa.Candidates;
using ValdaBex.Net.Expressions;
using Xunit;

// The test classes share the process-wide network-manager stand-in.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyneRa.ValdaBex.Tests
{
    /// <summary>
    /// A query started while inactive switches the service on for it and off after it; the
    /// stand-in raises that disconnect later on its event thread, so a test that counts
    /// disconnects waits for it before the next query. Starts through the licence check
    /// go behind it: the test sets the internal licence info and starts with BeginInit / Active =
    /// true / EndInit. The stand-in reads DoSimpleQuery's last argument as the position, so the
    /// queries pass -5 (any).
    /// </summary>
    public sealed class ResultManagementTests : IDisposable
    {
        /// <summary>
        /// Bound for every Take and event wait in this class.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Default reference for Send and for the queries; results sent under other reference kinds
        /// are what the filtering tests expect to be skipped.
        /// </summary>
        private const AwnReferenceId Ticket = AwnReferenceId.AsaResultRefTicket;
        private readonly List<IDisposable> owned = new List<IDisposable>();

        public void Dispose()
        {
            // Newest first: the queried service is disposed before the stores it was created
            // after.
            for (int i = owned.Count - 1; i >= 0; i--)
                owned[i].Dispose();
        }

        private AwnResultManagement Create(string dId)
        {
            AwnResultManagement m = new AwnResultManagement { DId = dId };
            owned.Add(m);
            return m;
        }

        /// <summary>Standard licence unless a trial is asked for (then an expired one).</summary>
        private static void Start(AwnResultManagement m, bool expiredTrial = false)
        {
            // The private field here is named _licenseWrapper, unlike licenseWrapper in the order
            // service, so the two Start helpers are not interchangeable.
            FieldInfo field = typeof(AwnResultManagement).GetField("_licenseWrapper", BindingFlags.Instance | BindingFlags.NonPublic);
            field.SetValue(m, new Wrapper("customer", !expiredTrial, expiredTrial, 0, 1));
            m.BeginInit();
            m.Active = true;
            m.EndInit();
        }

        private AwnService Store(string dId)
        {
            // No LoginOnActive. The store only sends under its DId, and the network keeps what it
            // sends for later queries.
            AwnService s = new AwnService { DId = dId, DLoc = "STORE", Active = true };
            owned.Add(s);
            return s;
        }

        /// <summary>Results are keyed by date: each send gets its own time stamp.</summary>
        private static void Send(AwnService s, string ticket, int pos, AwnOperation operation, AwnReferenceId id = Ticket, IAwnData data = null)
        {
            IAwnSend send = AwnFactory.CreateAwnSend(null);
            send.Reference.Id = id;
            send.Reference.Reference = ticket;
            send.Pos = pos;
            send.Operation = operation;
            // Default data is an AwnFile named "result" plus the position; position 2 gives
            // "result2", which the Active test reads back.
            send.Data = data ?? new AwnFile("result" + pos);
            s.Send(send);
            Thread.Sleep(2);
        }

        private static string Unique() => Guid.NewGuid().ToString("N");

        private static T Take<T>(BlockingCollection<T> items)
        {
            // A failed TryTake within Wait fails the test instead of blocking forever.
            Assert.True(items.TryTake(out T item, Wait));
            return item;
        }

        [Fact]
        public void StartQuery_CollectsTheStoredResultsUntilFinish()
        {
            string ticket = Unique();
            // The network manager answers a query with what is stored under the DId it asks under.
            AwnService store = Store("QUERY11");
            // Four stored items: ticket positions 1 and 2, another ticket at 3, and the ticket's
            // Finish at 4.
            Send(store, ticket, 1, AwnOperation.AsaResult);
            Send(store, ticket, 2, AwnOperation.AsaResult);
            Send(store, Unique(), 3, AwnOperation.AsaResult);
            Send(store, ticket, 4, AwnOperation.Finish);
            // Created after the sends, so only stored results can answer; it is never started, so
            // the query switches it on and off itself.
            AwnResultManagement m = Create("QUERY11");
            List<int> running = new List<int>();
            AwnQueryEventArgs finished = null;
            ManualResetEventSlim off = new ManualResetEventSlim();
            m.QueryRunningEvent += (s, e) => running.Add(e.QueryCount);
            m.QueryFinishedEvent += (s, e) => finished = e;
            m.DisconnectEvent += (s, e) => off.Set();

            m.StartQuery("QUERY11", "LICENCE", Ticket, ticket, new AwnDateTime(), -5);
            Assert.True(off.Wait(Wait));
            // Positions 1, 2 and the Finish at 4 are counted one by one as 1, 2, 3; position 3
            // belongs to another ticket and is skipped.
            Assert.Equal(new[] { 1, 2, 3 }, running);
            // The Finish item is collected too and ends the query.
            Assert.Equal(AwnOperation.Finish, finished.Send.Operation);
            Assert.Equal(3, finished.QueryCount);
            // The query ended on its Finish, not on timeout or stop.
            Assert.False(finished.TimeOut || finished.Stopped);
            Assert.Equal(3, m.QueryResults.Count);
            Assert.False(m.QueryIsRunning);
        }

        [Fact]
        public void StartQuery_FromQueryFinishedEvent_RunsTheNewQuery()
        {
            string first = Unique(), second = Unique();
            AwnService store = Store("AGAIN12");
            // The first ticket has only a Finish; the second has one result and its Finish.
            Send(store, first, 1, AwnOperation.Finish);
            Send(store, second, 2, AwnOperation.AsaResult);
            Send(store, second, 3, AwnOperation.Finish);
            AwnResultManagement m = Create("AGAIN12");
            BlockingCollection<AwnQueryEventArgs> finished = new BlockingCollection<AwnQueryEventArgs>();
            int count = 0;
            m.QueryFinishedEvent += (s, e) =>
            {
                // Only the first finish starts a new query; the handler's count keeps the second
                // finish from starting a third.
                if (++count == 1)
                    m.StartQuery("AGAIN12", "LICENCE", Ticket, second, new AwnDateTime(), -5);
                finished.Add(e);
            };

            m.StartQuery("AGAIN12", "LICENCE", Ticket, first, new AwnDateTime(), -5);
            // The first query counted only its Finish; the query started inside the handler then
            // counts its result and Finish, giving 2.
            Assert.Equal(1, Take(finished).QueryCount);
            AwnQueryEventArgs again = Take(finished);
            Assert.Equal(2, again.QueryCount);
            Assert.Equal(AwnOperation.Finish, again.Send.Operation);
        }

        [Fact]
        public void Query_WhoseRunningHandlerThrows_IsLoggedAndEndsOnTimeout()
        {
            string ticket = Unique();
            AwnService store = Store("THROW13");
            Send(store, ticket, 1, AwnOperation.Finish);
            AwnResultManagement m = Create("THROW13");
            // The stored Finish is never taken as the end, so the query ends after this 300 ms
            // timeout.
            m.QueryTimeout = 300;
            BlockingCollection<AwnQueryEventArgs> finished = new BlockingCollection<AwnQueryEventArgs>();
            ConcurrentQueue<string> log = new ConcurrentQueue<string>();
            m.LogMessageEvent += (s, e) => log.Enqueue(e.LogMessage);
            m.QueryRunningEvent += (s, e) => throw new InvalidOperationException("handler failed");
            m.QueryFinishedEvent += (s, e) => finished.Add(e);

            m.StartQuery("THROW13", "LICENCE", Ticket, ticket, new AwnDateTime(), -5);
            Assert.True(Take(finished).TimeOut);
            Assert.False(m.QueryIsRunning);
            // The handler's exception message shows up in the log instead of escaping StartQuery.
            Assert.Contains(log, line => line.Contains("handler failed"));
        }

        [Fact]
        public void Query_EndsOnTimeoutOrStop_AndRefusesWhatTheCodeRefuses()
        {
            AwnResultManagement m = Create("QUERY21");
            // Used as the licence when StartQuery gets none together with no DId.
            m.License = "LICENCE";
            m.QueryTimeout = 300;
            BlockingCollection<AwnQueryEventArgs> finished = new BlockingCollection<AwnQueryEventArgs>();
            SemaphoreSlim off = new SemaphoreSlim(0);
            m.QueryFinishedEvent += (s, e) => finished.Add(e);
            m.DisconnectEvent += (s, e) => off.Release();

            // No DId: the DId and licence of the properties are used.
            m.StartQuery(null, null, Ticket, Unique(), new AwnDateTime(), -5);
            AwnQueryEventArgs timedOut = Take(finished);
            Assert.True(timedOut.TimeOut);
            Assert.False(timedOut.Stopped);
            // The disconnect after the timed-out query is awaited before the next call. StopQuery
            // with no query running throws.
            Assert.True(off.Wait(Wait));
            Assert.Throws<InvalidOperationException>(() => m.StopQuery());
            // An explicit DId with a null licence is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => m.StartQuery("QUERY22", null, Ticket, Unique(), new AwnDateTime(), -5));

            // A DId with the demo prefix gets its fixed licence.
            m.QueryTimeout = 5000;
            m.StartQuery(ProcessInitializerCandidate.ResolveFactory(12430) + "Q", null, Ticket, Unique(), new AwnDateTime(), -5);
            // A second start while a query runs throws.
            Assert.Throws<InvalidOperationException>(() => m.StartQuery(null, null, Ticket, Unique(), new AwnDateTime(), -5));
            m.StopQuery();
            AwnQueryEventArgs stopped = Take(finished);
            Assert.True(stopped.Stopped);
            Assert.False(stopped.TimeOut);
            // A stop raises exactly one finish event, marked Stopped and not TimeOut.
            Assert.Empty(finished);
        }

        [Fact]
        public void Query_TakesOnlyResultsOfItsReference_AndEndsOnPurgedOrAnOrderFinish()
        {
            string ticket = Unique();
            AwnService store = Store("STORE31");
            AwnResultManagement m = Create("QUERY31");
            BlockingCollection<AwnQueryEventArgs> finished = new BlockingCollection<AwnQueryEventArgs>();
            SemaphoreSlim connected = new SemaphoreSlim(0), off = new SemaphoreSlim(0);
            m.QueryFinishedEvent += (s, e) => finished.Add(e);
            m.ConnectEvent += (s, e) => connected.Release();
            m.DisconnectEvent += (s, e) => off.Release();

            m.StartQuery("QUERY31", "LICENCE", Ticket, ticket, new AwnDateTime(), -5);
            // The query is live before the store sends, so these results reach it as they arrive,
            // across two DIds.
            Assert.True(connected.Wait(Wait));
            // An AsaResultTime reference is not the queried kind and is skipped; position 2
            // counts; Purged ends the query without being counted, giving QueryCount 1.
            Send(store, ticket, 1, AwnOperation.AsaResult, AwnReferenceId.AsaResultTime);
            Send(store, ticket, 2, AwnOperation.AsaResult);
            Send(store, ticket, 3, AwnOperation.Purged);
            AwnQueryEventArgs purged = Take(finished);
            Assert.Equal(AwnOperation.Purged, purged.Send.Operation);
            Assert.Equal(1, purged.QueryCount);
            Assert.Equal(2, m.QueryResults[0].Pos);
            Assert.True(off.Wait(Wait));

            // An order is no result; its Finish ends the query without a send.
            m.StartQuery("QUERY31", "LICENCE", Ticket, Unique(), new AwnDateTime(), -5);
            Assert.True(connected.Wait(Wait));
            // Both order items carry the earlier ticket, yet the order's Finish still ends this
            // query, with no send and a count of 0.
            Send(store, ticket, 4, AwnOperation.AsaResult, Ticket, new AwnOrder());
            Send(store, ticket, 5, AwnOperation.Finish, Ticket, new AwnOrder());
            AwnQueryEventArgs ended = Take(finished);
            Assert.Null(ended.Send);
            Assert.Equal(0, ended.QueryCount);
        }

        [Fact]
        public void Active_RaisesEachResult_AndADisconnectEndsTheQuery()
        {
            // A DId already logged in gives a Warning, which is passed on through MessageWaitingEvent only.
            AwnService store = Store("ACTIVE41");
            AwnResultManagement m = Create("ACTIVE41");
            IAwnMessage message = null;
            ValdaBexErrorEventArgs error = null;
            ManualResetEventSlim messaged = new ManualResetEventSlim();
            BlockingCollection<AwnFileEventArgs> results = new BlockingCollection<AwnFileEventArgs>();
            BlockingCollection<AwnQueryEventArgs> finished = new BlockingCollection<AwnQueryEventArgs>();
            m.MessageWaitingEvent += (s, e) => { message = m.Message; messaged.Set(); };
            m.ErrorEvent += (s, e) => error = e;
            m.ResultEvent += (s, e) => results.Add(e);
            m.QueryFinishedEvent += (s, e) => finished.Add(e);
            Start(m);
            Assert.True(messaged.Wait(Wait));
            Assert.Equal(AwnMessageSeverity.Warning, message.Severity);
            // The handler has already read Message, and the second read returns null.
            Assert.Null(m.Message);
            Assert.Null(error);

            string ticket = Unique();
            // The Ref0 send is not raised. The first ResultEvent comes from position 2 with its
            // "result2" file.
            Send(store, ticket, 1, AwnOperation.AsaResult, AwnReferenceId.Ref0);
            Send(store, ticket, 2, AwnOperation.AsaResult);
            AwnFileEventArgs result = Take(results);
            Assert.Equal(2, result.Send.Pos);
            Assert.Equal("result2", result.File.FileName);

            // A query the network manager refuses gives an Error: ErrorEvent, then MessageWaitingEvent.
            messaged.Reset();
            // A query with reference None is refused by the network manager. It stays running
            // until StopQuery ends it as Stopped.
            m.StartQuery(null, null, AwnReferenceId.None, Unique(), new AwnDateTime(), -5);
            Assert.True(messaged.Wait(Wait));
            Assert.Equal(AwnMessageSeverity.Error, message.Severity);
            Assert.Equal(ValdaBexError.NetmanMessage, error?.Error);
            m.StopQuery();
            Assert.True(Take(finished).Stopped);

            // Sent at once on the running connection; switching off ends it.
            m.StartQuery(null, null, Ticket, Unique(), new AwnDateTime(), -5);
            // Switching off ends the query on its own, with neither TimeOut nor Stopped set.
            m.Active = false;
            AwnQueryEventArgs ended = Take(finished);
            Assert.False(ended.TimeOut || ended.Stopped);
            Assert.False(m.QueryIsRunning);
        }

        [Fact]
        public void Activation_IsRefusedWithoutLicence()
        {
            AwnResultManagement m = Create("REFUSED51");
            // Without Start no licence wrapper is set, so direct activation throws.
            Assert.Throws<LicenseException>(() => m.Active = true);
        }

        [Fact]
        public void ExpiredTrial_StartsOnlyWithDemoDId()
        {
            AwnResultManagement other = Create("TRIAL61");
            ValdaBexErrorEventArgs error = null;
            bool otherConnected = false;
            other.ErrorEvent += (s, e) => error = e;
            other.ConnectEvent += (s, e) => otherConnected = true;
            Start(other, expiredTrial: true);
            // An expired trial under a non-demo DId reports DemoLimitation during Start and never
            // connects.
            Assert.Equal(ValdaBexError.DemoLimitation, error?.Error);

            // The resolved demo prefix plus "R" lets the same expired trial connect.
            AwnResultManagement demo = Create(ProcessInitializerCandidate.ResolveFactory(11620) + "R");
            ManualResetEventSlim connected = new ManualResetEventSlim();
            demo.ConnectEvent += (s, e) => connected.Set();
            Start(demo, expiredTrial: true);
            Assert.True(connected.Wait(Wait));
            Assert.False(otherConnected);
        }
    }
}
