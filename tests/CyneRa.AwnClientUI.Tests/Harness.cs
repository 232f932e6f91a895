using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CyneRa.AwnCore;
using CyneRa.AwnCore.Interfaces;
using Xunit;

// WinForms controls of one process are not driven from two test threads at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Runs posted events on the test thread; a network of its own, with config and save directory.</summary>
internal sealed class Net : SynchronizationContext, IDisposable
{
    private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
    public readonly string Id = Guid.NewGuid().ToString("N").Substring(0, 8);
    public readonly string Dir;
    public readonly string Config;
    public readonly AwnService Peer;
    public readonly Form Form = new Form { Width = 700, Height = 300 };

    public Net()
    {
        Dir = Path.Combine(Path.GetTempPath(), "awnui-" + Id) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(Dir);
        Config = Path.Combine(Dir, "AwnClient.cfg");
        File.WriteAllLines(Config, new[] { "DLoc=" + DLoc, "Rule=" + OrderDId + ";GoodNull;" + OrderDId, "Rule=R" + Id + ";AddressLocale;" + OrderDId,
            "Rule=S" + Id + ";AddressLocale;" + OrderDId });
        // The order station: it stores under the DId that the order client queries under.
        Peer = new AwnService { DId = OrderDId, SynchronizationContext = this };
        Peer.DataWaitingEvent += (s, e) => { Peer.Receive(false); Peer.SayReady(AwnRepeat.Text, new AwnDateTime(), false); };
        Peer.Active = true;
    }

    public string DLoc => "L" + Id;
    public string OrderDId => "O" + Id;

    public override void Post(SendOrPostCallback d, object state) => queue.Add(() => d(state));
    public override void Send(SendOrPostCallback d, object state) => d(state);

    /// <summary>Runs posted work (and the form's messages) until nothing more arrives for a short while.</summary>
    public void Drain()
    {
        Application.DoEvents();
        while (queue.TryTake(out Action work, 200))
            work();
        Application.DoEvents();
    }

    /// <summary>Runs posted work until done() holds (at most five seconds), then drains.</summary>
    public void RunUntil(Func<bool> done)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!done() && watch.ElapsedMilliseconds < 5000)
            if (queue.TryTake(out Action work, 20))
                work();
        Drain();
    }

    /// <summary>Shows the control in the form, so the grid lays out its cells.</summary>
    public void Show(Control c)
    {
        c.Dock = DockStyle.Fill;
        Form.Controls.Add(c);
        Form.Show();
        Application.DoEvents();
    }

    public static System.Windows.Forms.DataGrid Grid(Control adapter) => (System.Windows.Forms.DataGrid)adapter.Controls[0];

    /// <summary>Releases the mouse over the point, as a click on the grid does.</summary>
    public static void Click(System.Windows.Forms.DataGrid grid, int x, int y)
    {
        typeof(Control).GetMethod("OnMouseUp", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(grid, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
        Application.DoEvents();
    }

    /// <summary>Clicks the header of the grid's column.</summary>
    public static void ClickHeader(System.Windows.Forms.DataGrid grid, int column)
    {
        Rectangle cell = grid.GetCellBounds(0, column);
        Click(grid, cell.X + 3, cell.Y - 4);
    }

    public static IAwnSend Order(string no, int pos, AwnOrderState state, string orderDId, string realDLoc = "", AwnResult result = AwnResult.Free)
    {
        return new AwnSend
        {
            Reference = new AwnReference { Id = AwnReferenceId.Order, Reference = no, Order = no, LicensePlate = "LP" + no },
            Pos = pos,
            Operation = AwnOperation.Update,
            Data = new AwnOrder { OrderState = state, OrderDId = orderDId, OrderRealDLoc = realDLoc, ResultCode = result, OrderText = "T" + no },
        };
    }

    public void Dispose()
    {
        Form.Dispose();
        Peer.Dispose();
        Drain();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
