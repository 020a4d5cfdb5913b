using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using ICSharpCode.SharpZipLib.BZip2;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using ICSharpCode.SharpZipLib.Zip;

namespace SelnoVel.Utils
{
    /// <summary>
    /// Lists and extracts the entries of a zip (or jar), tar, gzip or bzip2 archive. A gzip or
    /// bzip2 file holds one entry, named like the archive without its compression ending.
    /// Throws when the archive can't be read.
    /// </summary>
    public class Unzip
    {
        private readonly string _archive;
        private readonly string _extension;
        private readonly string[] _entries;

        public Unzip(string archive)
        {
            _archive = archive;
            _extension = Path.GetExtension(archive).ToLowerInvariant();
            if (isZip())
            {
                using (ZipFile zip = new ZipFile(archive))
                {
                    _entries = zip.Cast<ZipEntry>().Select(e => e.IsDirectory ? "" : e.Name).ToArray();
                }
            }
            else if (_extension == ".tar")
            {
                List<string> entries = new List<string>();
                using (TarInputStream tar = new TarInputStream(File.OpenRead(archive), null))
                {
                    for (TarEntry entry = tar.GetNextEntry(); entry != null; entry = tar.GetNextEntry())
                    {
                        entries.Add(entry.IsDirectory ? "" : entry.Name);
                    }
                }
                _entries = entries.ToArray();
            }
            else
            {
                // Reading the first byte throws on a file that isn't gzip or bzip2.
                using (Stream stream = openStream(null)) { stream.ReadByte(); }
                _entries = new string[] { Path.GetFileNameWithoutExtension(archive) };
            }
        }

        public string[] GetFiles()
        {
            return (string[])_entries.Clone();
        }

        /// <summary>
        /// Entries whose file name matches one of the '|'-separated wildcard patterns, case
        /// ignored; folder entries come back as "".
        /// </summary>
        public string[] GetFiles(string patterns)
        {
            Regex[] regexes = patterns.Split('|').Select(p => new Regex("^" + Regex.Escape(p.Trim()).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase)).ToArray();
            return _entries.Where(e => e == "" || regexes.Any(r => r.IsMatch(Path.GetFileName(e)))).ToArray();
        }

        /// <summary>
        /// Writes the entry as targetDir\(file name of the entry), creating the folder when it is
        /// missing; false when there is no such entry.
        /// </summary>
        public bool Extract(string entry, string targetDir)
        {
            if (string.IsNullOrEmpty(entry) || !_entries.Contains(entry))
            {
                return false;
            }
            Directory.CreateDirectory(targetDir);
            using (FileStream target = File.Create(Path.Combine(targetDir, Path.GetFileName(entry))))
            {
                if (isZip())
                {
                    using (ZipFile zip = new ZipFile(_archive))
                    {
                        ZipEntry zipEntry = zip.GetEntry(entry);
                        using (Stream source = zip.GetInputStream(zipEntry))
                        {
                            source.CopyTo(target);
                        }
                        // An entry packed on Unix keeps its permissions, so a program stays executable.
                        if (zipEntry.HostSystem == (int)HostSystemID.Unix)
                        {
                            chmod(target.Name, (uint)(zipEntry.ExternalFileAttributes >> 16) & 0xFFF);
                        }
                    }
                }
                else
                {
                    using (Stream source = openStream(entry))
                    {
                        source.CopyTo(target);
                    }
                }
            }
            return true;
        }

        [DllImport("libc")]
        private static extern int chmod(string path, uint mode);

        private bool isZip()
        {
            return _extension != ".gz" && _extension != ".bz2" && _extension != ".tar";
        }

        /// <summary>
        /// The decompressed content of a gzip or bzip2 file, or the named entry of a tar file.
        /// </summary>
        private Stream openStream(string entry)
        {
            if (_extension == ".gz")
            {
                return new GZipInputStream(File.OpenRead(_archive));
            }
            if (_extension == ".bz2")
            {
                return new BZip2InputStream(File.OpenRead(_archive));
            }
            TarInputStream tar = new TarInputStream(File.OpenRead(_archive), null);
            while (tar.GetNextEntry().Name != entry) { }
            return tar;
        }
    }
}
