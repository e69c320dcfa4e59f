// Stand-in for Microsoft Office's custom XML part types (namespace Microsoft.Office.Core), as the
// Word stand-in in Word.cs hands them out: real custom XML parts of the document's .docx package.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Office.Interop.Word;

namespace Microsoft.Office.Core
{
    public class CustomXMLParts : IEnumerable<CustomXMLPart>
    {
        private readonly Document doc;

        internal CustomXMLParts(Document doc) { this.doc = doc; }

        private MainDocumentPart Main => doc.Package.MainDocumentPart;

        /// <summary>
        /// Counts only the custom XML parts stored in the package, unlike Word, which also lists
        /// its built-in document property parts in this collection.
        /// </summary>
        public int Count => Main.CustomXmlParts.Count();

        public CustomXMLPart Add(string XML)
        {
            XDocument.Parse(XML);
            var part = new CustomXMLPart(doc, Main.AddCustomXmlPart(CustomXmlPartType.CustomXml));
            part.LoadXML(XML);
            return part;
        }

        public IEnumerator<CustomXMLPart> GetEnumerator() =>
            Main.CustomXmlParts.Select(p => new CustomXMLPart(doc, p)).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CustomXMLPart
    {
        private readonly Document doc;
        private readonly CustomXmlPart part;

        internal CustomXMLPart(Document doc, CustomXmlPart part)
        {
            this.doc = doc;
            this.part = part;
        }

        public string XML
        {
            get { using (var r = new StreamReader(part.GetStream(FileMode.Open, FileAccess.Read))) return r.ReadToEnd(); }
        }

        public CustomXMLNode DocumentElement => new CustomXMLNode { BaseName = XDocument.Parse(XML).Root.Name.LocalName };

        // Malformed XML throws and leaves the part as it was.
        public void LoadXML(string XML)
        {
            XDocument.Parse(XML);
            using (var w = new StreamWriter(part.GetStream(FileMode.Create, FileAccess.Write))) w.Write(XML);
            doc.Saved = false;
        }

        public void Delete()
        {
            doc.Package.MainDocumentPart.DeletePart(part);
            doc.Saved = false;
        }
    }

    public class CustomXMLNode
    {
        public string BaseName { get; internal set; }
    }
}
