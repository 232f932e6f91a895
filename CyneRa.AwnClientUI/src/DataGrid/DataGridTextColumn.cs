using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using CyneRa.AwnClient;
using CyneRa.AwnCollection;
using System.Collections.Generic;

namespace CyneRa.AwnClient.DataGrid
{
    /// <summary>
    /// Text column that turns cell editing into whole-row selection and paints rows whose send
    /// container has a matching order in bold.
    /// </summary>
    public class DataGridTextColumn : DataGridTextBoxColumn
    {
        /// <summary>
        /// Row last selected by Edit; it starts at the int default 0, so the first Edit unselects
        /// row 0.
        /// </summary>
        private int m_SelectedRow;

        protected override void Edit(CurrencyManager source, int rowNum, Rectangle bounds, bool readOnly, string instantText, bool cellIsVisible)
        {
            // The upper bound admits an index equal to the list count; with 3 items, rows 0 to 3
            // pass.
            if (m_SelectedRow > -1
                && m_SelectedRow < source.List.Count + 1)
            {
                DataGridTableStyle.DataGrid.UnSelect(m_SelectedRow);
            }

            // Remembering the row lets the next Edit clear its highlight.
            m_SelectedRow = rowNum;
            DataGridTableStyle.DataGrid.Select(m_SelectedRow);
        }

        protected override void Paint(Graphics g, Rectangle bounds, CurrencyManager source, int rowNum, Brush backBrush, Brush foreBrush, bool alignToRight)
        {
            ArrayList l_Rows = source.List as ArrayList;
            AwnSendContainer l_SendContainer;
            Font l_BoldFont;
            object l_ObjCol = null;
            
            // Cells are painted only when the list is an ArrayList, the row exists and it holds an
            // AwnSendContainer; otherwise nothing is drawn.
            if (l_Rows != null
                && rowNum < l_Rows.Count)
            {
                l_SendContainer = l_Rows[rowNum] as AwnSendContainer;
                
                if (l_SendContainer != null)
                {
                    if (l_SendContainer.MatchingOrder)
                    {
                        l_BoldFont = new Font(DataGridTableStyle.DataGrid.Font, FontStyle.Bold);

                        // The background is filled first because DrawString draws only the text.
                        g.FillRectangle(backBrush, bounds);
                        l_ObjCol = GetColumnValueAtRow(source, rowNum);

                        if (l_ObjCol != null)
                        {
                            g.DrawString(l_ObjCol.ToString(), l_BoldFont, foreBrush, bounds.X, bounds.Y);
                        }

                        // The bold font is created on each paint and disposed here.
                        l_BoldFont.Dispose();
                    }
                    else
                    {
                        // Rows without a matching order use the normal text box rendering.
                        base.Paint(g, bounds, source, rowNum, backBrush, foreBrush, alignToRight);
                    }
                }
            }
        }
    }
}
