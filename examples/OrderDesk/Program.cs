// OrderDesk: one form with an order client and a history client, each shown in its display
// adapter. The clients read the shipped AwnClient.cfg next to the program. Activation goes
// through the licence check, which refuses here (no licence is shipped); the form shows why.
// With --screenshot FILE the form saves itself to FILE two seconds after showing and closes.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using CyneRa.AwnClient;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        Application.Run(new DeskForm(args.Length == 2 && args[0] == "--screenshot" ? args[1] : null));
    }
}

internal sealed class DeskForm : Form
{
    private readonly AwnOrderClient orders = new AwnOrderClient();
    private readonly AwnHistoryClient history = new AwnHistoryClient();

    public DeskForm(string screenshot)
    {
        Text = "OrderDesk";
        Size = new Size(800, 500);
        AwnOrderDisplayAdapter orderGrid = new AwnOrderDisplayAdapter { Dock = DockStyle.Fill };
        AwnHistoryDisplayAdapter historyGrid = new AwnHistoryDisplayAdapter { Dock = DockStyle.Fill };
        SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
        split.Panel1.Controls.Add(orderGrid);
        split.Panel2.Controls.Add(historyGrid);
        Label status = new Label { Dock = DockStyle.Bottom, Height = 48 };
        Controls.Add(split);
        Controls.Add(status);

        orders.DisplayAdapter = orderGrid;
        history.DisplayAdapter = historyGrid;
        status.Text = Activate("Order client", () => orders.Active = true) + Environment.NewLine
            + Activate("History client", () => history.Active = true);

        if (screenshot != null)
        {
            Timer timer = new Timer { Interval = 2000 };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                using (Bitmap image = new Bitmap(Width, Height))
                {
                    using (Graphics g = Graphics.FromImage(image))
                        g.CopyFromScreen(Location, Point.Empty, Size);
                    image.Save(screenshot, ImageFormat.Png);
                }
                Close();
            };
            Shown += (s, e) => timer.Start();
        }
    }

    private static string Activate(string name, Action activate)
    {
        try
        {
            activate();
            return name + ": active";
        }
        catch (Exception e)
        {
            return name + ": activation refused (" + e.GetType().Name + ": " + e.Message + ")";
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        orders.Dispose();
        history.Dispose();
        base.OnFormClosed(e);
    }
}
