// Stand-in for Microsoft.Office.Interop.Word (see Document.cs): tables, their rows and cells.
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Word
{
    public class Tables
    {
        /// <summary>
        /// The table takes the place of the paragraph that the range covers.
        /// </summary>
        public Table Add(Range Range, int NumRows, int NumColumns)
        {
            var paragraph = (Paragraph)Range.Node;
            var table = new Table(NumRows, NumColumns);
            var blocks = paragraph.Container;
            blocks[blocks.IndexOf(paragraph)] = table;
            return table;
        }
    }

    public class Table
    {
        internal Table(int rows, int columns)
        {
            Range = new Range(this);
            for (var row = 0; row < rows; row++)
                Rows.Items.Add(new Row(columns));
        }

        public Range Range { get; }

        public Rows Rows { get; } = new Rows();

        public Cell Cell(int Row, int Column)
        {
            return Rows.Items[Row - 1].Cells[Column];
        }
    }

    public class Rows
    {
        internal List<Row> Items { get; } = new List<Row>();

        /// <summary>
        /// Appends a row with as many empty cells as the last row has.
        /// </summary>
        public Row Add()
        {
            var row = new Row(Items.Count == 0 ? 1 : Items[Items.Count - 1].Cells.Items.Count);
            Items.Add(row);
            return row;
        }
    }

    public class Row
    {
        internal Row(int cells)
        {
            Range = new Range(this);
            Cells = new Cells();
            Cells.Split(1, cells, false);
        }

        public Range Range { get; }

        public Cells Cells { get; }
    }

    public class Cells
    {
        internal List<Cell> Items { get; } = new List<Cell>();

        /// <summary>
        /// One-based, as in Word.
        /// </summary>
        public Cell this[int Index]
        {
            get { return Items[Index - 1]; }
        }

        /// <summary>
        /// Makes the row NumColumns cells wide; the new cells are empty.
        /// </summary>
        public void Split(object NumRows, object NumColumns, object MergeBeforeSplit)
        {
            while (Items.Count < (int)NumColumns)
                Items.Add(new Cell());
        }
    }

    public class Cell
    {
        internal Cell()
        {
            Blocks.Add(new Paragraph(Blocks));
            Range = new Range(this);
        }

        internal List<object> Blocks { get; } = new List<object>();

        internal List<string> Pictures { get; } = new List<string>();

        public Range Range { get; }

        public float Width { get; set; }

        public Shading Shading { get; } = new Shading();
    }
}
