// OrderService: the host's part for the two ValdaBex components, run against the in-process
// network-manager stand-in (stubs/AwnCore). It passes no licence check.
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using CyneRa.AwnCore;
using CyneRa.AwnCore.Interfaces;
using CyneRa.ValdaBex;

namespace OrderService
{
    internal static class Program
    {
        private static int Main()
        {
            using (AwnOrderManagement orders = new AwnOrderManagement { DId = "ORDERS", DLoc = "SERVICE", SaveDirectory = Path.Combine(Path.GetTempPath(), "OrderService") })
            using (AwnResultManagement results = new AwnResultManagement { DId = "RESULTS" })
            using (AwnService storage = new AwnService { DId = "RESULTS", DLoc = "STORAGE" })
            {
                // Activation reads the product licence; none is shipped, so both refuse.
                TryActivate("AwnOrderManagement", () => orders.Active = true);
                TryActivate("AwnResultManagement", () => results.Active = true);
                // A refused activation still leaves Active true; switched off again, the result
                // management opens its own connection for a query.
                results.Active = false;

                // A second service of the stand-in stores two results of one ticket and its end under
                // RESULTS: the network manager answers a query with what is stored under its DId.
                storage.Active = true;
                Store(storage, 1, AwnOperation.AsaResult);
                Store(storage, 2, AwnOperation.AsaResult);
                Store(storage, 3, AwnOperation.Finish);

                ManualResetEventSlim done = new ManualResetEventSlim();
                results.QueryRunningEvent += (s, e) => Console.WriteLine("QueryRunningEvent: {0} position {1}, {2} so far", e.Send.Operation, e.Send.Pos, e.QueryCount);
                results.QueryFinishedEvent += (s, e) =>
                {
                    Console.WriteLine("QueryFinishedEvent: {0} results, last {1}, timeout {2}, stopped {3}", e.QueryCount, e.Send?.Operation.ToString() ?? "none", e.TimeOut, e.Stopped);
                    done.Set();
                };
                // Without a DId the query runs under the DId of the property (no licence string set).
                results.StartQuery(null, null, AwnReferenceId.AsaResultRefTicket, "TICKET-1", new AwnDateTime(), -5);
                if (!done.Wait(TimeSpan.FromSeconds(10)))
                {
                    Console.WriteLine("no QueryFinishedEvent");
                    return 1;
                }
                return 0;
            }
        }

        private static void TryActivate(string name, Action activate)
        {
            try
            {
                activate();
                Console.WriteLine("{0}: active", name);
            }
            catch (LicenseException ex)
            {
                Console.WriteLine("{0}: Active = true refused ({1}: {2})", name, ex.GetType().Name, ex.Message);
            }
        }

        private static void Store(AwnService storage, int pos, AwnOperation operation)
        {
            IAwnSend send = AwnFactory.CreateAwnSend(null);
            send.Reference.Id = AwnReferenceId.AsaResultRefTicket;
            send.Reference.Reference = "TICKET-1";
            send.Pos = pos;
            send.Operation = operation;
            send.Data = new AwnFile("result" + pos + ".xml");
            storage.Send(send);
            // The results of a query are kept by time stamp: one per send.
            Thread.Sleep(2);
        }
    }
}
