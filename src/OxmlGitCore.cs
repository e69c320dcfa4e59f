/*
 * Keeps a version history for a Word document inside one of its custom XML parts, whose root
 * element is "versions" with one "version" child per save. SaveVersion, DeleteVersion and the
 * restore path read the whole list through GetVersions, change it and write it back through
 * WriteVersions, which swaps the part's content in place or recreates the part. Each entry stores
 * a text hash, compressed range XML and counts, plus a compressed copy of the saved .docx when the
 * file exists on disk. ApplyRestore prefers that copy: it opens it as a new document and rebinds
 * the doc field to it. Without the copy, it rewrites the body from the XML, and VerifyRestore then
 * compares the live document with the stored hash and counts.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Word;

namespace OxmlGit
{
    public class OxmlGitCore
    {
        private const string NS = "urn:oxmlgit:versions";
        /// <summary>
        /// Used only through wordApp(), to open the restore copy.
        /// </summary>
        private readonly Application app;
        /// <summary>
        /// Not readonly because a binary restore closes the original and replaces it with the
        /// reopened copy, so all later calls act on the new document.
        /// </summary>
        private Document doc;

        public OxmlGitCore(Application app, Document doc)
        {
            this.app = app;
            this.doc = doc;
        }

        public void SaveVersion(string comment)
        {
            // The list is read, extended and written back whole; if the existing part cannot be
            // parsed, GetVersions yields an empty list and the write that follows stores only the
            // new entry.
            var versions = GetVersions();
            versions.Add(BuildVersionElement(comment));
            WriteVersions(versions);
            Logger.Log("SaveVersion", "saved: " + comment + " (" + doc.Name + ")");
        }

        // ---- 统一写入：优先 LoadXML 原地换内容；失败才新建 ----
        private void WriteVersions(XElement versions)
        {
            // Serialized once so the same text serves the in-place LoadXML and every Add retry;
            // when LoadXML fails, the old part is deleted first so the stale copy is not left
            // beside the new one.
            string xml = versions.ToString();
            var existing = FindVersionPart();
            if (existing != null)
            {
                try
                {
                    existing.LoadXML(xml);
                    return; // 原地换内容成功，结束
                }
                catch (Exception ex)
                {
                    Logger.Log("WriteVersions", "LoadXML failed (" + ex.GetType().Name + "), recreating part: " + ex.Message);
                    try { existing.Delete(); } catch (Exception ex2) { Logger.Log("WriteVersions", "delete failed: " + ex2.Message); }
                }
            }
            Exception last = null;
            // Up to three Add attempts, 500 ms apart; after the third failure the last exception
            // is rethrown, or a localized error if none was recorded.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try { doc.CustomXMLParts.Add(xml); }
                catch (Exception ex) { last = ex; Logger.Log("WriteVersions", "Add failed (try " + (attempt+1) + "): " + ex.Message); System.Threading.Thread.Sleep(500); continue; }
                return;
            }
            throw last ?? new Exception(Lang.T("err.writeFailed"));
        }

        public XElement GetVersions()
        {
            var part = FindVersionPart();
            // A document without a versions part yet gives an empty list rather than null.
            if (part == null) return new XElement("versions");
            try { return XElement.Parse(part.XML); }
            catch (Exception ex) { Logger.Log("GetVersions", ex.Message); return new XElement("versions"); }
        }

        private CustomXMLPart FindVersionPart()
        {
            if (doc == null) return null;
            // The first part whose root local name is "versions" is used; the namespace is not
            // compared.
            foreach (CustomXMLPart part in doc.CustomXMLParts)
            {
                try { var root = part.DocumentElement; if (root != null && root.BaseName == "versions") return part; }
                catch { /* 其他插件/Word自带的部件可能无法读取，跳过 */ }
            }
            return null;
        }

        private XElement BuildVersionElement(string comment)
        {
            // These reads swallow Word errors and fall back to an empty string or zero, so a
            // version is still built when the document cannot be read.
            string content = GetDocumentText();
            string contentXml = GetDocumentXml();
            // hashText is the SHA-256 of the Base64 form of the UTF-8 text, the same chain
            // VerifyRestore recomputes for comparison.
            int paras = GetParagraphCount();

            // 版本节点：文本哈希 + 压缩后的XML；完整二进制用独立元素嵌入
            var v = new XElement("version",
                new XAttribute("time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")),
                new XAttribute("user", Environment.UserName),
                new XElement("comment", comment ?? ""),
                new XElement("docName", SafeDocName()),   // 记录版本对应的文档名
                new XElement("hashText", Sha256(B64(content))),
                new XElement("contentXml", CompressB64(Encoding.UTF8.GetBytes(contentXml))),
                new XElement("hashXml", Sha256(CompressB64(Encoding.UTF8.GetBytes(contentXml)))),
                new XElement("paraCount", paras.ToString()));
            // The binary copy is optional: SaveDocxBytes throws when the document has no file on
            // disk, and the entry then keeps only the hash and XML, which steers ApplyRestore to
            // the XML path and VerifyRestore to the paragraph check.
            try
            {
                var b64 = SaveDocxBytes(doc);
                v.Add(new XElement("docx", b64));
                v.Add(new XElement("inlineShapeCount", GetInlineShapeCount().ToString()));
                v.Add(new XElement("shapeCount", GetShapeCount().ToString()));
            }
            catch (Exception ex)
            {
                Logger.Log("BuildVersionElement", "binary backup skipped: " + ex.Message);
            }
            return v;
        }

        private int GetInlineShapeCount()
        {
            try { return doc.InlineShapes.Count; } catch { return 0; }
        }

        private int GetShapeCount()
        {
            try { return doc.Shapes.Count; } catch { return 0; }
        }

        private string GetDocumentText()
        {
            try { return doc.Content.Text; } catch (Exception ex) { Logger.Log("GetDocumentText", ex.Message); return ""; }
        }

        private string GetDocumentXml()
        {
            try { return doc.Content.get_XML(false); }
            catch (Exception ex) { Logger.Log("GetDocumentXml", ex.Message); return ""; }
        }

        private int GetParagraphCount()
        {
            try { return doc.Paragraphs.Count; }
            catch (Exception ex) { Logger.Log("GetParagraphCount", ex.Message); return 0; }
        }

        private string SafeDocName()
        {
            try { return doc.Name; } catch { return ""; }
        }

        public XElement FindVersion(string versionTime)
        {
            var versions = GetVersions();
            // Versions are keyed by their time attribute, written to the second; two saves in the
            // same second share a key and the earlier one in document order is returned.
            var v = versions.Elements("version")
                .FirstOrDefault(x => x.Attribute("time")?.Value == versionTime);
            if (v == null) { Logger.Log("FindVersion", "not found: " + versionTime); throw new Exception(Lang.T("err.versionNotFound", versionTime)); }
            return v;
        }

        // 删除某个版本（用于版本管理）
        public void DeleteVersion(string versionTime)
        {
            var versions = GetVersions();
            var kept = new XElement("versions");
            // Every entry whose time equals the key ordinally is dropped, so same-second
            // duplicates go together; an unknown key leaves the list unchanged but still rewrites
            // it.
            foreach (var v in versions.Elements("version"))
            {
                string vt = v.Attribute("time")?.Value ?? "";
                if (!string.Equals(vt, versionTime, StringComparison.Ordinal)) kept.Add(v);
            }
            WriteVersions(kept);
            Logger.Log("DeleteVersion", "deleted: " + versionTime + " (" + doc.Name + ")");
        }

        // 恢复某个版本。有二进制备份时：打开备份、关闭原文档、另存为新文件并切换到该文档；
        // preserveHistory=true：把恢复前的历史转写进新文档；preserveHistory=false：清空新文档的历史。
        // 没有二进制备份时，用保存的XML替换当前文档内容。
        public void ApplyRestore(XElement v, bool preserveHistory = true)
        {
            // A non-empty docx element selects the binary restore; otherwise contentXml is tried,
            // and an entry with neither throws.
            string docx = v.Element("docx")?.Value ?? "";
            string time = v.Attribute("time")?.Value ?? "";
            if (!string.IsNullOrEmpty(docx))
            {
                string comment = v.Element("comment")?.Value ?? "";
                // The comment is checked before anything is opened or closed, so that a refusal
                // leaves the document open and unchanged.
                if (!ValidateCommitComment(comment)) throw new ArgumentException(Lang.T("commit.invalid"));
                // A GUID gives each call its own temp file, removed in the finally block whether
                // the restore succeeds or not.
                string tempDocx = Path.Combine(Path.GetTempPath(), "oxmlgit_restore_" + Guid.NewGuid().ToString("N") + ".docx");
                try
                {
                    File.WriteAllBytes(tempDocx, DecompressB64(docx));
                    // The copy is opened before the original is closed, and the original's full
                    // path and history are read first, because the original object cannot be used
                    // once closed.
                    Document restoredDoc = wordApp().Documents.Open(tempDocx);
                    string liveFull = doc.FullName;                 // 记一份，另存时定位目录和文件名用
                    // 旧doc里还留着当前的历史，关闭前先记下那份XML
                    string histXml = doc.CustomXMLParts.Count > 0 ? GetVersions().ToString() : "";
                    object missing = Type.Missing;
                    object doNotSave = WdSaveOptions.wdDoNotSaveChanges;
                    ((_Document)doc).Close(ref doNotSave, ref missing, ref missing);
                    restoredDoc.Activate();
                    TrySaveAsWithCommitName(restoredDoc, liveFull, comment);
                    // Rebinding here makes WriteVersions target the restored document; with
                    // preserveHistory true but no captured history, the copy keeps whatever
                    // history it carried.
                    doc = restoredDoc;
                    if (preserveHistory && !string.IsNullOrEmpty(histXml))
                        { try { WriteVersions(XElement.Parse(histXml)); } catch (Exception ex) { Logger.Log("ApplyRestore", "history transplant failed: " + ex.Message); } }
                    else if (!preserveHistory)
                        { try { WriteVersions(new XElement("versions")); } catch (Exception ex) { Logger.Log("ApplyRestore", "history clear failed: " + ex.Message); } }
                    Logger.Log("ApplyRestore", "restored(binary): " + time);
                }
                finally { try { if (File.Exists(tempDocx)) File.Delete(tempDocx); } catch { } }
                return;
            }

            string contentXml = v.Element("contentXml")?.Value ?? "";
            if (!string.IsNullOrEmpty(contentXml))
            {
                // The stored flat XML replaces the whole body of this document.
                string xml = Encoding.UTF8.GetString(DecompressB64(contentXml));
                // The whole body is cleared and the insertion happens at the start of this
                // document's own range, whichever window is active.
                doc.Range().Delete();
                var start = doc.Range();
                start.Collapse(WdCollapseDirection.wdCollapseStart);
                start.InsertXML(xml);
                // InsertXML can leave extra empty paragraphs at the end; the saved paragraph count
                // is the target to trim back to.
                TrimTrailingEmptyParagraphs(v);
                Logger.Log("ApplyRestore", "restored(xml): " + time);
                return;
            }

            throw new Exception(Lang.T("err.versionNoContent", time));
        }

        // XML恢复后清理结尾多余空段
        private void TrimTrailingEmptyParagraphs(XElement v)
        {
            int orig = 0;
            // A missing or non-numeric paraCount parses to 0 and skips trimming.
            int.TryParse(v.Element("paraCount")?.Value ?? "", out orig);
            if (orig <= 0) return;

            // With paraCount 5 and seven paragraphs after insertion, the last two blank, two marks
            // are removed and the loop stops at 5; a non-blank last paragraph ends it early even
            // above the count.
            while (doc.Paragraphs.Count > orig)
            {
                var last = doc.Paragraphs[doc.Paragraphs.Count].Range;
                string text = "";
                try { text = last.Text ?? ""; } catch { }
                if (string.IsNullOrWhiteSpace(text))
                {
                    // Word never deletes the final paragraph mark, so the mark before it goes instead.
                    object missing = Type.Missing;
                    doc.Paragraphs[doc.Paragraphs.Count - 1].Range.Characters.Last.Delete(ref missing, ref missing);
                }
                else break;
            }
        }

        private Application wordApp() => app;

        // ---- 把恢复出的文档另存到原文档目录下未占用的文件名 ----
        private void TrySaveAsWithCommitName(Document restored, string currentFull, string comment)
        {
            // The comment is checked again but does not enter the file name, which comes from the
            // original path and always ends in .docx.
            if (!ValidateCommitComment(comment)) throw new ArgumentException(Lang.T("commit.invalid"));
            try
            {
                string dir = Path.GetDirectoryName(currentFull);
                if (string.IsNullOrEmpty(dir)) dir = Path.GetTempPath();
                string baseName = Path.GetFileNameWithoutExtension(currentFull);
                if (string.IsNullOrEmpty(baseName)) baseName = "doc"; // 原文档从未存过时用固定名 "doc"

                // For Report.docx that already exists, "Report (1).docx" is tried next, then
                // "Report (2).docx", until a free name is found; a full name without a folder is
                // placed in the temp folder.
                int k = 1;
                string candidate = Path.Combine(dir, baseName + ".docx");
                while (File.Exists(candidate))
                {
                    candidate = Path.Combine(dir, baseName + " (" + k + ").docx");
                    k++;
                }

                restored.SaveAs2(candidate);
                Logger.Log("TrySaveAsWithCommitName", "saved as: " + candidate);
            }
            catch (Exception ex)
            {
                Logger.Log("TrySaveAsWithCommitName", "SaveAs failed: " + ex.Message);
                // Rethrown after logging, so ApplyRestore stops before rebinding doc or touching
                // history.
                throw;
            }
        }

        // 语法校验：字母、数字、空格、连字符和下划线
        public static bool ValidateCommitComment(string comment)
        {
            // Null, empty or whitespace-only text fails; otherwise the trimmed text must be ASCII
            // letters, digits, hyphen, underscore or space, so "v1 final" passes and "v1.0" fails.
            if (string.IsNullOrWhiteSpace(comment)) return false;
            var regex = new Regex(@"^[a-zA-Z0-9\-_ ]+$");
            if (!regex.IsMatch(comment.Trim())) return false;
            return true;
        }

        // 恢复后另存的候选路径：原文件名未占用则用原名，否则依次加 (1)、(2)…
        public static string ComputeRestoreSavePath(string currentFull)
        {
            // Same naming rule as TrySaveAsWithCommitName, computed without saving; an empty input
            // returns an empty string instead of a path.
            if (string.IsNullOrEmpty(currentFull)) return "";
            string dir = Path.GetDirectoryName(currentFull);
            if (string.IsNullOrEmpty(dir)) dir = Path.GetTempPath();
            string baseName = Path.GetFileNameWithoutExtension(currentFull);
            if (string.IsNullOrEmpty(baseName)) baseName = "doc"; // 原文档从未存过时用固定名 "doc"

            int k = 1;
            string candidate = Path.Combine(dir, baseName + ".docx");
            while (File.Exists(candidate))
            {
                candidate = Path.Combine(dir, baseName + " (" + k + ").docx");
                k++;
            }
            return candidate;
        }

        // ---- 版本核验：重算 base64 哈希 / 校验图片计数 ----
        public string VerifyRestore(XElement v)
        {
            // Returns null when the live document matches the entry, otherwise a localized
            // message; binary entries are checked by text hash, then by inline and floating shape
            // counts.
            string docx = v.Element("docx")?.Value ?? "";
            if (!string.IsNullOrEmpty(docx))
            {
                // Verify text hash for binary backups
                string storedTextHash = v.Element("hashText")?.Value ?? "";
                if (storedTextHash.Length > 0) {
                    var curB64 = B64(GetDocumentText());
                    var curHash = Sha256(curB64);
                    if (curHash != storedTextHash) {
                        // Messages show the first 16 hex characters of each hash.
                        string err = Lang.T("err.binHashMismatch", storedTextHash.Substring(0, 16), curHash.Substring(0, 16));
                        Logger.Log("VerifyRestore", "FAILED: " + err);
                        return err;
                    }
                }
                int storedInline = 0, storedShape = 0;
                // Absent counts parse to 0, so such an entry passes only when the document also
                // has no shapes.
                int.TryParse(v.Element("inlineShapeCount")?.Value ?? "", out storedInline);
                int.TryParse(v.Element("shapeCount")?.Value ?? "", out storedShape);
                int curInline = GetInlineShapeCount();
                int curShape = GetShapeCount();
                if (storedInline != curInline || storedShape != curShape) {
                    string err = Lang.T("err.binImageMismatch", storedInline, storedShape, curInline, curShape);
                    Logger.Log("VerifyRestore", "FAILED: " + err);
                    return err;
                }
                Logger.Log("VerifyRestore", "ok(binary): " + v.Attribute("time")?.Value);
                return null;
            }

            string storedHash = v.Element("hashText")?.Value ?? "";
            // An XML entry without hashText is accepted unchecked.
            if (storedHash.Length == 0)
            {
                Logger.Log("VerifyRestore", "legacy (no hash): " + v.Attribute("time")?.Value);
                return null; // 旧版本没有哈希，不校验
            }
            var b64 = B64(GetDocumentText());
            var hash = Sha256(b64);
            if (hash != storedHash)
            {
                string err = Lang.T("err.hashMismatch", storedHash.Substring(0, 16), hash.Substring(0, 16));
                Logger.Log("VerifyRestore", "FAILED: " + err);
                return err;
            }
            int storedPara = 0;
            int.TryParse(v.Element("paraCount")?.Value ?? "", out storedPara);
            // The paragraph check runs only after the hash matched and only when a positive count
            // was stored.
            if (storedPara > 0)
            {
                int curPara = GetParagraphCount();
                if (curPara != storedPara)
                {
                    string err = Lang.T("err.paraMismatch", storedPara, curPara);
                    Logger.Log("VerifyRestore", "FAILED: " + err);
                    return err;
                }
            }
            Logger.Log("VerifyRestore", "ok: " + v.Attribute("time")?.Value);
            return null;
        }

        // ---- 编码 / 压缩 / 二进制快照 ----
        private static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
        private static string Utf8(string b64) => Encoding.UTF8.GetString(Convert.FromBase64String(b64));

        private static string CompressB64(byte[] data)
        {
            using (var ms = new MemoryStream())
            {
                // leaveOpen keeps the memory stream readable after the deflate stream is disposed;
                // that disposal flushes the final compressed block before ToArray.
                using (var ds = new DeflateStream(ms, CompressionLevel.Optimal, true))
                    ds.Write(data, 0, data.Length);
                // The "Z1:" prefix marks deflate payloads so DecompressB64 can tell them from
                // plain Base64.
                return "Z1:" + Convert.ToBase64String(ms.ToArray());
            }
        }

        private static byte[] DecompressB64(string b64)
        {
            if (b64.StartsWith("Z1:", StringComparison.Ordinal))
            {
                var raw = Convert.FromBase64String(b64.Substring(3));
                using (var ms = new MemoryStream(raw))
                using (var ds = new DeflateStream(ms, CompressionMode.Decompress))
                using (var outMs = new MemoryStream())
                {
                    ds.CopyTo(outMs);
                    return outMs.ToArray();
                }
            }
            // Values without the prefix are decoded as plain Base64.
            return Convert.FromBase64String(b64);
        }

        // 读取目标文档在磁盘上的 docx，并返回压缩后的 base64
        private static string SaveDocxBytes(Document target)
        {
            string orig = "";
            // A FullName that fails or names no existing file throws below, which
            // BuildVersionElement treats as no binary copy.
            try { orig = target.FullName; } catch { }
            if (!File.Exists(orig))
                throw new FileNotFoundException(Lang.T("err.binNoSave", orig));
            // 读取前先确保文档已保存
            try { if (!target.Saved) target.Save(); } catch (Exception ex) { Logger.Log("SaveDocxBytes", "Save failed: " + ex.Message); }
            // 直接读磁盘文件
            byte[] data;
            // The document is saved first when dirty, then read with ReadWrite sharing because
            // Word keeps the file open; a failed save is only logged, so the last saved bytes are
            // used, and they never include the version now being built.
            using (var fs = new FileStream(orig, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var ms = new MemoryStream()) { fs.CopyTo(ms); data = ms.ToArray(); }
            return CompressB64(data);
        }

        private static string Sha256(string b64)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(b64));
                // The result is 64 lowercase hex characters: the SHA-256 of the input string's
                // UTF-8 bytes.
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
