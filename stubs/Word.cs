// Stand-in for Microsoft Word's interop types (namespace Microsoft.Office.Interop.Word). Word is the
// host program of OxmlGit and cannot run here. Each open document is kept as a real .docx package in
// memory through DocumentFormat.OpenXml; only the members that src/ and example/ call are here.
using System;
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
        internal Document Active;

        public Application() { Documents = new Documents(this); }

        public Documents Documents { get; }

        // The selection of the active document.
        public Selection Selection => Active?.Selection;
    }

    public class Documents
    {
        private readonly Application app;
        internal readonly List<Document> OpenDocs = new List<Document>();

        internal Documents(Application app) { this.app = app; }

        public Document Open(string FileName)
        {
            var d = new Document(app, Path.GetFullPath(FileName));
            OpenDocs.Add(d);
            app.Active = d;
            return d;
        }
    }

    public interface _Document
    {
        void Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument);
    }

    public class Document : _Document
    {
        private readonly Application app;
        internal readonly WordprocessingDocument Package;
        internal readonly Selection Selection;

        internal Document(Application app, string fullName)
        {
            this.app = app;
            FullName = fullName;
            var stream = new MemoryStream();
            stream.Write(File.ReadAllBytes(fullName));
            Package = WordprocessingDocument.Open(stream, true);
            Selection = new Selection(this);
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

        public void Activate() { app.Active = this; }

        // Only wdDoNotSaveChanges is used: the document is dropped with its unsaved changes.
        void _Document.Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument)
        {
            Package.Dispose();
            app.Documents.OpenDocs.Remove(this);
            if (app.Active == this) app.Active = app.Documents.OpenDocs.LastOrDefault();
        }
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

    // The whole body, or one paragraph of it.
    public class Range
    {
        internal static readonly XNamespace Wml = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        private readonly Document doc;
        private readonly W.Paragraph only;

        internal Range(Document doc, W.Paragraph only)
        {
            this.doc = doc;
            this.only = only;
        }

        private List<W.Paragraph> Paras => only != null ? new List<W.Paragraph> { only } : doc.AllParagraphs;

        // Each paragraph's text followed by "\r", as Word gives it.
        public string Text => string.Concat(Paras.Select(p => p.InnerText + "\r"));

        public string get_XML(bool DataOnly)
        {
            return new XElement(Wml + "document", new XAttribute(XNamespace.Xmlns + "w", Wml),
                new XElement(Wml + "body", Paras.Select(p => XElement.Parse(p.OuterXml)))).ToString();
        }

        // As in Word, a document keeps at least one paragraph.
        public void Delete()
        {
            var paras = Paras;
            if (paras.Count > 0) doc.Selection.At = Math.Min(doc.Selection.At, doc.AllParagraphs.IndexOf(paras[0]));
            foreach (var p in paras) p.Remove();
            if (doc.AllParagraphs.Count == 0) doc.Body.InsertAt(new W.Paragraph(), 0);
            doc.Saved = false;
        }

        public void Delete(ref object Unit, ref object Count) => Delete();
    }

    // The selection here is always an insertion point, before the paragraph at index At.
    public class Selection
    {
        private readonly Document doc;
        internal int At;

        internal Selection(Document doc) { this.doc = doc; }

        public void Collapse(WdCollapseDirection Direction) { }

        // Inserts the body paragraphs of that XML before the paragraph at the insertion point.
        public void InsertXML(string XML)
        {
            var all = doc.AllParagraphs;
            var target = all[Math.Min(At, all.Count - 1)];
            foreach (var x in XDocument.Parse(XML).Descendants(Range.Wml + "body").Elements(Range.Wml + "p"))
            {
                target.InsertBeforeSelf(new W.Paragraph(x.ToString()));
                At++;
            }
            doc.Saved = false;
        }
    }
}
