// Stand-in for Microsoft.Office.Interop.Word (see Document.cs): ranges, paragraphs and the
// formatting they hold.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Microsoft.Office.Interop.Word
{
    /// <summary>
    /// A view of one part of the document: the whole content (a list of blocks), a paragraph, a
    /// table, a row or a cell.
    /// </summary>
    public class Range
    {
        internal Range(object node)
        {
            Node = node;
        }

        internal object Node { get; }

        public Font Font { get; } = new Font();

        public Borders Borders { get; } = new Borders();

        public ParagraphFormat ParagraphFormat { get; } = new ParagraphFormat();

        public int Bold { get; set; }

        public Paragraphs Paragraphs
        {
            get
            {
                var blocks = Node as List<object> ?? (Node as Cell)?.Blocks;
                return _paragraphs ?? (_paragraphs = new Paragraphs(blocks));
            }
        }

        private Paragraphs _paragraphs;

        /// <summary>
        /// A picture added to a row goes into its first cell.
        /// </summary>
        public InlineShapes InlineShapes
        {
            get
            {
                var cell = Node as Cell ?? (Node as Row)?.Cells[1];
                return new InlineShapes(cell.Pictures);
            }
        }

        public string Text
        {
            get
            {
                var text = new StringBuilder();
                AppendText(Node, text);
                return text.ToString();
            }

            set
            {
                switch (Node)
                {
                    case Paragraph paragraph:
                        paragraph.Text = value.TrimEnd('\r');
                        break;
                    case Cell cell:
                        // The cell's content is replaced by one paragraph of that text.
                        cell.Blocks.Clear();
                        cell.Blocks.Add(new Paragraph(cell.Blocks) { Text = value.TrimEnd('\r') });
                        break;
                    default:
                        throw new NotSupportedException("Only a paragraph's or a cell's text can be set.");
                }
            }
        }

        public void InsertBefore(string Text)
        {
            var paragraph = (Paragraph)Node;
            paragraph.Text = Text + paragraph.Text;
        }

        public void InsertAfter(string Text)
        {
            var paragraph = (Paragraph)Node;
            paragraph.Text = paragraph.Text + Text;
        }

        private static void AppendText(object node, StringBuilder text)
        {
            switch (node)
            {
                case Paragraph paragraph:
                    text.Append(paragraph.Text).Append('\r');
                    break;
                case Cell cell:
                    AppendText(cell.Blocks, text);
                    break;
                case Row row:
                    AppendText(row.Cells.Items, text);
                    break;
                case Table table:
                    AppendText(table.Rows.Items, text);
                    break;
                case System.Collections.IEnumerable children:
                    foreach (var child in children)
                        AppendText(child, text);
                    break;
            }
        }
    }

    public class Paragraphs
    {
        private readonly List<object> _blocks;

        internal Paragraphs(List<object> blocks)
        {
            _blocks = blocks;
        }

        public ParagraphFormat Format { get; } = new ParagraphFormat();

        public float SpaceAfter { get; set; }

        public Paragraph First
        {
            get { return _blocks.OfType<Paragraph>().First(); }
        }

        /// <summary>
        /// Appends an empty paragraph at the end of the range.
        /// </summary>
        public Paragraph Add()
        {
            var paragraph = new Paragraph(_blocks);
            _blocks.Add(paragraph);
            return paragraph;
        }
    }

    public class Paragraph
    {
        internal Paragraph(List<object> container)
        {
            Container = container;
            Range = new Range(this);
        }

        /// <summary>
        /// The blocks of the document or cell that hold this paragraph.
        /// </summary>
        internal List<object> Container { get; }

        internal string Text { get; set; } = string.Empty;

        public Range Range { get; }

        public ParagraphFormat Format { get; } = new ParagraphFormat();
    }

    public class ParagraphFormat
    {
        public WdParagraphAlignment Alignment { get; set; }

        public float SpaceAfter { get; set; }
    }

    public class Font
    {
        public float Size { get; set; }

        public int Bold { get; set; }
    }

    public class Borders
    {
        public int Enable { get; set; }

        public WdLineStyle OutsideLineStyle { get; set; }

        public WdLineStyle InsideLineStyle { get; set; }
    }

    public class Shading
    {
        public WdColor BackgroundPatternColor { get; set; }
    }

    public class InlineShapes
    {
        private readonly List<string> _pictures;

        internal InlineShapes(List<string> pictures)
        {
            _pictures = pictures;
        }

        /// <summary>
        /// Keeps the picture's file name where it is placed.
        /// </summary>
        public void AddPicture(string FileName)
        {
            _pictures.Add(FileName);
        }
    }

    public enum WdParagraphAlignment
    {
        wdAlignParagraphLeft = 0,
        wdAlignParagraphCenter = 1
    }

    public enum WdLineStyle
    {
        wdLineStyleNone = 0,
        wdLineStyleSingle = 1
    }

    public enum WdColor
    {
        wdColorGray05 = 15987699
    }
}
