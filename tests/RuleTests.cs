/*
 * Tests the EncryptRuntime rules directly, without the plugin host. GetFileList selects files from
 * '|'-separated masks with case, exclusion, subfolder and date options. GenerateOutputFileName and
 * ResolveFileName map an input file and a destination pattern to an output path. CheckFileOptions
 * decides whether a FileConstruct may be written. Input files come from Steps, each in a new
 * temporary folder.
 */
using System;
using System.IO;
using System.Linq;
using BelveNex.Plugins.Cryptography.Binders.Cryptography;
using BelveNex.Plugins.Cryptography.Constructs;
using BelveNex.Plugins.Cryptography.Runtime.Activities.Cryptography;
using Xunit;

namespace Tests
{
    /// <summary>The rules the file steps share: selection, output naming and file options.</summary>
    public class RuleTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own runtime.
        /// </summary>
        private readonly EncryptRuntime runtime = new EncryptRuntime();

        private string[] Select(string source, EncryptBinder binder)
        {
            // Only file names are compared, sorted ordinally so the order does not depend on
            // culture.
            return runtime.GetFileList(source, binder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void FileSelectionMasksExclusionsCaseAndSubfolders()
        {
            string f = Steps.WithFiles("a.txt", "b.TXT", "c.log", "d.dat", "skip.txt", "sub/e.txt", "README");
            // Three masks joined by '|'. a.txt matches both "*.txt" and "a.*" but is expected only
            // once below.
            string source = f + "/*.txt|" + f + "/c.log|" + f + "/a.*";
            Assert.Equal(new[] { "a.txt", "b.TXT", "c.log", "skip.txt" }, Select(source, new EncryptBinder()));
            // MatchCase drops b.TXT because ".TXT" no longer matches "*.txt".
            Assert.Equal(new[] { "a.txt", "c.log", "skip.txt" }, Select(source, new EncryptBinder { MatchCase = true }));
            // Both exclusions apply together: "skip*" removes skip.txt and the regex "^c" removes
            // c.log.
            Assert.Equal(new[] { "a.txt", "b.TXT" }, Select(source, new EncryptBinder { ExcludeMask = "skip*", ExcludeRegularExpression = "^c" }));
            // IncludeSubFolders adds sub/e.txt through the "*.txt" mask.
            Assert.Equal(new[] { "a.txt", "b.TXT", "c.log", "e.txt", "skip.txt" }, Select(source, new EncryptBinder { IncludeSubFolders = true }));
            // A mask that matches nothing gives an empty list, not an error.
            Assert.Empty(Select(f + "/*.none", new EncryptBinder()));
            // "*.*" also selects README, which has no dot.
            Assert.Contains("README", Select(f + "/*.*", new EncryptBinder()));
        }

        [Fact]
        public void FileSelectionDates()
        {
            string f = Steps.WithFiles("old.txt", "new.txt");
            // old.txt is dated ten days back, the limit is five days back, and new.txt keeps the
            // current time, so each filter keeps exactly one file.
            File.SetLastWriteTime(Path.Combine(f, "old.txt"), DateTime.Now.AddDays(-10));
            var limit = new DateTimeBinder { DateTimeExpression = DateTime.Now.AddDays(-5).ToString() };
            Assert.Equal(new[] { "old.txt" }, Select(f + "/*.txt", new EncryptBinder { HasIfOlderThan = true, IfOlderThan = limit }));
            Assert.Equal(new[] { "new.txt" }, Select(f + "/*.txt", new EncryptBinder { HasIfNewerThan = true, IfNewerThan = limit }));
        }

        private static string Slashes(string path)
        {
            // Path.Combine may insert backslashes, so paths are compared with forward slashes
            // only.
            return path.Replace('\\', '/');
        }

        [Fact]
        public void OutputNaming()
        {
            string f = Steps.NewFolder();
            string input = f + "/in/s1/s2/ab.txt";
            // "*.*" keeps the input name. With the last argument false, the s1/s2 subfolders are
            // dropped.
            Assert.Equal(f + "/out/ab.txt", Slashes(runtime.GenerateOutputFileName(f + "/in/*.txt", input, f + "/out/*.*", false)));
            Assert.Equal(f + "/out/ab.txt", Slashes(runtime.GenerateOutputFileName(f + "/in/*.txt", input, f + "/out/", false)));
            Assert.Equal(f + "/out/fixed.dat", Slashes(runtime.GenerateOutputFileName(f + "/in/*.txt", input, f + "/out/fixed.dat", false)));
            // The '?' copies the character at the same position in "ab", giving 'b', and the
            // extension becomes ".bak".
            Assert.Equal(f + "/out/xb.bak", Slashes(runtime.GenerateOutputFileName(f + "/in/*.txt", input, f + "/out/x?.bak", false)));
            Assert.Equal(f + "/out/ab.pgp", Slashes(runtime.GenerateOutputFileName(f + "/in/*.txt", input, f + "/out/*.pgp", false)));
            Assert.Equal(f + "/out/s1/s2/ab.txt", Slashes(runtime.GenerateOutputFileName(f + "/in/*.txt|" + f + "/x/*.txt", input, f + "/out/*.*", true)));
            Assert.True(Directory.Exists(f + "/out/s1/s2"));
            // A pattern with no wildcard or extension takes the input file's extension: "out" and
            // "ab.txt" give "out.txt".
            Assert.Equal("out.txt", runtime.ResolveFileName("out", "ab.txt"));
            string report = f + "/in/report.txt", a = f + "/in/a.txt";
            Assert.Equal(f + "/out/backup_report.pgp", Slashes(runtime.GenerateOutputFileName(f + "/in/*.txt", report, f + "/out/backup_*.pgp", false)));
            Assert.Equal(f + "/out/backup_a.pgp", Slashes(runtime.GenerateOutputFileName(f + "/in/*.txt", a, f + "/out/backup_*.pgp", false)));
            Assert.Equal(f + "/out/report_enc.txt", Slashes(runtime.GenerateOutputFileName(f + "/in/*.txt", report, f + "/out/*_enc.*", false)));
            Assert.Equal(f + "/out/a_enc.txt", Slashes(runtime.GenerateOutputFileName(f + "/in/*.txt", a, f + "/out/*_enc.*", false)));
            // Tracing "??_*.*" on "report": '??' copies "re", the literal '_' replaces 'p', and
            // '*' takes the rest, "ort".
            Assert.Equal(f + "/out/re_ort.txt", Slashes(runtime.GenerateOutputFileName(f + "/in/*.txt", report, f + "/out/??_*.*", false)));
            Assert.Equal(f + "/out/xe.txt", Slashes(runtime.GenerateOutputFileName(f + "/in/*.txt", report, f + "/out/x?.*", false)));
            // "a" has no second character, so '?' yields nothing and the name is just "x".
            Assert.Equal(f + "/out/x.txt", Slashes(runtime.GenerateOutputFileName(f + "/in/*.txt", a, f + "/out/x?.*", false)));
        }

        private FileConstruct Check(EncryptBinder options, string source, string destination)
        {
            // Result starts true, so any false result or Error comes from CheckFileOptions.
            var construct = new FileConstruct { Result = true, Source = source, Destination = destination };
            runtime.CheckFileOptions(options, construct);
            return construct;
        }

        [Fact]
        public void FileOptions()
        {
            string f = Steps.WithFiles("source.txt", "older.txt", "newer.txt");
            string source = Path.Combine(f, "source.txt"), older = Path.Combine(f, "older.txt"), newer = Path.Combine(f, "newer.txt");
            // older is dated a day before source and newer a day after.
            File.SetLastWriteTime(older, DateTime.Now.AddDays(-1));
            File.SetLastWriteTime(newer, DateTime.Now.AddDays(1));

            // With default options, an existing destination fails with "already exists". A missing
            // one passes.
            FileConstruct exists = Check(new EncryptBinder(), source, older);
            Assert.False(exists.Result);
            Assert.Contains("already exists", exists.Error);
            Assert.True(Check(new EncryptBinder(), source, Path.Combine(f, "missing.txt")).Result);

            // OverwriteIfAtDestination requires the destination to exist, so a missing file gives
            // "does not exist".
            var atDestination = new EncryptBinder { OverwriteIfExist = true, OverwriteIfAtDestination = true };
            Assert.Contains("does not exist", Check(atDestination, source, Path.Combine(f, "missing.txt")).Error);
            Assert.True(Check(atDestination, source, older).Result);

            // OverwriteNewer allows a write only over a destination that is older than the source.
            var onlyNewer = new EncryptBinder { OverwriteIfExist = true, OverwriteNewer = true };
            Assert.True(Check(onlyNewer, source, older).Result);
            Assert.Contains("not older", Check(onlyNewer, source, newer).Error);

            File.SetAttributes(older, FileAttributes.ReadOnly);
            Assert.True(Check(new EncryptBinder { OverwriteIfExist = true, OverwriteReadOnly = true }, source, older).Result);
            Assert.Equal((FileAttributes)0, File.GetAttributes(older) & FileAttributes.ReadOnly);
        }
    }
}
