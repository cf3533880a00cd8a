// Stands in for SevenZipSharp (SevenZip.SevenZipExtractor, SevenZip.ProgressEventArgs), which is not served:
// the archive is read with SharpCompress instead of the native 7z.dll. Only the members CubeViewer calls.
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using SharpCompress.Archives;
using SharpCompress.Common;

namespace SevenZip
{
    public class ProgressEventArgs : EventArgs
    {
        public ProgressEventArgs(byte percentDone) { PercentDone = percentDone; }
        public byte PercentDone { get; }
    }

    public class SevenZipExtractor : IDisposable
    {
        private readonly IArchive archive;

        public SevenZipExtractor(string archiveFullName)
        {
            archive = ArchiveFactory.Open(archiveFullName);
        }

        public event EventHandler<ProgressEventArgs> Extracting;

        public ReadOnlyCollection<string> ArchiveFileNames =>
            archive.Entries.Where(e => !e.IsDirectory).Select(e => e.Key).ToList().AsReadOnly();

        public void ExtractArchive(string directory)
        {
            var entries = archive.Entries.Where(e => !e.IsDirectory).ToList();
            long total = Math.Max(1, entries.Sum(e => e.Size)), done = 0;
            Extracting?.Invoke(this, new ProgressEventArgs(0));
            foreach (var entry in entries)
            {
                entry.WriteToDirectory(directory, new ExtractionOptions { ExtractFullPath = true, Overwrite = true });
                done += entry.Size;
                // Progress moves only after a whole entry is written, so an archive holding one
                // large file jumps from 0 to 100; SevenZipSharp reports progress while bytes are
                // being extracted.
                Extracting?.Invoke(this, new ProgressEventArgs((byte)(done * 100 / total)));
            }
        }

        public void Dispose() { archive.Dispose(); }
    }
}
