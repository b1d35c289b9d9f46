// Stand-in for Microsoft.Office.Interop.Word: Word is a host program, and there is no COM here.
// `new Application()` creates it in memory. It keeps what the report writes, in order (the
// document's paragraphs and tables, each cell's paragraphs and pictures), holds the formatting it
// is given without acting on it, and reads the text back as Word does, each paragraph ending in
// "\r". Only the members that DocumentGenerator calls.
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Word
{
    public class Application
    {
        public Documents Documents { get; } = new Documents();

        public bool Visible { get; set; }

        public float InchesToPoints(float Inches)
        {
            return Inches * 72;
        }
    }

    public class Documents
    {
        private readonly List<Document> _documents = new List<Document>();

        public Document Add()
        {
            var document = new Document();
            _documents.Add(document);
            return document;
        }
    }

    public class Document
    {
        public Document()
        {
            // A new document holds one empty paragraph, and its content is every block in order.
            var blocks = new List<object>();
            blocks.Add(new Paragraph(blocks));
            Content = new Range(blocks);
            Tables = new Tables();
        }

        public PageSetup PageSetup { get; } = new PageSetup();

        public Range Content { get; }

        public Tables Tables { get; }
    }

    public class PageSetup
    {
        public float LeftMargin { get; set; }

        public float RightMargin { get; set; }
    }
}
