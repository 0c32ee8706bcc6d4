using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PPatch
{
    public class VersionToC
    {
        /// <summary>
        /// A unique delimiter that will fail on file names and system paths
        /// </summary>
        private const char unitSeparator = '▼';

        /// <summary>
        /// A dictionary with a mapping from a version to patch info for generating that patch
        /// </summary>
        public readonly Dictionary<string, VersionInfo> Patches = new Dictionary<string, VersionInfo>();

        /// <summary>
        /// Creates an empty ToC file
        /// </summary>
        public VersionToC()
        {}

        /// <summary>
        /// Creates a new ToC object from the specified ToC file
        /// </summary>
        public VersionToC(string data)
        {
            Parse(data);
        }

        /// <summary>
        /// Updates the ToC from the specified data
        /// </summary>
        public void Parse(string data)
        {
            // Each line holds four fields separated by '▼': the from-version, new version,
            // location and checksum. A line with fewer than four fields throws.
            var reader = new StringReader(data);

            // read lines
            var line = "";
            while (line != null)
            {
                line = reader.ReadLine();
                // Blank lines and lines starting with '#' are skipped. The final null from the
                // reader also lands here, and then the loop exits.
                if (string.IsNullOrEmpty(line) || line.StartsWith("#")) continue;
                var split = line.Split(unitSeparator);
                // Keys are the from-version, so a repeated from-version keeps the later line.
                Patches[split[0].Trim()] = new VersionInfo(split[1].Trim(), split[2].Trim(), split[3].Trim());
            }
        }

        /// <summary>
        /// Returns the ToC as a string
        /// </summary>
        public string Write()
        {
            // some failsafe making sure we're initialized
            if (Patches == null)
                throw new System.InvalidOperationException("Patch information has not been initialized");

            // Writes the same four-field layout that Parse reads.
            var builder = new StringBuilder();
            foreach (var patch in Patches)
            {
                // write this patch
                builder.Append(patch.Key).Append(unitSeparator)
                    .Append(patch.Value.NewVersion).Append(unitSeparator)
                    .Append(patch.Value.Location).Append(unitSeparator)
                    .Append(patch.Value.Checksum).AppendLine();
            }
            return builder.ToString();
        }

        /// <summary>
        /// Gets the new version information from the file
        /// </summary>
        /// <returns></returns>
        public VersionInfo NewVersion(string previousVersion)
        {
            // some failsafe making sure we're initialized
            if (Patches == null)
                throw new System.InvalidOperationException("Patch information has not been initialized");

            VersionInfo info;
            // Lookup is an exact, case-sensitive match on the trimmed from-version; no entry gives
            // null.
            if (!Patches.TryGetValue(previousVersion, out info)) 
                info = null;

            return info;
        }

        /// <summary>
        /// Describes a required new version
        /// </summary>
        public class VersionInfo
        {
            /// <summary>
            /// The new version of the software to create
            /// </summary>
            public readonly string NewVersion;
            /// <summary>
            /// The location of the patch to download
            /// </summary>
            public readonly string Location;
            /// <summary>
            /// The checksum of the file to verify download
            /// </summary>
            public readonly string Checksum;

            public VersionInfo(string newVersion, string location, string checksum)
            {
                NewVersion = newVersion;
                Location = location;
                Checksum = checksum;
            }
        }
    }
}
