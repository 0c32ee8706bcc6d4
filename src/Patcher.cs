/*
 * Downloads zip-based patches and applies them to a folder, moving it from one version to the
 * next. A table of contents fetched from a URL maps each current version string to the next
 * version, the patch location and its MD5 checksum. An empty version string stands for a folder
 * with nothing installed. DoPatching reads the folder's version file and downloads the matching
 * patch, joining numbered parts and resuming partial downloads. It then verifies the checksum,
 * applies the patch, and repeats until the table has no entry for the version just written.
 * Applying a patch opens the zip and reads "base-new" from its comment, then checks the folder's
 * version or empties the folder. It then handles each file entry by its comment as an add, copy,
 * delete or VCDIFF delta, and finally writes the new version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using ICSharpCode.SharpZipLib.Zip;
using MiscUtil.Compression.Vcdiff;
using MiscUtil.IO;

namespace PPatch
{
    /// <summary>
    /// Patching library
    /// </summary>
    public class Patcher
    {
        /// <summary>
        /// Extension number for compressed files
        /// </summary>
        public const int ZipED = 137;

        /// <summary>
        /// Name of the file used to store the current version information
        /// </summary>
        public const string VersionFile = "v.vers";

        // patch data

        private const string ADD = "+";
        private const string DIFF = "*";
        private const string COPY = "!";
        private const string DELETE = "-";

        /// <summary>
        /// Separator for the version number in the patch files comment
        /// </summary>
        internal const char VERSION_SEPARATOR = '-';

        /// <summary>
        /// Number of digits in part number
        /// </summary>
        private const int PartedLeadingZeros = 8;

        /// <summary>
        /// Standard numeric format "D8", so part 3 becomes "00000003". This matches the eight zeros
        /// that PartedStart expects in a first part's name.
        /// </summary>
        private static readonly string PartFormat = "D"+PartedLeadingZeros;

        /// <summary>
        /// End of the name of a patch's first part, before the extension
        /// </summary>
        private const string PartedStart = ".00000000";

        private readonly string _originDir;
        private readonly string _patchFile;
        /// <summary>
        /// Set only inside the instance ApplyPatch and read by UpdateStatus and Decompress, so
        /// those two work only while a run is in progress.
        /// </summary>
        private ZipFile zipFile;

        /// <summary>
        /// Arguments are the patch file first and the folder second. They are passed to ApplyPatch
        /// in the opposite order, which takes the folder first.
        /// </summary>
        public static void Main(string[] args)
        {
            // If there aren't arguments, break
            if (args.Length != 2)
            {
                System.Console.WriteLine("use: PPatch.exe \"patch file path\" \"folder to patch path\"");
                return;
            }

            // apply the patch
            ApplyPatch(args[1], args[0]);
        }

        /// <summary>
        /// Drives the whole update from the folder's current version. Each pass downloads to a
        /// fresh temp file and applies one patch, so a folder several versions behind is stepped
        /// through every intermediate patch.
        /// </summary>
        public static void DoPatching(string originDir, string tocUrl, Action<string> log = null, Action<double> progress = null)
        {
            var versionFile = Path.Combine(originDir, VersionFile);

            log.Raise("Getting update information");
            var toc = GetToC(tocUrl);

            VersionToC.VersionInfo serverVersion;

            // The version file is read again on each pass because ApplyPatch rewrites it. For
            // example, "" leads to "1.0" and then to "1.1", and the loop returns once the table
            // has no key for the latest version.
            do
            {
                string currentVersion;
                if (!File.Exists(versionFile))
                    currentVersion = "";
                else
                    using (var streamReader = File.OpenText(versionFile))
                    {
                        var line = streamReader.ReadLine();
                        currentVersion = line != null ? line.Trim() : "";
                    }
                // check if we need to update
                serverVersion = toc.NewVersion(currentVersion);
                // A folder with no version needs the table's entry keyed by the empty string,
                // which is the full install. Without that entry nothing can start.
                if (serverVersion == null && currentVersion == string.Empty)
                    throw new Exception("Could not find start file");

                // The table has no entry for a known version, so the folder is up to date.
                if (serverVersion == null)
                    return;

                // create a place to put things
                var patchFile = Path.GetTempFileName();

                // download the patch
                log.Raise("Downloading patch...");
                DownloadPatch(serverVersion, patchFile, log, progress);

                // apply the patch
                log.Raise("Applying...");
                ApplyPatch(originDir, patchFile);

            } while (serverVersion != null);
        }

        /// <summary>
        /// Check if we need to update
        /// </summary>
        /// <returns></returns>
        public static bool NeedsToUpdate(string originDir, string tocUrl)
        {
            var versionFile = Path.Combine(originDir, VersionFile);
            string currentVersion;
            if (!File.Exists(versionFile))
                currentVersion = "";
            else
                using (var streamReader = File.OpenText(versionFile))
                {
                    var line = streamReader.ReadLine();
                    currentVersion = line != null ? line.Trim() : "";
                }

            var toc = GetToC(tocUrl);
            var needsUpdate = toc.NewVersion(currentVersion);
            // An entry exists for the current version, so a patch is available. With no entry, an
            // empty current version still returns true, while a non-empty one returns false.
            if (needsUpdate != null) return true;

            //Was there a default version and a basic file, then assume we are fine
            return String.IsNullOrEmpty(currentVersion);
        }

        /// <summary>
        /// Applies the specified patch
        /// </summary>
        /// <param name="originDir"></param>
        /// <param name="patchFile"></param>
        public static void ApplyPatch(string originDir, string patchFile, Action<string> log = null, Action<double> progress = null)
        {
            // The run's single progress event is split into the two optional callbacks, passing
            // the fraction to one and the entry name to the other.
            var patcher = new Patcher(originDir, patchFile);
            patcher.ProgressUpdated += (f, s) =>
                                      {
                                          progress.Raise(f);
                                          log.Raise(s);
                                      };
            patcher.ApplyPatch();
        }

        /// <summary>
        /// Get the ToC file from the specified location
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static VersionToC GetToC(string url)
        {
            // Reads the whole response as text and parses it into the version-to-patch table.
            var client = new WebClient();
            var stream = client.OpenRead(url);
            var reader = new StreamReader(stream);
            var data = reader.ReadToEnd();
            return new VersionToC(data);
        }

        /// <summary>
        /// Downloads a patch from the specified ToC file description
        /// </summary>
        /// <returns></returns>
        public static void DownloadPatch(VersionToC.VersionInfo info, string filePath, Action<string> log = null, Action<double> progress = null)
        {
            var uri = new Uri(info.Location);
            var localPath = uri.LocalPath;
            var absolute = uri.AbsoluteUri;
            var baseUri = absolute.Substring(0, absolute.Length - localPath.Length);

            var ext = Path.GetExtension(localPath);
            //If there is an extension, it's not a directory
            if (!string.IsNullOrEmpty(ext))
            {
                // in case it's broken into parts now
                string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(localPath);
                // A name ending in ".00000000" before its extension marks the first of numbered
                // parts. The parts are downloaded one by one and concatenated into filePath.
                if (fileNameWithoutExtension.EndsWith(PartedStart))
                {
                    // Broken into parts!
                    Console.WriteLine("Patch is broken into parts. Downloading pieces");
                    using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                    {
                        int i = 0;


                        while (true)
                        {
                            // Keeps the directory, drops the eight-digit counter and appends the
                            // current number. For i = 1 the example gives "/p/patch.00000001.zip".
                            var partedPath =
                                localPath.Substring(0, localPath.Length - Path.GetFileName(localPath).Length) +
                                fileNameWithoutExtension.Substring(0, fileNameWithoutExtension.Length - PartedLeadingZeros) + 
                                i.ToString(PartFormat) + ext;
                            var tempFile = Path.GetTempFileName();
                            try
                            {
                                log.Raise("Downloading part " + i);
                                DownloadFile(new Uri(baseUri + partedPath), tempFile, progress);

                                using (var sourceStream = new FileStream(tempFile, FileMode.Open, FileAccess.Read))
                                {
                                    // Each part is staged in its own temp file and then appended
                                    // to the combined file, in part order.
                                    StreamUtil.Copy(sourceStream, fileStream, 1200000);
                                }
                            }
                            catch (WebException e)
                            {
                                var resp = e.Response as HttpWebResponse;
                                // A 404 means the previous part was the last one. Any other web
                                // error propagates, leaving the combined file incomplete.
                                if (resp != null && resp.StatusCode == HttpStatusCode.NotFound)
                                {
                                    // File was not found, so assume we are at the end of the patch file
                                    break;
                                }
                                // rethrow error because it was not the 404
                                throw;
                            }

                            
                            i++;
                        }
                        Console.WriteLine("Patch was broken into {0} parts", i);
                    }    
                }
                else
                {
                    // Normal, full file get
                    DownloadFile(new Uri(info.Location), filePath, progress);
                }
            }
            else
            {
                DownloadFile(new Uri(info.Location), filePath, progress);
            }

            // The checksum covers the final file, which is the joined whole when the patch came in
            // parts. It must equal the table's value exactly, including letter case.
            var calcedChecksum = ComputeChecksum(filePath);
            if (!string.Equals(calcedChecksum, info.Checksum))
            {
                throw new ChecksumException(calcedChecksum + " does not match expected " + info.Checksum);
            }
        }

        /// <summary>
        /// Downloads into location + ".part" and then copies the result to location. The ".part"
        /// file is kept, so a later call for the same location resumes from its length.
        /// </summary>
        private static void DownloadFile(Uri uri, string location, Action<double> progress)
        {
            var localPath = location + ".part";
            var existingLength = 0;

            if (File.Exists(localPath))
            {
                var fileInfo = new FileInfo(localPath);
                existingLength = (int)fileInfo.Length;
            }
            var request = (HttpWebRequest)WebRequest.Create(uri);
            // A Range request asks only for the bytes after those already saved.
            if (existingLength > 0)
                request.AddRange(existingLength);

            using (var webResponse = request.GetResponse())
            {
                // Appending is done only when the server advertises byte ranges. Otherwise the
                // ".part" file is recreated from the start.
                var acceptRanges = String.Compare(webResponse.Headers["Accept-Ranges"], 
                                                  "bytes", 
                                                  StringComparison.OrdinalIgnoreCase) == 0;
                var length = webResponse.ContentLength;
                // An unknown or zero length becomes Int64.MaxValue, so the reported fraction stays
                // near 0 instead of dividing by zero.
                length = length > 0 ? length : Int64.MaxValue;

                var responseStream = webResponse.GetResponseStream();
                if (responseStream == null)
                    throw new NullReferenceException("Could not get response stream");

                const int size = 4096;
                var buffer = new byte[size];
                int read;
                long total = 0;

                if (acceptRanges && existingLength > 0)
                {
                    using (var fileStream = File.Open(localPath, FileMode.Append))
                    {
                        do
                        {
                            // The final read returns 0, which writes nothing and ends the loop.
                            // Progress is the bytes of this response over this response's length.
                            read = responseStream.Read(buffer, 0, size);
                            fileStream.Write(buffer, 0, read);
                            total += read;
                            progress.Raise(((double)total) / length);
                        } while (read > 0);
                    }
                }
                else
                {
                    using (var fileStream = File.Create(localPath))
                    {
                        do
                        {
                            read = responseStream.Read(buffer, 0, size);
                            fileStream.Write(buffer, 0, read);
                            total += read;
                            progress.Raise(((double)total) / length);
                        } while (read > 0);
                    }
                }
            }

            // Overwrites any existing file at location.
            File.Copy(localPath, location, true);
        }

        /// <summary>
        /// Returns the MD5 hash as lowercase hex without separators. For example, bytes AB 01 give
        /// "AB-01" from BitConverter, which becomes "ab01".
        /// </summary>
        private static string ComputeChecksum(string filepath)
        {
            using (var md5 = MD5.Create())
            {
                using (var bufferedStream = new BufferedStream(File.OpenRead(filepath), 1200000))
                    return BitConverter.ToString(md5.ComputeHash(bufferedStream)).Replace("-", "").ToLower();
            }
        }

        /// <summary>
        /// Create a new patcher
        /// </summary>
        /// <param name="originDir"></param>
        /// <param name="patchFile"></param>
        public Patcher(string originDir, string patchFile)
        {
            _originDir = originDir;
            _patchFile = patchFile;
            zipFile = null;
        }

        /// <summary>
        /// Raised when the status is updated
        /// </summary>
        public event Action<float, string> ProgressUpdated;
        private long _progress = 0;

        /// <summary>
        /// Counts entries before reporting. The fraction is entries handled so far over all zip
        /// entries, directories included, so it can stay below 1.
        /// </summary>
        private void UpdateStatus(string status)
        {
            _progress++;
            var handler = ProgressUpdated;
            if (handler != null) handler((float)_progress/zipFile.Count, status);
            Console.WriteLine(status);
        }

        /// <summary>
        /// Applies the current patch
        /// </summary>
        public void ApplyPatch()
        {
            try
            {
                string patchFile = _patchFile;

                // in case it's broken into parts now
                if (Path.GetFileNameWithoutExtension(patchFile).EndsWith(PartedStart))
                {
                    // Broken into parts!
                    string tempFile = Path.GetTempFileName();

                    // Parts lying beside the given first part are concatenated into a temp file.
                    // The loop stops at the first missing number, so a gap drops every later part.
                    using (var fileStream = File.OpenWrite(tempFile))
                    {
                        int part = 0; 
                        var buffer = new byte[4096];

                        while (true)
                        {
                            var fileName = Path.GetFileNameWithoutExtension(patchFile);
                            var source = Path.Combine(Path.GetDirectoryName(patchFile) ?? "",
                                         fileName.Substring(0, fileName.Length - PartedLeadingZeros) +
                                         part.ToString(PartFormat) + 
                                         Path.GetExtension(patchFile));
                            if (!File.Exists(source)) break;

                            using (var sourceStream = new FileStream(source, FileMode.Open, FileAccess.Read))
                            {
                                int count;
                                do
                                {
                                    count = sourceStream.Read(buffer, 0, buffer.Length);
                                    fileStream.Write(buffer, 0, count);
                                } while (count > 0);
                            }

                            part++;
                        }
                    }
                    // Use new patch file
                    patchFile = tempFile;
                }

                // The file stream is closed in the finally block through IsStreamOwner.
                zipFile = new ZipFile(File.OpenRead(patchFile));

                // The comment holds "base-new". For "-1.0" the base is empty and the new version
                // is "1.0", which marks a full install.
                var patchInfo = zipFile.ZipFileComment.Split(VERSION_SEPARATOR);
                var baseVersion = patchInfo[0].Trim();
                var newVersion = patchInfo[1].Trim();

                var originDir = new DirectoryInfo(_originDir);
                if (!originDir.Exists)
                    Directory.CreateDirectory(_originDir);
                // A full install deletes everything in the folder, so a blank path or a drive root
                // is refused.
                if (String.IsNullOrEmpty(_originDir) || originDir.Parent == null)
                    throw new UnauthorizedAccessException("Cannot work on a blank directory path, or drive root");

                // A full install starts from an empty folder: all files and subdirectories are
                // removed first.
                if (baseVersion == "")
                {
                    // the source directory is basically fresh
                    foreach (var fileInfo in originDir.GetFiles())
                    {
                        fileInfo.Delete();
                    }
                    foreach (var directoryInfo in originDir.GetDirectories())
                    {
                        directoryInfo.Delete(true);
                    }
                }
                else
                {
                    // Check that its the correct patch
                    // Get the source's current version
                    if (!File.Exists(Path.Combine(_originDir, VersionFile)))
                        throw new VersionException("Should have downloaded the new file, not a patch");
                    using (var sr = File.OpenText(Path.Combine(_originDir, VersionFile)))
                    {
                        // A patch applies only to the exact version it was built from. For
                        // example, base "1.0" against a recorded "1.1" throws.
                        var currentVersion = sr.ReadLine().Trim();
                        if (currentVersion != baseVersion)
                            throw new VersionException("Patch does not work on this version");
                    }
                }

                // Starting at -1 makes UpdateStatus report 0 for the first entry.
                _progress = -1;
                // by now we should be cool
                foreach (ZipEntry entry in zipFile)
                {
                    // Directory entries carry no operation, and their folders are created on
                    // demand by CopyOrAdd.
                    if (!entry.IsFile) continue;
                    UpdateStatus(entry.Name);
                    // The entry comment is the operation: "+" and "!" extract the entry over the
                    // target, "-" deletes the target, and "*" applies a delta. Any other comment
                    // is only warned about.
                    switch (entry.Comment)
                    {
                        case ADD:
                            CopyOrAdd(entry);
                            break;
                        case DELETE:
                            var deleteFile = EntryPath(entry);
                            // A file that is already missing is warned about instead of treated as
                            // an error.
                            if (!File.Exists(deleteFile))
                            {
                                Warning("Attempted to delete {0}, but couldn't find it", deleteFile);
                                continue;
                            }
                            File.Delete(deleteFile);
                            break;

                        case COPY:
                            CopyOrAdd(entry);
                            break;

                        // The entry holds a compressed VCDIFF delta. It is unpacked to a temp
                        // file, decoded against the current file into a second temp file, and then
                        // copied over the original.
                        case DIFF:
                            var sourceFilePath = EntryPath(entry);

                            //Temp file is the decompressed diff file
                            var tempFilePath = Path.GetTempFileName();
                            using (var tempFile = File.Create(tempFilePath))
                                Decompress(entry, tempFile);

                            //Output is the final output file with the correct contents
                            var outputFilePath = Path.GetTempFileName();
                            // Decoding writes to a separate file because the original is still
                            // being read as the source.
                            using (Stream origin = File.OpenRead(sourceFilePath))
                            using (Stream patch = File.OpenRead(tempFilePath))
                            using (Stream output = File.Create(outputFilePath))
                            {
                                VcdiffDecoder.Decode(origin, patch, output);
                            }

                            File.Delete(tempFilePath);
                            File.Copy(outputFilePath, sourceFilePath, true);
                            File.Delete(outputFilePath);
                            break;

                        default:
                            Warning("Unknown OpCode {0}", entry.Comment);
                            break;
                    }
                }

                // need to change our manifest version to the new version
                using (var verFile = File.CreateText(Path.Combine(new DirectoryInfo(_originDir).FullName, VersionFile)))
                {
                    // The version is written only after every entry succeeds. An exception leaves
                    // the old version recorded.
                    verFile.Write(newVersion);
                }
            }
            finally
            {
                if (zipFile != null)
                {
                    // Makes Close also close the file stream opened on the patch.
                    zipFile.IsStreamOwner = true;
                    zipFile.Close();
                }
                // Subscribers are dropped after each run, whether it succeeded or failed. Handlers
                // must therefore be attached again before another ApplyPatch.
                ProgressUpdated = null;
                Warned = null;
            }
        }

        /// <summary>
        /// warning handler
        /// </summary>
        public event Action<string> Warned;

        /// <summary>
        /// Formats the message, writes it to the console and passes it to any Warned subscribers.
        /// Warnings never stop the run.
        /// </summary>
        private void Warning(string str, params object[] args)
        {
            var warn = String.Format(str, args);
            Console.WriteLine(warn);
            var handler = Warned;
            if (handler != null) handler(warn);
        }

        /// <summary>
        /// Extracts the zip entry to a file
        /// </summary>
        /// <param name="zipEntry"></param>
        private void CopyOrAdd(ZipEntry zipEntry)
        {
            // Writes the entry's decompressed contents to its target path, creating missing parent
            // folders first.
            var sourceFilePath = EntryPath(zipEntry);

            // create directory for file path
            var parentDirectory = Path.GetDirectoryName(sourceFilePath);
            // The null-safe length test skips creation when there is no parent, such as for a root
            // path.
            if (parentDirectory?.Length > 0 && !Directory.Exists(parentDirectory))
                Directory.CreateDirectory(parentDirectory);

            // File.Create truncates an existing file, so add and copy both replace the target
            // entirely.
            using (var outputFile = File.Create(sourceFilePath))
                Decompress(zipEntry, outputFile);
        }


        /// <summary>
        /// Path of the zip entry's file, which must stay inside the folder to patch
        /// </summary>
        private string EntryPath(ZipEntry zipEntry)
        {
            var path = Path.Combine(_originDir, zipEntry.Name);
            var relative = Path.GetRelativePath(_originDir, path);
            // Rejects entry names that resolve outside the folder. For example, "../x" gives a
            // relative path starting with ".." and throws, and a name on another drive stays
            // rooted and throws too.
            if (relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar) || Path.IsPathRooted(relative))
                throw new UnauthorizedAccessException("Patch entry leaves the folder to patch: " + zipEntry.Name);
            return path;
        }

        private void Decompress(ZipEntry zipEntry, Stream copyTo)
        {
            var data = new byte[4096];
            // Streams the entry's decompressed bytes from the open zip into the target using a
            // 4096-byte buffer.
            var readStream = zipFile.GetInputStream(zipEntry);
            StreamUtil.Copy(readStream, copyTo, data);
        }
    }

    /// <summary>
    /// Thrown when the downloaded patch's MD5 differs from the table's checksum.
    /// </summary>
    internal class ChecksumException : Exception
    {
        public ChecksumException(string p) : base(p) {}
    }

    /// <summary>
    /// Thrown when the folder's recorded version does not match the patch's base version.
    /// </summary>
    internal class VersionException : Exception
    {
        public VersionException(string p) : base(p) {}
    }
}
