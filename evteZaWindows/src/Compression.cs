/*
 * Extracts a zip archive into a directory and reports the outcome as an ArchiveResults value
 * instead of throwing. A missing file gives Archive_NotFound; corrupt data or an entry that
 * resolves outside the target gives Archive_Invalid; file-system or permission errors give
 * Archive_Error.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace evteZaWindows.Common.Compression
{
    public enum ArchiveResults
    {
        Archive_OK,
        Archive_NotFound,
        Archive_Invalid,
        Archive_Error
    }

    public class CompressionArchive
    {
        /// <summary>Extracts every entry of the zip into the directory, overwriting files already there.</summary>
        public ArchiveResults ExtractToDirectory(string zipFileName, string directory)
        {
            if (!File.Exists(zipFileName))
                return ArchiveResults.Archive_NotFound;
            try
            {
                string root = Path.GetFullPath(directory.Replace('\\', Path.DirectorySeparatorChar));
                using (ZipArchive archive = ZipFile.OpenRead(zipFileName))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        string target = Path.GetFullPath(Path.Combine(root, entry.FullName.Replace('\\', '/')));
                        // Rejects an entry whose resolved path does not start with root. For
                        // example, root C:\out and entry "..\x.txt" resolve to C:\x.txt, so the
                        // call returns Archive_Invalid and leaves any entries already written in
                        // place.
                        if (!target.StartsWith(root, StringComparison.Ordinal))
                            return ArchiveResults.Archive_Invalid;
                        // Zip directory entries have names ending in "/" and hold no data, so they
                        // only create the folder.
                        if (entry.FullName.EndsWith("/"))
                        {
                            Directory.CreateDirectory(target);
                            continue;
                        }
                        // Creates missing parent folders first, because ExtractToFile writes into
                        // an existing folder only.
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        entry.ExtractToFile(target, true);
                    }
                }
                return ArchiveResults.Archive_OK;
            }
            catch (InvalidDataException)
            {
                return ArchiveResults.Archive_Invalid;
            }
            catch (IOException)
            {
                return ArchiveResults.Archive_Error;
            }
            catch (UnauthorizedAccessException)
            {
                return ArchiveResults.Archive_Error;
            }
        }
    }
}
