using System;
using System.IO;
using System.Linq;
using Microsoft.Office.Interop.Word;
using OxmlGit;

// Plays Word's part: opens the document, hands it to the add-in's core, saves a version and lists the history.
if (args.Length != 2)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <file.docx> \"<comment>\"");
    return 1;
}
var app = new Application();
var doc = app.Documents.Open(Path.GetFullPath(args[0]));
var core = new OxmlGitCore(app, doc);
core.SaveVersion(args[1]);
doc.Save();
var versions = core.GetVersions().Elements("version").ToList();
foreach (var v in versions)
    Console.WriteLine(v.Attribute("time")?.Value + "  " + v.Element("comment")?.Value);
Console.WriteLine(core.VerifyRestore(versions.Last()) ?? "newest version verified");
return 0;
