/*
 * Maps message keys to English text templates and fills their numbered placeholders through
 * string.Format. The tests build the messages they expect through T, so those tests follow any
 * change of text made here.
 */
using System.Collections.Generic;

namespace OxmlGit
{
    // The texts of every message that OxmlGitCore throws or returns, by key.
    public static class Lang
    {
        /// <summary>
        /// Placeholders are filled in argument order: err.binImageMismatch takes four arguments,
        /// which are stored inline, stored floating, now inline and now floating.
        /// </summary>
        private static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
        {
            ["err.writeFailed"] = "The version history could not be written to the document.",
            ["err.versionNotFound"] = "No version was saved at {0}.",
            ["err.versionNoContent"] = "The version saved at {0} holds no content to restore.",
            ["commit.invalid"] = "A comment may hold only letters, digits, spaces, '-' and '_'.",
            ["err.binHashMismatch"] = "The restored text does not match the file copy's (stored {0}, now {1}).",
            ["err.binImageMismatch"] = "The pictures do not match the file copy's (stored {0} inline and {1} floating, now {2} inline and {3} floating).",
            ["err.hashMismatch"] = "The restored text does not match the version's (stored {0}, now {1}).",
            ["err.paraMismatch"] = "The paragraph count does not match the version's (stored {0}, now {1}).",
            ["err.binNoSave"] = "The document is not saved on disk, so no file copy is kept: {0}",
        };

        // An unknown key comes back as itself.
        public static string T(string key, params object[] args)
        {
            // With a known key, T("err.paraMismatch", 3, 2) gives "…(stored 3, now 2)."; passing
            // fewer arguments than the text has placeholders throws FormatException. With an
            // unknown key, any arguments are dropped.
            return Texts.TryGetValue(key, out var text) ? string.Format(text, args) : key;
        }
    }
}
