// Stand-in for the XPTable library: a plain table control that draws its columns and rows (with
// sub-rows beneath a row) and lets a row's check box be ticked. Only the members the update
// wizard uses; written from its callers.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using XPTable.Events;
using XPTable.Renderers;

namespace XPTable.Events
{
    public class CellCheckBoxEventArgs : EventArgs
    {
        public CellCheckBoxEventArgs(XPTable.Models.Cell cell, int row, int column)
        {
            Cell = cell;
            Row = row;
            Column = column;
        }

        public XPTable.Models.Cell Cell { get; private set; }
        public int Row { get; private set; }
        public int Column { get; private set; }
    }

    public delegate void CellCheckBoxEventHandler(object sender, CellCheckBoxEventArgs e);
}

namespace XPTable.Renderers
{
    /// <summary>Draws a cell's text, wrapped when the cell asks for it.</summary>
    public class TextCellRenderer
    {
        public virtual void Paint(Graphics g, XPTable.Models.Cell cell, Rectangle bounds, Font font)
        {
            TextFormatFlags flags = TextFormatFlags.Left | (cell.WordWrap ? TextFormatFlags.WordBreak : TextFormatFlags.SingleLine);
            TextRenderer.DrawText(g, cell.Text, font, bounds, cell.ForeColor, flags);
        }
    }
}

namespace XPTable.Models
{
    public enum SelectionStyle { ListView, Grid }
    public enum GridLines { None, Columns, Rows, Both }
    public enum ColumnAlignment { Left, Center, Right }

    public class Column
    {
        public Column(string text, int width)
        {
            Text = text;
            Width = width;
            Selectable = true;
        }

        public string Text { get; set; }
        public int Width { get; set; }
        public bool Selectable { get; set; }
        public ColumnAlignment Alignment { get; set; }
    }

    public class CheckBoxColumn : Column
    {
        public CheckBoxColumn(string text, int width) : base(text, width) { }
    }

    public class TextColumn : Column
    {
        public TextColumn(string text, int width) : base(text, width) { }
    }

    public class ColumnModel
    {
        public ColumnModel(Column[] columns)
        {
            Columns = new List<Column>(columns);
        }

        public List<Column> Columns { get; private set; }
    }

    public class Cell
    {
        private bool isChecked;

        public Cell(string text)
        {
            Text = text;
            Editable = true;
            ColSpan = 1;
            ForeColor = SystemColors.ControlText;
        }

        public string Text { get; set; }
        public object Tag { get; set; }
        public bool Editable { get; set; }
        public Color ForeColor { get; set; }
        public int ColSpan { get; set; }
        public bool WordWrap { get; set; }
        public TextCellRenderer Renderer { get; set; }
        internal Row Row { get; set; }

        /// <summary>Setting a new value tells the table, which raises CellCheckChanged.</summary>
        public bool Checked
        {
            get { return isChecked; }
            set
            {
                if (isChecked == value)
                    return;
                isChecked = value;
                if (Row != null && Row.TableModel != null && Row.TableModel.Table != null)
                    Row.TableModel.Table.OnCellCheckChanged(this);
            }
        }
    }

    public class CellCollection : List<Cell>
    {
        private Row owner;

        internal CellCollection(Row owner) { this.owner = owner; }

        public new void Add(Cell cell)
        {
            cell.Row = owner;
            base.Add(cell);
        }
    }

    public class Row
    {
        public Row()
        {
            Enabled = true;
            Cells = new CellCollection(this);
            SubRows = new List<Row>();
        }

        public bool Enabled { get; set; }
        public CellCollection Cells { get; private set; }
        public List<Row> SubRows { get; private set; }
        internal TableModel TableModel { get; set; }
    }

    public class RowCollection : List<Row>
    {
        private TableModel owner;

        internal RowCollection(TableModel owner) { this.owner = owner; }

        public new void Add(Row row)
        {
            row.TableModel = owner;
            base.Add(row);
            if (owner.Table != null)
                owner.Table.Invalidate();
        }
    }

    public class TableModel
    {
        public TableModel()
        {
            Rows = new RowCollection(this);
        }

        public RowCollection Rows { get; private set; }
        internal Table Table { get; set; }
    }

    /// <summary>
    /// This stub never scrolls, so rows below the control's height are drawn past its edge and
    /// cannot be reached, whereas XPTable shows scroll bars when its rows do not fit.
    /// </summary>
    public class Table : Control, ISupportInitialize
    {
        private const int RowHeight = 22;
        private const int BoxSize = 13;
        private TableModel tableModel;
        private int updating;

        public event CellCheckBoxEventHandler CellCheckChanged;

