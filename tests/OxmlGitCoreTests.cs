/*
 * Drives OxmlGitCore against Word documents built from fresh .docx files and checks how versions
 * are saved, found, deleted, verified and restored. Each test writes a.docx into its own temp
 * folder, opens it, and asks the core for its history as XML. Tests that save twice wait for a
 * later second in between, and several delete a.docx first so that the core saves a version
 * without a file copy. Expected messages are built through Lang.T, so they change with the texts
 * there.
 */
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

public class OxmlGitCoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder; Dispose
    /// removes it along with restored copies such as a (1).docx.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("oxmlgit_test_").FullName;
    private string DocPath => Path.Combine(dir, "a.docx");

    public void Dispose() => Directory.Delete(dir, true);

    // Writes a.docx with one paragraph a text, as a user's document on disk, and opens it as Word hands it to the add-in.
    private (Application, Document, OxmlGitCore) Open(params string[] texts)
    {
        // The package is created and disposed before Documents.Open reads the file, and each text
        // becomes one paragraph with one run: Open("Alpha", "Beta") gives a body whose text is
        // Alpha, a carriage return, Beta and a carriage return.
        using (var d = WordprocessingDocument.Create(DocPath, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            d.AddMainDocumentPart().Document = new W.Document(new W.Body(texts.Select(t => new W.Paragraph(new W.Run(new W.Text(t))))));
        var app = new Application();
        var doc = app.Documents.Open(DocPath);
        return (app, doc, new OxmlGitCore(app, doc));
    }

    // Versions are keyed by their time string, to the second: the next save must fall in a later second.
    private static void NextSecond() => System.Threading.Thread.Sleep(1001 - DateTime.Now.Millisecond);

    // The hash that a version keeps of a document's text.
    private static string TextHash(string text) => Convert.ToHexString(SHA256.HashData(
        Encoding.UTF8.GetBytes(Convert.ToBase64String(Encoding.UTF8.GetBytes(text))))).ToLowerInvariant();

    [Fact]
    public void SaveVersion_StoresTheVersionInTheDocument()
    {
        var (_, _, core) = Open("Alpha", "Beta");

        core.SaveVersion("first draft");

        var v = Assert.Single(core.GetVersions().Elements("version"));
        Assert.Equal("first draft", v.Element("comment").Value);
        Assert.Equal("a.docx", v.Element("docName").Value);
        // The hash covers the whole body text with a carriage return after each paragraph, run
        // through the steps of TextHash.
        Assert.Equal(TextHash("Alpha\rBeta\r"), v.Element("hashText").Value);
        Assert.Equal("2", v.Element("paraCount").Value);
        // Only the Z1: prefix of the file copy is checked.
        Assert.StartsWith("Z1:", v.Element("docx").Value);
        Assert.Equal("0", v.Element("inlineShapeCount").Value);
    }

    [Fact]
    public void FindVersion_ReturnsTheVersionAtThatTime_AndThrowsForAnUnknownTime()
    {
        var (_, _, core) = Open("One");
        core.SaveVersion("first");
        NextSecond();
        core.SaveVersion("second");
        // The time attribute is the key that FindVersion takes; the last version element is the
        // newer save.
        string second = core.GetVersions().Elements("version").Last().Attribute("time").Value;

        Assert.Equal("second", core.FindVersion(second).Element("comment").Value);
        // An unknown time throws a plain Exception carrying err.versionNotFound with the time that
        // was asked for.
        var ex = Assert.Throws<Exception>(() => core.FindVersion("1999-01-01 00:00:00"));
        Assert.Equal(Lang.T("err.versionNotFound", "1999-01-01 00:00:00"), ex.Message);
    }

    [Fact]
    public void DeleteVersion_KeepsTheOthersInOnePart_AcrossSaveAndOpen()
    {
        var (_, doc, core) = Open("One");
        core.SaveVersion("first");
        NextSecond();
        core.SaveVersion("second");
        string first = core.GetVersions().Elements("version").First().Attribute("time").Value;

        core.DeleteVersion(first);
        doc.Save();

        var app2 = new Application();
        var reopened = app2.Documents.Open(DocPath);
        // After the save and a fresh open, the remaining history sits in a single custom XML part.
        Assert.Equal(1, reopened.CustomXMLParts.Count);
        var kept = new OxmlGitCore(app2, reopened).GetVersions();
        Assert.Equal("second", Assert.Single(kept.Elements("version")).Element("comment").Value);
        // The reopened history must equal the in-memory one as text, so nothing changed across the
        // save.
        Assert.Equal(core.GetVersions().ToString(), kept.ToString());
    }

    [Fact]
    public void VerifyRestore_ChecksTheTextWithAndWithoutAFileCopy()
    {
        var (_, doc, core) = Open("One", "Two");
        core.SaveVersion("with copy");
        // With a.docx gone, the next save keeps no file copy, so the two versions exercise both
        // kinds of check in VerifyRestore.
        File.Delete(DocPath);
        NextSecond();
        core.SaveVersion("without copy");
        var withCopy = core.GetVersions().Elements("version").First();
        var without = core.GetVersions().Elements("version").Last();
        Assert.Null(without.Element("docx"));
        // Null means the document matches the version; otherwise VerifyRestore returns a message.
        Assert.Null(core.VerifyRestore(withCopy));
        Assert.Null(core.VerifyRestore(without));

        doc.Paragraphs[1].Range.Delete();

        // Messages show only the first 16 hex digits of each hash: the text was One and Two, and
        // is now only Two.
        string stored = TextHash("One\rTwo\r").Substring(0, 16), now = TextHash("Two\r").Substring(0, 16);
        // Both versions hold the same text hash, but the one with a file copy reports
        // err.binHashMismatch and the other reports err.hashMismatch.
        Assert.Equal(Lang.T("err.binHashMismatch", stored, now), core.VerifyRestore(withCopy));
        Assert.Equal(Lang.T("err.hashMismatch", stored, now), core.VerifyRestore(without));
    }

    [Fact]
    public void VerifyRestore_ReportsOtherPictureCountsWhenTheTextMatches()
    {
        var (_, doc, core) = Open("One", "Two");
        core.SaveVersion("no picture");
        var v = Assert.Single(core.GetVersions().Elements("version"));

        // Putting back paragraph One with an inline drawing restores the text hash, so only the
        // picture counts differ: 0 inline and 0 floating stored, 1 inline and 0 floating now.
        doc.Paragraphs[1].Range.Delete();
        doc.Range().InsertXML("<w:document xmlns:w='http://schemas.openxmlformats.org/wordprocessingml/2006/main'"
            + " xmlns:wp='http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing'><w:body>"
            + "<w:p><w:r><w:t>One</w:t></w:r><w:r><w:drawing>"
            + "<wp:inline><wp:extent cx='9525' cy='9525'/><wp:docPr id='1' name='Picture 1'/></wp:inline>"
            + "</w:drawing></w:r></w:p></w:body></w:document>");

        Assert.Equal(Lang.T("err.binImageMismatch", 0, 0, 1, 0), core.VerifyRestore(v));
    }

    [Fact]
    public void ValidateCommitComment_AcceptsOnlyLettersDigitsSpacesDashesAndUnderscores()
    {
        Assert.True(OxmlGitCore.ValidateCommitComment("Fix 2 typos-in_intro"));
        // Empty and whitespace-only comments fail.
        Assert.False(OxmlGitCore.ValidateCommitComment(""));
        Assert.False(OxmlGitCore.ValidateCommitComment("   "));
        Assert.False(OxmlGitCore.ValidateCommitComment("v1.0"));
        // The ü makes the comment fail, so letters here means unaccented ones.
        Assert.False(OxmlGitCore.ValidateCommitComment("Entwurf für Mai"));
    }

    [Fact]
    public void ComputeRestoreSavePath_TakesTheFirstFreeName()
    {
        string path = Path.Combine(dir, "report.docx");
        // A free path comes back unchanged, and a taken one gets (1), (2) and so on before the
        // extension until a name is free; an empty path gives an empty string.
        Assert.Equal(path, OxmlGitCore.ComputeRestoreSavePath(path));
        File.WriteAllText(path, "");
        Assert.Equal(Path.Combine(dir, "report (1).docx"), OxmlGitCore.ComputeRestoreSavePath(path));
        File.WriteAllText(Path.Combine(dir, "report (1).docx"), "");
        Assert.Equal(Path.Combine(dir, "report (2).docx"), OxmlGitCore.ComputeRestoreSavePath(path));
        Assert.Equal("", OxmlGitCore.ComputeRestoreSavePath(""));
    }

    [Fact]
    public void ApplyRestore_FromAFileCopy_SavesItBesideTheOriginal_AndKeepsOrDropsTheHistory()
    {
        var (_, doc, core) = Open("One", "Two");
        core.SaveVersion("first");
        doc.Paragraphs[1].Range.Delete();
        NextSecond();
        core.SaveVersion("second");
        var first = core.GetVersions().Elements("version").First();
        string history = core.GetVersions().ToString();

        // With true, the copy lands beside a.docx under the first free name, a (1).docx, and the
        // history stays as it was.
        core.ApplyRestore(first, true);

        Assert.Null(core.VerifyRestore(first));
        Assert.Equal(history, core.GetVersions().ToString());
        Assert.Equal("One\rTwo\r", new Application().Documents.Open(Path.Combine(dir, "a (1).docx")).Content.Text);

        // With false, the history is dropped and the versions element is left with no children.
        core.ApplyRestore(first, false);

        Assert.Null(core.VerifyRestore(first));
        Assert.Empty(core.GetVersions().Elements());
    }

    [Fact]
    public async System.Threading.Tasks.Task ApplyRestore_WithoutAFileCopy_ReplacesTheBodyFromTheStoredXml_EvenWhenAnotherDocumentIsActive()
    {
        var (app, doc, core) = Open("One", "Two");
        // Deleting a.docx before the save leaves the version with only its stored XML to restore
        // from.
        File.Delete(DocPath);
        core.SaveVersion("off disk");
        var v = Assert.Single(core.GetVersions().Elements("version"));
        doc.Paragraphs[1].Range.Delete();
        // The body is saved back to disk as only Two, and a second document is opened from that
        // file; the restore must change doc and leave other as it is.
        doc.Save();
        var other = app.Documents.Open(DocPath);

        // Word's final paragraph mark cannot be deleted; the trim must still finish.
        await System.Threading.Tasks.Task.Run(() => core.ApplyRestore(v)).WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Null(core.VerifyRestore(v));
        Assert.Equal("One\rTwo\r", doc.Content.Text);
        Assert.Equal("Two\r", other.Content.Text);
        // A version element that has a time but nothing to restore throws err.versionNoContent
        // with that time.
        var ex = Assert.Throws<Exception>(() => core.ApplyRestore(new System.Xml.Linq.XElement("version", new System.Xml.Linq.XAttribute("time", "2026-01-01 00:00:00"))));
        Assert.Equal(Lang.T("err.versionNoContent", "2026-01-01 00:00:00"), ex.Message);
    }

    [Fact]
    public void ApplyRestore_RefusesABadCommentBeforeClosingTheDocument()
    {
        var (_, doc, core) = Open("One");
        core.SaveVersion("v1.0");
        var v = Assert.Single(core.GetVersions().Elements("version"));

        // SaveVersion stored the comment v1.0, yet ApplyRestore refuses it with an
        // ArgumentException carrying commit.invalid.
        var ex = Assert.Throws<ArgumentException>(() => core.ApplyRestore(v));

        Assert.Equal(Lang.T("commit.invalid"), ex.Message);
        // Only a.docx is in the folder, so no restored copy was written.
        Assert.Single(Directory.GetFiles(dir));
        // The document still matches the version, so the refusal came before any change to it.
        Assert.Null(core.VerifyRestore(v));
        // Save acts on the document that the restore was refused for, so that document must still
        // be open.
        doc.Save();
    }
}
