// Stand-in for Microsoft Word's interop types (namespace Microsoft.Office.Interop.Word). Word is the
// host program of OxmlGit and cannot run here. Each open document is kept as a real .docx package in
// memory through DocumentFormat.OpenXml; only the members that src/ and example/ call are here.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Office.Core;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Microsoft.Office.Interop.Word
{
    public enum WdSaveOptions { wdDoNotSaveChanges = 0 }

    public enum WdCollapseDirection { wdCollapseStart = 1 }

    public class Application
    {
        public Documents Documents { get; } = new Documents();
    }

    public class Documents
    {
        public Document Open(string FileName) => new Document(Path.GetFullPath(FileName));
    }

    public interface _Document
    {
        void Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument);
    }

    public class Document : _Document
    {
        internal readonly WordprocessingDocument Package;

        internal Document(string fullName)
        {
            FullName = fullName;
            var stream = new MemoryStream();
            stream.Write(File.ReadAllBytes(fullName));
            Package = WordprocessingDocument.Open(stream, true);
            Saved = true;
        }

        public string FullName { get; private set; }
        public string Name => Path.GetFileName(FullName);
        public bool Saved { get; internal set; }
        public CustomXMLParts CustomXMLParts => new CustomXMLParts(this);
        public Range Content => new Range(this, null);
        public Range Range() => Content;
        public Paragraphs Paragraphs => new Paragraphs(this);
        public InlineShapes InlineShapes => new InlineShapes { Count = Body.Descendants<DW.Inline>().Count() };
        public Shapes Shapes => new Shapes { Count = Body.Descendants<DW.Anchor>().Count() };

        internal W.Body Body => Package.MainDocumentPart.Document.Body;
        internal List<W.Paragraph> AllParagraphs => Body.Elements<W.Paragraph>().ToList();

        public void Save()
        {
            using (Package.Clone(FullName)) { }
            Saved = true;
        }

        public void SaveAs2(string FileName)
        {
            FullName = Path.GetFullPath(FileName);
            Save();
        }

        // There is no window here to bring to the front.
        public void Activate() { }

        // Only wdDoNotSaveChanges is used: the document is dropped with its unsaved changes.
        void _Document.Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument) => Package.Dispose();
    }

    public class Paragraphs
    {
        private readonly Document doc;

        internal Paragraphs(Document doc) { this.doc = doc; }

        public int Count => doc.AllParagraphs.Count;

        public Paragraph this[int index] => new Paragraph { Range = new Range(doc, doc.AllParagraphs[index - 1]) };
    }

    public class Paragraph
    {
        public Range Range { get; internal set; }
    }

    public class InlineShapes
    {
        public int Count { get; internal set; }
    }

    public class Shapes
    {
        public int Count { get; internal set; }
    }

    public class Characters
    {
        public Range Last { get; internal set; }
    }

    // The whole body, one paragraph of it, or (mark) one paragraph's mark.
    public class Range
    {
        private static readonly XNamespace Wml = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        private readonly Document doc;
        private readonly W.Paragraph only;
        private readonly bool mark;

        internal Range(Document doc, W.Paragraph only, bool mark = false)
        {
            this.doc = doc;
            this.only = only;
            this.mark = mark;
        }

        private List<W.Paragraph> Paras => only != null ? new List<W.Paragraph> { only } : doc.AllParagraphs;

        // Each paragraph's text followed by "\r", as Word gives it.
        public string Text => string.Concat(Paras.Select(p => p.InnerText + "\r"));

        public string get_XML(bool DataOnly)
        {
            return new XElement(Wml + "document", new XAttribute(XNamespace.Xmlns + "w", Wml),
                new XElement(Wml + "body", Paras.Select(p => XElement.Parse(p.OuterXml)))).ToString();
        }

        public Characters Characters => new Characters { Last = new Range(doc, Paras.Last(), true) };

        // As in Word, the final paragraph mark is never deleted: the last paragraph loses its content and stays.
        // Deleting another paragraph's mark joins that paragraph's content to the start of the next one.
        public void Delete()
        {
            var final = doc.AllParagraphs.Last();
            if (!mark)
                foreach (var p in Paras)
                    if (p == final) foreach (var c in Content(p)) c.Remove();
                    else p.Remove();
            else if (only != final)
            {
                var next = only.NextSibling<W.Paragraph>();
                int at = next.ParagraphProperties == null ? 0 : 1;
                foreach (var c in Content(only)) { c.Remove(); next.InsertAt(c, at++); }
                only.Remove();
            }
            doc.Saved = false;
        }

        private static List<DocumentFormat.OpenXml.OpenXmlElement> Content(W.Paragraph p) =>
            p.ChildElements.Where(c => !(c is W.ParagraphProperties)).ToList();

        public void Delete(ref object Unit, ref object Count) => Delete();

        // Only the start of a range is used here: InsertXML always inserts there.
        public void Collapse(WdCollapseDirection Direction) { }

        // Inserts the body paragraphs of that XML before the range's first paragraph.
        public void InsertXML(string XML)
        {
            var target = Paras[0];
            foreach (var x in XDocument.Parse(XML).Descendants(Wml + "body").Elements(Wml + "p"))
                target.InsertBeforeSelf(new W.Paragraph(x.ToString()));
            doc.Saved = false;
        }
    }
}