        public Table()
        {
            DoubleBuffered = true;
            HeaderFont = Font;
        }

        /// <summary>
        /// SelectionStyle, EnableWordWrap, GridLines and HeaderStyle are only stored in this stub
        /// and nothing reads them, so no grid lines or selection are ever drawn and the header is
        /// always painted, unlike XPTable, which draws them as these properties ask.
        /// </summary>
        public SelectionStyle SelectionStyle { get; set; }
        public bool EnableWordWrap { get; set; }
        public GridLines GridLines { get; set; }
        public Font HeaderFont { get; set; }
        public ColumnHeaderStyle HeaderStyle { get; set; }
        public ColumnModel ColumnModel { get; set; }

        public TableModel TableModel
        {
            get { return tableModel; }
            set
            {
                tableModel = value;
                if (tableModel != null)
                    tableModel.Table = this;
                Invalidate();
            }
        }

        public void BeginUpdate() { updating++; }

        public void EndUpdate()
        {
            if (updating > 0)
                updating--;
            Invalidate();
        }

        public void BeginInit() { }
        public void EndInit() { }

        internal void OnCellCheckChanged(Cell cell)
        {
            Invalidate();
            if (CellCheckChanged != null)
                CellCheckChanged(this, new CellCheckBoxEventArgs(cell, tableModel.Rows.IndexOf(cell.Row), cell.Row.Cells.IndexOf(cell)));
        }

        private int RowLines(Row row)
        {
            return 1 + row.SubRows.Count;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (updating > 0 || ColumnModel == null)
                return;
            Graphics g = e.Graphics;
            int x = 0;
            foreach (Column c in ColumnModel.Columns)
            {
                Rectangle r = new Rectangle(x, 0, c.Width, RowHeight);
                ControlPaint.DrawButton(g, r, ButtonState.Flat);
                TextRenderer.DrawText(g, c.Text, HeaderFont, r, ForeColor, TextFormatFlags.VerticalCenter | Align(c));
                x += c.Width;
            }
            if (tableModel == null)
                return;
            int y = RowHeight;
            foreach (Row row in tableModel.Rows)
            {
                PaintRow(g, row, y, true);
                y += RowHeight;
                foreach (Row sub in row.SubRows)
                {
                    PaintRow(g, sub, y, false);
                    y += RowHeight;
                }
            }
        }

        private void PaintRow(Graphics g, Row row, int y, bool mainRow)
        {
            int x = 0;
            for (int i = 0; i < row.Cells.Count && i < ColumnModel.Columns.Count; i++)
            {
                Column col = ColumnModel.Columns[i];
                Cell cell = row.Cells[i];
                Rectangle r = new Rectangle(x, y, col.Width, RowHeight);
                if (mainRow && col is CheckBoxColumn)
                {
                    ControlPaint.DrawCheckBox(g, x + 4, y + 4, BoxSize, BoxSize,
                        (cell.Checked ? ButtonState.Checked : ButtonState.Normal) | (row.Enabled ? ButtonState.Normal : ButtonState.Inactive));
                    r = new Rectangle(x + BoxSize + 8, y, col.Width - BoxSize - 8, RowHeight);
                }
                Color color = row.Enabled ? cell.ForeColor : SystemColors.GrayText;
                if (cell.Renderer != null)
                    cell.Renderer.Paint(g, cell, r, Font);
                else
                    TextRenderer.DrawText(g, cell.Text, Font, r, color, TextFormatFlags.VerticalCenter | Align(col));
                x += col.Width;
            }
        }

        private static TextFormatFlags Align(Column c)
        {
            return c.Alignment == ColumnAlignment.Right ? TextFormatFlags.Right
                : c.Alignment == ColumnAlignment.Center ? TextFormatFlags.HorizontalCenter : TextFormatFlags.Left;
        }

        /// <summary>A click on a main row's check box ticks or clears it, when the row is enabled.</summary>
        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // Only a click within the first BoxSize + 8 pixels from the left edge can tick a box,
            // and only the cell in column 0 of a main row, whereas XPTable toggles a check box
            // cell in any CheckBoxColumn wherever that column sits.
            if (tableModel == null || ColumnModel == null || e.X > BoxSize + 8)
                return;
            int y = RowHeight;
            foreach (Row row in tableModel.Rows)
            {
                if (e.Y >= y && e.Y < y + RowHeight)
                {
                    if (row.Enabled && row.Cells.Count > 0 && ColumnModel.Columns.Count > 0 && ColumnModel.Columns[0] is CheckBoxColumn)
                        row.Cells[0].Checked = !row.Cells[0].Checked;
                    return;
                }
                y += RowHeight * RowLines(row);
            }
        }
    }
}
