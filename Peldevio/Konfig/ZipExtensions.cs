/*
 * Writes every file entry of an open zip archive under a target directory, creating subfolders as
 * needed and copying each entry's stream into a new file. Directory entries are skipped because
 * their folders are created from the file paths.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace Peldevio.Konfig
{
    public static class ZipExtensions
    {
        public static void Extract(this ZipFile aZipFile, string aTargetDirectory)
        {
            // A null or empty target means the current directory; the path is made absolute and
            // given a trailing separator so the prefix test below cannot match a sibling folder
            // whose name merely starts the same way.
            var baseDirectory = Path.GetFullPath(string.IsNullOrEmpty(aTargetDirectory) ? "." : aTargetDirectory);
            if (!baseDirectory.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                baseDirectory += Path.DirectorySeparatorChar;
            }

            foreach (ZipEntry entry in aZipFile)
            {
                if (!entry.IsFile)
                {
                    continue;
                }

                var fullName = Path.GetFullPath(Path.Combine(baseDirectory, entry.Name));
                if (!fullName.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException("Zip entry is outside the target directory: " + entry.Name);
                }
                var dir = Path.GetDirectoryName(fullName);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                using (var sourceStream = aZipFile.GetInputStream(entry))
                {
                    // File.Create overwrites any existing file of that name.
                    using (var targetStream = File.Create(fullName))
                    {
                        sourceStream.CopyTo(targetStream);
                    }
                }
            }
        }
    }
}
