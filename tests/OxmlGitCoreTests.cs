using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Office.Interop.Word;
using OxmlGit;
using Xunit;
using W = DocumentFormat.OpenXml.Wordprocessing;

public class OxmlGitCoreTests
{
    private readonly string dir = Directory.CreateTempSubdirectory("oxmlgit_test_").FullName;

    // Writes a .docx with one paragraph a text, as a user's document on disk.
    private string MakeDocx(string name, params string[] texts)
    {
        string path = Path.Combine(dir, name);
        using (var d = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            d.AddMainDocumentPart().Document = new W.Document(new W.Body(texts.Select(t => new W.Paragraph(new W.Run(new W.Text(t))))));
        return path;
    }

    // Versions are keyed by their time string, to the second: the next save must fall in a later second.
    private static void NextSecond() => System.Threading.Thread.Sleep(1001 - DateTime.Now.Millisecond);

    [Fact]
    public void SaveVersion_StoresTheVersionInTheDocument()
    {
        var app = new Application();
        var doc = app.Documents.Open(MakeDocx("notes.docx", "Alpha", "Beta"));
        var core = new OxmlGitCore(app, doc);

        core.SaveVersion("first draft");

        var v = Assert.Single(core.GetVersions().Elements("version"));
        Assert.Equal("first draft", v.Element("comment").Value);
        Assert.Equal("notes.docx", v.Element("docName").Value);
        string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes("Alpha\rBeta\r"));
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(b64))).ToLowerInvariant(), v.Element("hashText").Value);
        Assert.Equal("2", v.Element("paraCount").Value);
        Assert.StartsWith("Z1:", v.Element("docx").Value);
        Assert.Equal("0", v.Element("inlineShapeCount").Value);
    }
}
