/*
 * Draws each order's state as an icon inside a text-column cell of the order grid. Paint looks up
 * the AwnSendContainer for the row and reads its AwnOrder. It then maps the order's state, and for
 * finished orders its result code, to an ImageConstants index into bitmaps that the display
 * adapter supplies. The icon is drawn at its own size with clipping, or scaled to fit the cell,
 * depending on DrawOption.
 */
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
        private readonly AwnDisplayAdapterBase displayAdapter;

        /// <summary>
        /// Filled on the first painted cell and reused afterwards, so every cell uses bitmaps sized
        /// to that first cell's height.
        /// </summary>
        private Bitmap[] _StateImages;
        private GridImageCellDrawOption drawOption;

        public DataGridStateColumn(AwnDisplayAdapterBase displayAdapter)
        {
            this.displayAdapter = displayAdapter;
        }

        /// <summary>
        /// Set by AwnOrderDisplayAdapter, both when the column is created and whenever that
        /// adapter's ImageDrawOption changes.
        /// </summary>
        public GridImageCellDrawOption DrawOption
        {
            get
            {
                return drawOption;
            }
            set
            {
                drawOption = value;
            }
        }

        protected override void Paint(Graphics g, Rectangle bounds, CurrencyManager source, int rowNum, Brush backBrush, Brush foreBrush, bool alignToRight)
        {
            ArrayList sendRows = source.List as ArrayList;

            // Rows that are not in an ArrayList, are out of range, or do not hold an AwnOrder are
            // skipped entirely, including the background fill.
            if (sendRows != null && rowNum < sendRows.Count)
            {
                AwnSendContainer sendContainer = sendRows[rowNum] as AwnSendContainer;

                if (sendContainer != null)
                {
                    AwnOrder order = sendContainer.Item.Data as AwnOrder;

                    if (order != null)
                    {
                        g.FillRectangle(backBrush, bounds);

                        if (_StateImages == null)
                        {
                            _StateImages = displayAdapter.GetBitmapsFromHeight(bounds.Height);
                        }

                        // Any state that is not matched below, including states ordered at or
                        // below Active other than the three checked, keeps the abort icon.
                        int bitmapIndex = ImageConstants.ImageAbort;

                        AwnOrderState state = order.OrderState;

                        // This uses the enum's numeric order, so New and NotCompleted must stay at
                        // or below Active for these branches to be reached.
                        if (state <= AwnOrderState.Active)
                        {
                            if (state == AwnOrderState.New)
                            {
                                bitmapIndex = ImageConstants.ImageNew;
                            }
                            else if (state == AwnOrderState.NotCompleted)
                            {
                                bitmapIndex = ImageConstants.ImageNotCompleted;
                            }
                            else if (state == AwnOrderState.Active)
                            {
                                // An active order shows the plain active icon only when its
                                // location equals the container's own location; otherwise it shows
                                // the locked icon.
                                if (order.OrderRealDLoc == sendContainer.OwnLocation)
                                {
                                    bitmapIndex = ImageConstants.ImageActive;
                                }
                                else
                                {
                                    bitmapIndex = ImageConstants.ImageActiveLocked;
                                }
                            }
                        }
                        else if (state == AwnOrderState.Finished)
                        {
                            switch (order.ResultCode)
                            {
                                case AwnResult.Apt:
                                    bitmapIndex = ImageConstants.ImageFinishedOk;
                                    break;

                                case AwnResult.Nok:
                                    bitmapIndex = ImageConstants.ImageFinishedError;
                                    break;

                                case AwnResult.Free:
                                    bitmapIndex = ImageConstants.ImageFinishedWarning;
                                    break;

                                case AwnResult.Cond:
                                    bitmapIndex = ImageConstants.ImageFinishedDanger;
                                    break;
                                default:
                                    bitmapIndex = ImageConstants.ImageFinished;
                                    break;
                            }
                        }
                        else if (state == AwnOrderState.Paused)
                        {
                            bitmapIndex = ImageConstants.ImagePause;
                        }
                        // The index must be within the array returned by GetBitmapsFromHeight,
                        // which needs at least 12 entries for these constants.
                        Bitmap image = _StateImages[bitmapIndex];
                        GraphicsUnit unit = GraphicsUnit.Point;
                        // GetBounds reports through unit the unit it measured in, and DrawImage
                        // then uses that unit for the source rectangle.
                        RectangleF imageRect = image.GetBounds(ref unit);
                        Rectangle drawRect = Rectangle.Empty;
                        Region savedClip = g.Clip;
                        switch (DrawOption)
                        {
                            case GridImageCellDrawOption.NoResize:
                                // Draws the icon at its natural size from the top-left corner; the
                                // clip hides any part that runs past the cell.
                                drawRect = new Rectangle(bounds.X, bounds.Y, (int)imageRect.Width, (int)imageRect.Height);
                                g.SetClip(bounds);
                                break;

                            case GridImageCellDrawOption.FitProportionally:
                                // Example: a 50x20 cell (ratio 2.5) and a 16x16 image (ratio 1.0).
                                // Since 2.5 is not less than 1.0, the width becomes 20*1.0, giving
                                // a 20x20 icon at the cell's top-left.
                                float aspectRatio = imageRect.Width / imageRect.Height;
                                drawRect = bounds;
                                if ((float)bounds.Width / bounds.Height < aspectRatio)
                                {
                                    drawRect.Height = (int)(drawRect.Width / aspectRatio);
                                }
                                else
                                {
                                    drawRect.Width = (int)(drawRect.Height * aspectRatio);
                                }
                                break;
                        }
                        // A draw option matching no case leaves drawRect empty, so only the
                        // background is painted.
                        if (!drawRect.IsEmpty)
                        {
                            g.DrawImage(image, drawRect, imageRect, unit);
                        }
                        // Putting back the saved clip keeps the NoResize clip from affecting later
                        // drawing; the saved region is disposed once it has been restored.
                        g.Clip = savedClip;
                        savedClip.Dispose();
                    }
                }
            }
        }
    }
}
