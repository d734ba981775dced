// Stand-in for the maker's utilities library (BelveNex.Utilities.v10.Filter), which cannot be had
// here: the file selection the runtimes call, doing the real work on the file system.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace BelveNex.Utilities.v10.Filter
{
    /// <summary>
    /// What to select. Source is one or more '|' separated paths ending in a mask ('*' and '?').
    /// The attribute states are 0 (any), 1 (must be set) or 2 (must not be set).
    /// </summary>
    public class FilterConstruct
    {
        public string Source;
        public bool MatchCase;
        public string ExcludeMask;
        public string RegularExpression;
        public bool IsOlder;
        public DateTime OlderDateTime;
        public bool IsNewer;
        public DateTime NewerDateTime;
        public bool SubFolder;
        public int Readonly;
        public int Archive;
        public int System;
        public int Hidden;
        public int Compressed;
        public int Encrypted;
    }

    public class FileFilter
    {
        /// <summary>When set, the selection ends and returns what it has so far.</summary>
        public bool StopExecution { get; set; }

        /// <summary>The full paths of the matching files, each once.</summary>
        public List<string> GetFileList(FilterConstruct filter)
        {
            var files = new List<string>();
            var options = filter.MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase;
            var exclude = string.IsNullOrEmpty(filter.ExcludeMask) ? null : MaskRegex(filter.ExcludeMask, options);
            var expression = string.IsNullOrEmpty(filter.RegularExpression) ? null : new Regex(filter.RegularExpression, options);
            var states = new[]
            {
                Tuple.Create(filter.Readonly, FileAttributes.ReadOnly), Tuple.Create(filter.Archive, FileAttributes.Archive),
                Tuple.Create(filter.System, FileAttributes.System), Tuple.Create(filter.Hidden, FileAttributes.Hidden),
                Tuple.Create(filter.Compressed, FileAttributes.Compressed), Tuple.Create(filter.Encrypted, FileAttributes.Encrypted)
            };
            foreach (string source in filter.Source.Split('|'))
            {
                bool isFolder = Directory.Exists(source);
                string folder = isFolder ? source : Path.GetDirectoryName(source);
                string mask = isFolder ? "*" : Path.GetFileName(source);
                if (!Directory.Exists(folder))
                    continue;
                var include = MaskRegex(mask, options);
                var search = filter.SubFolder ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                foreach (string file in Directory.GetFiles(folder, "*", search).OrderBy(f => f, StringComparer.Ordinal))
                {
                    if (StopExecution)
                        return files;
                    string name = Path.GetFileName(file);
                    var info = new FileInfo(file);
                    if (!include.IsMatch(name) || (exclude != null && exclude.IsMatch(name)) || (expression != null && expression.IsMatch(name)))
                        continue;
                    if ((filter.IsOlder && info.LastWriteTime >= filter.OlderDateTime) || (filter.IsNewer && info.LastWriteTime <= filter.NewerDateTime))
                        continue;
                    if (states.Any(s => s.Item1 != 0 && ((info.Attributes & s.Item2) != 0) != (s.Item1 == 1)))
                        continue;
                    string full = Path.GetFullPath(file);
                    if (!files.Contains(full))
                        files.Add(full);
                }
            }
            return files;
        }

        /// <summary>
        /// One or more ';' or '|' separated masks as one anchored expression. A mask ending in ".*"
        /// also takes names without an extension.
        /// </summary>
        private static Regex MaskRegex(string masks, RegexOptions options)
        {
            var parts = masks.Split(';', '|').Select(m => Regex.Escape(m.Trim()).Replace(@"\*", ".*").Replace(@"\?", "."))
                .Select(m => m.EndsWith(@"\..*") ? m.Substring(0, m.Length - 4) + @"(\..*)?" : m);
            return new Regex("^(" + string.Join("|", parts) + ")$", options);
        }
    }
}
