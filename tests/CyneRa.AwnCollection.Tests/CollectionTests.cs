/*
 * Tests the send collections: - AwnSameRefCollection: processing operations, sort keys, date
 * keying, stream persistence and file deletion; - AwnSendCollection: add-or-replace; -
 * AwnOrdersCollection: grouping sends into orders with their lines and vehicle, plus file and
 * isolated storage persistence; - AwnComparer: keys, direction and tie-breaks; - AwnSendContainer:
 * order fields and change forwarding. Every send comes from the Send helper, so each test varies
 * only reference kind, reference, order, position, operation, data, DId and minute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using CyneRa.AwnCollection;
using CyneRa.AwnCore;
using CyneRa.AwnCore.Interfaces;
using Xunit;

public class CollectionTests
{
    /// <summary>
    /// Builds a send through the factory with defaults DId D1, operation Update, position 0 and no
    /// data.
    /// </summary>
    internal static IAwnSend Send(AwnReferenceId id, string reference, string order = "", int pos = 0,
        AwnOperation op = AwnOperation.Update, IAwnData data = null, string dId = "D1", int minute = 0)
    {
        IAwnSend s = AwnFactory.CreateAwnSend(null);
        s.Reference.Id = id;
        s.Reference.Reference = reference;
        s.Reference.Order = order;
        s.Pos = pos;
        s.Operation = op;
        s.Data = data;
        s.Header.DId = dId;
        // The time is fixed except for its minute, so minute alone orders sends by time.
        s.Header.Time = new AwnDateTime(new DateTime(2026, 1, 1, 8, minute, 0));
        return s;
    }

    [Fact]
    public void SameRefCollectionProcessesSortsAndFinds()
    {
        var c = new AwnSameRefCollection();
        // Minutes 1, 5 and 2 make A, the minute 5 send, the most current.
        c.Process(Send(AwnReferenceId.AsaResultTime, "B", minute: 1));
        c.Process(Send(AwnReferenceId.AsaResultTime, "A", minute: 5));
        c.Process(Send(AwnReferenceId.AsaResultTime, "C", minute: 2));
        // The sends arrive as B, A, C but are held sorted by reference.
        Assert.Equal(new[] { "A", "B", "C" }, c.Select(s => s.Reference.Reference));
        Assert.Equal("A", c.MostCurrentSend.Reference.Reference);
        Assert.Equal(new DateTime(2026, 1, 1, 8, 5, 0), c.MostCurrent);

        // Data adds only what is missing, the default operation replaces, Deleted removes.
        c.Process(Send(AwnReferenceId.AsaResultTime, "B", op: AwnOperation.Data, dId: "D2"));
        Assert.Equal("D1", c[1].Header.DId);
        c.Process(Send(AwnReferenceId.AsaResultTime, "B", dId: "D2"));
        Assert.Equal("D2", c[1].Header.DId);
        // After A is deleted, the most current is recomputed: C at minute 2 beats the replaced B
        // at minute 0.
        c.Process(Send(AwnReferenceId.AsaResultTime, "A", op: AwnOperation.Deleted));
        Assert.Equal(new[] { "B", "C" }, c.Select(s => s.Reference.Reference));
        Assert.Equal("C", c.MostCurrentSend.Reference.Reference);
        // Find returns the index of the item with the same reference, or a negative value when
        // none matches.
        Assert.Equal(1, c.Find(Send(AwnReferenceId.AsaResultTime, "C")));
        Assert.True(c.Find(Send(AwnReferenceId.AsaResultTime, "Z")) < 0);

        // Another reference kind is refused once the first item fixed it.
        Assert.Throws<ArgumentException>(() => c.Add(Send(AwnReferenceId.DataId, "X")));
    }

    [Fact]
    public void SameRefCollectionSortKeyTwiceFlipsAndDateKeyKeepsBoth()
    {
        var c = new AwnSameRefCollection();
        c.Add(Send(AwnReferenceId.AsaResultTime, "A", pos: 2));
        c.Add(Send(AwnReferenceId.AsaResultTime, "B", pos: 1));
        c.SortKey = AwnCollectionSortKey.ByPosition;
        Assert.Equal(new[] { 1, 2 }, c.Select(s => s.Pos));
        // Assigning the current key again reverses the order instead of leaving it as it was.
        c.SortKey = AwnCollectionSortKey.ByPosition;
        Assert.Equal(new[] { 2, 1 }, c.Select(s => s.Pos));

        var d = new AwnSameRefCollection { UseDateAsKey = true };
        // With date keying, two sends with the same reference and different times are both kept,
        // ordered by time: minute 1 before minute 2.
        d.Add(Send(AwnReferenceId.AsaResultTime, "A", minute: 2));
        d.Add(Send(AwnReferenceId.AsaResultTime, "A", minute: 1));
        Assert.Equal(new[] { 1, 2 }, d.Select(s => ((IAwnObject)s).Header.Time.Time.Minute));

        // Alphaneric references never sort by date: the same reference replaces.
        var e = new AwnSameRefCollection { UseDateAsKey = true };
        e.Add(Send(AwnReferenceId.Alphaneric, "A", "O1", minute: 2));
        e.Add(Send(AwnReferenceId.Alphaneric, "A", "O1", minute: 1));
        // Date keying is switched off for Alphaneric sends, so the second A replaces the first.
        Assert.Single(e);
        Assert.False(e.UseDateAsKey);
    }

    [Fact]
    public void SameRefCollectionResortsWhenUseDateAsKeyChangesTheKey_SoAResentItemReplaces()
    {
        var c = new AwnSameRefCollection { UseDateAsKey = true };
        c.Add(Send(AwnReferenceId.AsaResultTime, "A", pos: 3, minute: 1));
        c.Add(Send(AwnReferenceId.AsaResultTime, "B", pos: 2, minute: 2));
        c.Add(Send(AwnReferenceId.AsaResultTime, "C", pos: 1, minute: 3));
        // Sorting by position gives C, B, A; assigning UseDateAsKey again, though unchanged,
        // resorts by reference and date to A, B, C.
        c.SortKey = AwnCollectionSortKey.ByPosition;
        c.UseDateAsKey = true;
        Assert.Equal(new[] { "A", "B", "C" }, c.Select(s => s.Reference.Reference));
        // Same reference and time as the first A, so it is found and replaced and the count stays
        // 3.
        c.Add(Send(AwnReferenceId.AsaResultTime, "A", pos: 3, minute: 1));
        Assert.Equal(3, c.Count);
    }

    [Fact]
    public void SameRefCollectionRoundTripsStreamAndDeletesFilesOnClear()
    {
        string file = Path.GetTempFileName();
        var c = new AwnSameRefCollection();
        c.Add(Send(AwnReferenceId.AsaResultTime, "A", "O1", 3, data: AwnFactory.CreateAwnFile(file), minute: 4));
        c.Add(Send(AwnReferenceId.AsaResultTime, "B", "O2", 5, dId: "D9"));
        var ms = new MemoryStream();
        // Saving clears IsChanged.
        c.SaveToStream(ms);
        Assert.False(c.IsChanged);
        ms.Position = 0;
        var loaded = new AwnSameRefCollection();
        loaded.LoadFromStream(ms);
        // Compares reference, order, position, DId and time of every send as one string each, in
        // list order.
        Assert.Equal(c.Select(s => s.Reference.Reference + s.Reference.Order + s.Pos + s.Header.DId + s.Header.Time),
            loaded.Select(s => s.Reference.Reference + s.Reference.Order + s.Pos + s.Header.DId + s.Header.Time));
        // The path of the file send comes back from GetFileName.
        Assert.Equal(file, loaded.GetFileName(0));

        // Without DeleteFileOnRemove, clearing leaves the file on disk; with it set, the loaded
        // copy's Clear deletes it.
        c.Clear();
        Assert.True(File.Exists(file));
        loaded.DeleteFileOnRemove = true;
        loaded.Clear();
        Assert.False(File.Exists(file));
        Assert.Null(loaded.MostCurrentSend);

        // Removing one send deletes its file as well.
        File.WriteAllText(file, "x");
        loaded.Add(Send(AwnReferenceId.AsaResultTime, "A", data: AwnFactory.CreateAwnFile(file)));
        loaded.RemoveAt(0);
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void SendCollectionAddsOrReplacesByEquals()
    {
        var c = new AwnSendCollection();
        // Add returns -1 when it appends; the different DId makes the second A a new item.
        Assert.Equal(-1, c.Add(Send(AwnReferenceId.DataId, "A")));
        Assert.Equal(-1, c.Add(Send(AwnReferenceId.DataId, "A", dId: "D2")));
        var replacement = Send(AwnReferenceId.DataId, "A", minute: 9);
        // This send differs from the first only in time, so it counts as equal and replaces it:
        // Add returns index 0 and the count stays 2.
        Assert.Equal(0, c.Add(replacement));
        Assert.Equal(2, c.Count);
        Assert.Same(replacement, c[0]);
    }

    [Fact]
    public void OrdersCollectionGroupsSendsByOrder()
    {
        var c = new AwnOrdersCollection();
        // Sends are grouped by order number; groups are kept sorted O1 before O2, and lines within
        // a group by position.
        c.AddSend(Send(AwnReferenceId.Order, "O2", "O2", 1, data: new AwnOrder()));
        c.AddSend(Send(AwnReferenceId.Order, "O1", "O1", 2, data: new AwnOrder()));
        c.AddSend(Send(AwnReferenceId.Order, "O1", "O1", 1, data: new AwnOrder()));
        // A vehicle send with order O2 attaches to that group rather than becoming a line.
        c.AddSend(Send(AwnReferenceId.Vehicle, "V", "O2", data: new AwnVehicle { LicensePlate = "P" }));
        Assert.Equal(new[] { "O1", "O2" }, c.Select(i => i.Order));
        Assert.Equal(new[] { 1, 2 }, c[0].Select(s => s.Pos));
        Assert.True(c[1].HasVehicle);

        int item;
        Assert.Equal(0, c.FindSend(Send(AwnReferenceId.Order, "O1", "O1", 2, data: new AwnOrder()), out item));
        Assert.Equal(1, item);
        Assert.Same(c[1], c.FindSendItem(Send(AwnReferenceId.Order, "O2", "O2", 1, data: new AwnOrder()), out item));
        Assert.True(c.FindSend(Send(AwnReferenceId.Order, "O9", "O9", 1, data: new AwnOrder()), out item) < 0);

        // An emptied order is dropped unless it holds a vehicle.
        c.ProcessSend(Send(AwnReferenceId.Order, "O2", "O2", 1, AwnOperation.Delete, new AwnOrder()));
        Assert.Equal(2, c.Count);
        c.RemoveSend(Send(AwnReferenceId.Order, "O1", "O1", 1, data: new AwnOrder()));
        c.ProcessSend(Send(AwnReferenceId.Order, "O1", "O1", 2, AwnOperation.Delete, new AwnOrder()));
        // O1 loses both its lines, one by RemoveSend and one by a Delete operation, and is
        // dropped.
        Assert.Equal(new[] { "O2" }, c.Select(i => i.Order));
        c.ProcessSend(Send(AwnReferenceId.Vehicle, "V", "O2", op: AwnOperation.Delete, data: new AwnVehicle()));
        // Removing the vehicle empties O2, which is then dropped too.
        Assert.Empty(c);

        // Refused: an Order reference with file data, a DataId reference with order data, null,
        // and a send for O2 added to the items of O1.
        Assert.Throws<ArgumentException>(() => c.AddSend(Send(AwnReferenceId.Order, "O3", "O3", data: new AwnFile())));
        Assert.Throws<ArgumentException>(() => c.AddSend(Send(AwnReferenceId.DataId, "O3", "O3", data: new AwnOrder())));
        Assert.Throws<ArgumentNullException>(() => c.AddSend(null));
        Assert.Throws<ArgumentException>(() => new AwnOrderItemsCollection("O1").Add(Send(AwnReferenceId.Order, "O2", "O2", data: new AwnOrder())));
    }

    [Fact]
    public void OrdersCollectionProcessSendKeepsLinesSorted()
    {
        var c = new AwnOrdersCollection();
        // Lines arrive at positions 1, 3, 2 and are inserted in position order.
        c.ProcessSend(Send(AwnReferenceId.Order, "A-100", "A-100", 1, data: new AwnOrder()));
        c.ProcessSend(Send(AwnReferenceId.Order, "A-100", "A-100", 3, data: new AwnOrder()));
        c.ProcessSend(Send(AwnReferenceId.Order, "A-100", "A-100", 2, data: new AwnOrder()));
        Assert.Equal(new[] { 1, 2, 3 }, c[0].Select(s => s.Pos));
        int item;
        c.FindSend(Send(AwnReferenceId.Order, "A-100", "A-100", 2, data: new AwnOrder()), out item);
        Assert.Equal(1, item);
    }

    [Fact]
    public void OrdersCollectionProcessSendKeepsVehicleOfNewOrder()
    {
        var c = new AwnOrdersCollection();
        // A vehicle for an order not yet held creates that order with the vehicle attached.
        c.ProcessSend(Send(AwnReferenceId.Vehicle, "V", "O1", op: AwnOperation.VEHICLE, data: new AwnVehicle { LicensePlate = "P" }));
        Assert.Equal("O1", Assert.Single(c).Order);
        Assert.Equal("P", ((AwnVehicle)c[0].Vehicle.Data).LicensePlate);
    }

    [Fact]
    public void OrdersCollectionRoundTripsFileAndIsolatedStorage()
    {
        var c = new AwnOrdersCollection();
        c.AddSend(Send(AwnReferenceId.Order, "O1", "O1", 1, data: new AwnOrder { OrderState = AwnOrderState.Processed, OrderText = "t" }));
        c.AddSend(Send(AwnReferenceId.Vehicle, "V", "O1", data: new AwnVehicle { LicensePlate = "P" }));
        c.AddSend(Send(AwnReferenceId.Order, "O2", "O2", 1, data: new AwnOrder()));
        string file = Path.GetTempFileName();
        // Saving clears IsChanged; the same content is then round-tripped through the isolated
        // store.
        c.SaveToFile(file);
        Assert.False(c.IsChanged);
        var fromFile = new AwnOrdersCollection();
        fromFile.LoadFromFile(file);
        File.Delete(file);

        var store = IsolatedStorageFile.GetUserStoreForAssembly();
        c.SaveToIsoStore(store, "orders.test");
        var fromIso = new AwnOrdersCollection();
        fromIso.LoadFromIsoStore(store, "orders.test");
        store.DeleteFile("orders.test");

        // Both copies keep the order sequence, the vehicle of O1, and the first line's state and
        // text.
        foreach (var loaded in new[] { fromFile, fromIso })
        {
            Assert.Equal(new[] { "O1", "O2" }, loaded.Select(i => i.Order));
            Assert.Equal("P", ((AwnVehicle)loaded[0].Vehicle.Data).LicensePlate);
            var order = (AwnOrder)loaded[0][0].Data;
            Assert.Equal(AwnOrderState.Processed, order.OrderState);
            Assert.Equal("t", order.OrderText);
        }
    }

    [Fact]
    public void ComparerSortsByEachKeyAndSortUpReverses()
    {
        // a is lower than b in every field any sort key reads, so each key must put a first, and
        // SortUp must reverse that.
        var a = Send(AwnReferenceId.Order, "A", "O1", 1, data: new AwnOrder { OrderState = AwnOrderState.New, OrderText = "a",
            ResultCode = AwnResult.Free, OrderPlannedStart = new AwnDateTime(new DateTime(2026, 1, 1)) }, dId: "D1", minute: 1);
        var b = Send(AwnReferenceId.Order, "B", "O2", 2, data: new AwnOrder { OrderState = AwnOrderState.Active, OrderText = "b",
            ResultCode = AwnResult.Nok, OrderPlannedStart = new AwnDateTime(new DateTime(2026, 1, 2)) }, dId: "D2", minute: 2);
        a.Reference.LicensePlate = "P1";
        b.Reference.LicensePlate = "P2";
        a.Result = "r1";
        b.Result = "r2";
        // Iterates every AwnCollectionSortKey value, so a new key needs its field set lower on a
        // than on b.
        foreach (AwnCollectionSortKey key in Enum.GetValues(typeof(AwnCollectionSortKey)))
        {
            var comparer = new AwnComparer(key);
            Assert.True(comparer.Compare(a, b) < 0, key.ToString());
            comparer.SortUp = true;
            Assert.True(comparer.Compare(a, b) > 0, key.ToString());
        }
    }

    [Fact]
    public void ComparerTiesFallBackToTheNextField()
    {
        // a and b agree in reference, position, time and plate but differ in order number and DId.
        var a = Send(AwnReferenceId.Order, "R", "O1", 5, data: new AwnOrder(), dId: "D1", minute: 1);
        var b = Send(AwnReferenceId.Order, "R", "O2", 5, data: new AwnOrder(), dId: "D2", minute: 1);
        // Equal plates, positions and states fall back to the order number, equal reference and
        // date to the DId; SortUp is applied once.
        foreach (var key in new[] { AwnCollectionSortKey.ByLicensePlate, AwnCollectionSortKey.ByPosition, AwnCollectionSortKey.ByState, AwnCollectionSortKey.ByReferenceAndDate })
        {
            Assert.True(new AwnComparer(key).Compare(a, b) < 0, key.ToString());
            Assert.True(new AwnComparer(key) { SortUp = true }.Compare(a, b) > 0, key.ToString());
        }
        // ByResult gives 0 for two sends that differ in order number, position, time and data, so
        // none of these breaks its ties.
        Assert.Equal(0, new AwnComparer(AwnCollectionSortKey.ByResult).Compare(a, Send(AwnReferenceId.Order, "R")));
    }

    [Fact]
    public void SendContainerShowsOrderFieldsAndForwardsChanges()
    {
        var order = new AwnOrder { OrderState = AwnOrderState.Processed, OrderText = "text", VehicleLicensePlate = "OP", ResultCode = AwnResult.Nok, OrderRealDLoc = "L1" };
        var send = Send(AwnReferenceId.Order, "O1", "O1", 3, data: order);
        send.Reference.LicensePlate = "RP";
        // DLoc L1 equals the order's OrderRealDLoc, and both flags are passed true.
        var container = new AwnSendContainer(send, "L1", true, true);
        // Order fields come from the AwnOrder data: the plate is the order's vehicle plate OP, not
        // the reference's RP, and Pos is given as the string "3".
        Assert.Equal(new object[] { AwnOrderState.Processed, "text", "OP", AwnResult.Nok, "O1", "3", true, true, true },
            new object[] { container.State, container.OrderTxt, container.LicensePlate, container.ResultCode, container.Order, container.Pos, container.MatchingOrder, container.HasVehicle, container.OwnOrder });

        // Without order data, state and result are Free, the text is empty, the plate falls back
        // to the reference's plate, and the flags default to false.
        var plain = new AwnSendContainer(Send(AwnReferenceId.DataId, "X", "O9"), "L1");
        plain.Item.Reference.LicensePlate = "RP";
        Assert.Equal(new object[] { AwnOrderState.Free, "", "RP", AwnResult.Free, false, false },
            new object[] { plain.State, plain.OrderTxt, plain.LicensePlate, plain.ResultCode, plain.MatchingOrder, plain.OwnOrder });

        var names = new List<string>();
        container.PropertyChanged += (s, e) => names.Add(e.PropertyName);
        order.OrderText = "new";
        send.Reference.Order = "O2";
        send.Pos = 4;
        // Changes to the data, the reference and the send itself are each forwarded once, under
        // the name of the property that changed.
        Assert.Equal(new[] { "OrderText", "Order", "Pos" }, names);
        container.Dispose();
        order.OrderText = "after";
        // After Dispose, further data changes raise nothing.
        Assert.Equal(3, names.Count);
    }
}
