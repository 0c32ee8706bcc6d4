/*
 * Tests applying patches and reading version tables, with helpers that DownloadTests also uses. A
 * patch is a zip built in memory whose zip comment holds base and new version separated by a dash,
 * with an empty base for a full install. Entry comments carry the operation: + adds a file, -
 * removes it, ! replaces its contents and * applies the VCDIFF delta in the entry to the existing
 * file. Each test works in a fresh temporary folder and checks the result through Files and the
 * version file v.vers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace PPatch.Tests
{
    public class PatcherTests
    {
        internal const string Original = "hello world, this is the original file with some text\n";
        /// <summary>
        /// Target differs from Original by the inserted words "there " and "more ".
        /// </summary>
        internal const string Target = "hello there world, this is the original file with some more text\n";

        /// <summary>
        /// Original to Target, made with xdelta3 -e -n -A -S none
        /// </summary>
        internal static readonly byte[] Delta = Convert.FromHexString(
            "d6c3c400000131001b41000f050274686572656d6f726520746578740a1606132c0b0005");

        internal static string NewFolder()
        {
            // The "N" format gives 32 hex digits without hyphens, and a new GUID per call keeps
            // tests from sharing any files.
            var folder = Path.Combine(Path.GetTempPath(), "ppatch-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// GetBytes writes no byte order mark, so the files hold exactly the text that ReadAllText
        /// returns in the assertions.
        /// </summary>
        internal static byte[] Text(string text) => Encoding.UTF8.GetBytes(text);

        /// <summary>
        /// A zip patch with the comment base-new and one entry for each (name, entry comment, data)
        /// </summary>
        internal static byte[] MakePatch(string versions, params (string name, string op, byte[] data)[] entries)
        {
            var bytes = new MemoryStream();
            // Disposing the ZipOutputStream writes the central directory and the zip comment, so
            // the bytes are taken only after the using block; MemoryStream.ToArray still works
            // once the stream is closed.
            using (var zip = new ZipOutputStream(bytes))
            {
                zip.SetComment(versions);
                foreach (var (name, op, data) in entries)
                {
                    zip.PutNextEntry(new ZipEntry(name) { Comment = op });
                    zip.Write(data, 0, data.Length);
                }
            }
            return bytes.ToArray();
        }

        private static string WritePatch(string versions, params (string, string, byte[])[] entries)
        {
            // Each patch gets its own folder, so it never lands in the folder being patched.
            var path = Path.Combine(NewFolder(), "patch.zip");
            File.WriteAllBytes(path, MakePatch(versions, entries));
            return path;
        }

        /// <summary>
        /// Paths are relative, use forward slashes and are sorted ordinally, so the expected arrays
        /// hold on any platform; empty directories are not listed.
        /// </summary>
        internal static string[] Files(string folder) =>
            Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(folder, f).Replace('\\', '/')).OrderBy(f => f, StringComparer.Ordinal).ToArray();

        [Fact]
        public void MainInstallsFreshThenUpgrades()
        {
            var usage = new StringWriter();
            var stdout = Console.Out;
            Console.SetOut(usage);
            // A single argument is expected to print usage, so stdout is captured and restored in
            // finally even if Main throws.
            try { Patcher.Main(new[] { "only one" }); }
            finally { Console.SetOut(stdout); }
            Assert.Contains("use: PPatch.exe", usage.ToString());

            var dir = NewFolder();
            // The stray file and folder are absent from the next listing, so the test checks that
            // a fresh install clears what was there.
            Directory.CreateDirectory(Path.Combine(dir, "stray"));
            File.WriteAllText(Path.Combine(dir, "stray", "old.txt"), "stray");
            File.WriteAllText(Path.Combine(dir, "stray.txt"), "stray");

            Patcher.Main(new[] { WritePatch("-1.0", ("copy.txt", "+", Text("old")), ("gone.txt", "+", Text("gone")),
                                            ("diff.txt", "+", Text(Original))), dir });
            Assert.Equal(new[] { "copy.txt", "diff.txt", "gone.txt", "v.vers" }, Files(dir));
            Assert.Equal("1.0", File.ReadAllText(Path.Combine(dir, "v.vers")));

            // The upgrade adds a file in a new subfolder, replaces copy.txt, removes gone.txt and
            // patches diff.txt with Delta, all in one patch.
            Patcher.Main(new[] { WritePatch("1.0-1.1", ("sub/new.txt", "+", Text("new")), ("copy.txt", "!", Text("copied")),
                                            ("gone.txt", "-", new byte[0]), ("diff.txt", "*", Delta)), dir });
            Assert.Equal(new[] { "copy.txt", "diff.txt", "sub/new.txt", "v.vers" }, Files(dir));
            Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "sub", "new.txt")));
            Assert.Equal("copied", File.ReadAllText(Path.Combine(dir, "copy.txt")));
            Assert.Equal(Target, File.ReadAllText(Path.Combine(dir, "diff.txt")));
            Assert.Equal("1.1", File.ReadAllText(Path.Combine(dir, "v.vers")));
        }

        [Fact]
        public void PatchForAnotherVersionLeavesFolderUnchanged()
        {
            var dir = NewFolder();
            File.WriteAllText(Path.Combine(dir, "a.txt"), "a");
            var patch = WritePatch("1.0-1.1", ("a.txt", "-", new byte[0]));

            // With no version file, a patch based on 1.0 is refused; with version 0.9 it is
            // refused too.
            Assert.Throws<VersionException>(() => Patcher.ApplyPatch(dir, patch));
            File.WriteAllText(Path.Combine(dir, Patcher.VersionFile), "0.9");
            Assert.Throws<VersionException>(() => Patcher.ApplyPatch(dir, patch));

            // a.txt is still present and the version still reads 0.9, so neither refused patch
            // changed anything.
            Assert.Equal(new[] { "a.txt", "v.vers" }, Files(dir));
            Assert.Equal("0.9", File.ReadAllText(Path.Combine(dir, Patcher.VersionFile)));
        }

        [Fact]
        public void EntriesLeavingTheFolderAreRefused()
        {
            var outside = NewFolder();
            var dir = Path.Combine(outside, "app");
            File.WriteAllText(Path.Combine(outside, "keep.txt"), "keep");
            File.WriteAllText(Path.Combine(outside, "diff.txt"), Original);

            // The app folder does not exist before this call, and the next line writes into it, so
            // the test relies on the refused fresh install having created that folder.
            Assert.Throws<UnauthorizedAccessException>(() => Patcher.ApplyPatch(dir, WritePatch("-1.0", ("../added.txt", "+", Text("added")))));
            File.WriteAllText(Path.Combine(dir, Patcher.VersionFile), "1.0");
            Assert.Throws<UnauthorizedAccessException>(() => Patcher.ApplyPatch(dir, WritePatch("1.0-1.1", ("../keep.txt", "-", new byte[0]))));
            // Add, remove and delta entries that point outside the folder are each refused with
            // UnauthorizedAccessException.
            Assert.Throws<UnauthorizedAccessException>(() => Patcher.ApplyPatch(dir, WritePatch("1.0-1.1", ("../diff.txt", "*", Delta))));

            // Nothing was added outside, keep.txt remains and diff.txt still holds Original.
            Assert.Equal(new[] { "app/v.vers", "diff.txt", "keep.txt" }, Files(outside));
            Assert.Equal(Original, File.ReadAllText(Path.Combine(outside, "diff.txt")));
        }

        [Fact]
        public void PartedPatchIsJoinedFromItsFirstPart()
        {
            var parts = NewFolder();
            var patch = MakePatch("-1.0", ("a.txt", "+", Text("from two parts")));
            // Only the first part is passed to ApplyPatch, so the full content shows that the
            // numbered parts after it are joined.
            File.WriteAllBytes(Path.Combine(parts, "up.00000000.zip"), patch[..100]);
            File.WriteAllBytes(Path.Combine(parts, "up.00000001.zip"), patch[100..]);
            var dir = NewFolder();

            Patcher.ApplyPatch(dir, Path.Combine(parts, "up.00000000.zip"));

            Assert.Equal("from two parts", File.ReadAllText(Path.Combine(dir, "a.txt")));
            Assert.Equal("1.0", File.ReadAllText(Path.Combine(dir, Patcher.VersionFile)));
        }

        [Fact]
        public void WarningsProgressAndLogAreReported()
        {
            var dir = NewFolder();
            var patch = WritePatch("-1.0", ("odd.txt", "?", Text("odd")), ("missing.txt", "-", new byte[0]));

            var warnings = new List<string>();
            var patcher = new Patcher(dir, patch);
            patcher.Warned += warnings.Add;
            patcher.ApplyPatch();
            Assert.Equal(2, warnings.Count);
            // The unknown "?" entry warns first, and the removal of a file that does not exist
            // warns second, naming that file.
            Assert.Contains("Unknown OpCode ?", warnings[0]);
            Assert.Contains("missing.txt", warnings[1]);

            var log = new List<string>();
            var progress = new List<double>();
            // This second full install on the same folder reports each entry name in order and a
            // progress value before each of the two entries, 0/2 then 1/2.
            Patcher.ApplyPatch(dir, patch, log.Add, progress.Add);
            Assert.Equal(new[] { "odd.txt", "missing.txt" }, log);
            Assert.Equal(new[] { 0.0, 0.5 }, progress);
        }

        [Fact]
        public void ToCWritesParsesAndFindsVersions()
        {
            var toc = new VersionToC();
            toc.Patches.Add("", new VersionToC.VersionInfo("1.0", "http://updates/full.zip", "aa"));
            toc.Patches.Add("1.0", new VersionToC.VersionInfo("1.1", "http://updates/up.zip", "bb"));

            // Comment and blank lines around the written text must not change what is parsed,
            // which is checked by writing the parsed table again.
            var parsed = new VersionToC("# versions\n\n" + toc.Write() + "\n");

            Assert.Equal(toc.Write(), parsed.Write());
            Assert.Equal("http://updates/up.zip", parsed.NewVersion("1.0").Location);
            // NewVersion looks up by base version, and 1.1 has no entry.
            Assert.Null(parsed.NewVersion("1.1"));

            // A second Parse into the same table must leave the 1.0 entry with the new checksum.
            parsed.Parse(toc.Write().Replace("bb", "cc"));
            Assert.Equal("cc", parsed.NewVersion("1.0").Checksum);
        }
    }
}
