namespace CyneRa.AwnClient.DataGrid

{
    using System;
    using System.Collections;
    using System.Drawing;
    using System.Windows.Forms;
    using AwnClientUI.Net.Managers;
    using CyneRa.AwnClient;
    using CyneRa.AwnClient.Interface;
    using CyneRa.AwnCollection;
    using CyneRa.AwnCore;
    using CyneRa.Services;

    public partial class DataGridStateColumn : DataGridTextColumn
    {
        private readonly AwnDisplayAdapterBase composer;

        private Bitmap[] _Parameter;
        private GridImageCellDrawOption helper;

        public DataGridStateColumn(AwnDisplayAdapterBase composer)
        {
            this.composer = composer;
        }

        public GridImageCellDrawOption DrawOption
        {
            get
            {
                return helper;
            }
            set
            {
                helper = value;
            }
        }

        /// <summary>
        /// Draws one state icon per row. Rows that are not an ArrayList entry holding an
        /// AwnSendContainer with an AwnOrder are left unpainted.
        /// </summary>
        protected override void Paint(Graphics m, Rectangle n, CurrencyManager o, int p, Brush q, Brush r, bool s)
        {
            ArrayList t = o.List as ArrayList;

            if (t != null && p < t.Count)
            {
                AwnSendContainer u = t[p] as AwnSendContainer;

                if (u != null)
                {
                    AwnOrder v = u.Item.Data as AwnOrder;

                    if (v != null)
                    {
                        m.FillRectangle(q, n);

                        // The bitmaps are fetched once, for the height of the first cell painted.
                        // Later cells of a different height reuse them and get scaled.
                        if (_Parameter == null)
                        {
                            _Parameter = composer.GetBitmapsFromHeight(n.Height);
                        }

                        Bitmap y = null;

                        // States other than New, NotCompleted, Active, Finished and Paused show
                        // the abort icon.
                        int x = ImageConstants.ImageAbort;

                        AwnOrderState w = v.OrderState;

                        // This relies on the enum order: New, NotCompleted and Active compare less
                        // than or equal to Active.
                        if (w <= AwnOrderState.Active)
                        {
                            if (w == AwnOrderState.New)
                            {
                                x = ImageConstants.ImageNew;
                            }
                            else if (w == AwnOrderState.NotCompleted)
                            {
                                x = ImageConstants.ImageNotCompleted;
                            }
                            else if (w == AwnOrderState.Active)
                            {
                                // An active order shows as locked when its real location differs
                                // from this client's own location.
                                bool g = v.OrderRealDLoc == u.OwnLocation;
                                if (g)
                                {
                                    x = ImageConstants.ImageActive;
                                }
                                else
                                {
                                    x = ImageConstants.ImageActiveLocked;
                                }
                            }
                        }
                        else if (w == AwnOrderState.Finished)
                        {
                            switch (v.ResultCode)
                            {
                                case AwnResult.Apt:
                                    x = ImageConstants.ImageFinishedOk;
                                    break;

                                case AwnResult.Nok:
                                    x = ImageConstants.ImageFinishedError;
                                    break;

                                case AwnResult.Free:
                                    x = ImageConstants.ImageFinishedWarning;
                                    break;

                                case AwnResult.Cond:
                                    x = ImageConstants.ImageFinishedDanger;
                                    break;
                                default:
                                    x = ImageConstants.ImageFinished;
                                    break;
                            }
                        }
                        else if (w == AwnOrderState.Paused)
                        {
                            x = ImageConstants.ImagePause;
                        }
                        y = _Parameter[x];
                        GraphicsUnit z = GraphicsUnit.Point;
                        RectangleF d = y.GetBounds(ref z);
                       Rectangle i = Rectangle.Empty;
                        // The clip is saved because NoResize narrows it to the cell. It is
                        // restored after drawing.
                        Region j = m.Clip;
                        GridImageCellDrawOption k = DrawOption;
                        switch (k)
                        {
                            case GridImageCellDrawOption.NoResize:
                                i = new Rectangle(n.X, n.Y, (int)d.Width, (int)d.Height);
                                m.SetClip(n);
                                break;

                            // Scales the icon to fit inside the cell and keeps its aspect ratio.
                            // For example, a 32x16 icon has ratio 2. In a 50x20 cell, 50/20 = 2.5
                            // is not below 2, so the icon is drawn 40 wide and 20 high.
                            case GridImageCellDrawOption.FitProportionally:
                                float l = d.Width / d.Height;
                                i = n;
                                if ((float)n.Width / (float)n.Height < l)
                                {
                                    i.Height = (int)((float)i.Width / l);
                                }
                                else
                                {
                                    i.Width = (int)((float)i.Height * l);
                                }
                                break;
                        }
                        // Any other draw option leaves the rectangle empty, so nothing is drawn
                        // over the background.
                        if (!i.IsEmpty)
                        {
                            m.DrawImage(y, i, d, z);
                        }
                        m.Clip = j;
                        j.Dispose();
                    }
                }
            }
        }
    }
}
