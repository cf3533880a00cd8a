/*
 * Extracts a 7-Zip archive into a target folder and returns the name of its first entry, sending
 * extraction progress to the form. The static extractor exists only during one UnCompress call.
 */
using System;
using SevenZip;

namespace CubeViewer
{
    public class CompressUtil
    {
        private static SevenZip.SevenZipExtractor extractor;

        public static String UnCompress(String archivePath, String target)
        {
            extractor = new SevenZipExtractor(archivePath);
            try
            {
                // The first entry's name is read before extraction, so an empty archive fails here
                // with nothing written.
                String unzipFileName = extractor.ArchiveFileNames[0];
                extractor.Extracting += new EventHandler<ProgressEventArgs>(extractor_Extracting);
                extractor.ExtractArchive(target);
                return unzipFileName;
            }
            finally
            {
                // Runs even when extraction throws, releasing the archive and clearing the shared
                // field.
                extractor.Dispose();
                extractor = null;
            }
        }

        private static void extractor_Extracting(object sender, ProgressEventArgs e)
        {
            // Reports only at multiples of five percent, scaled to 0–20 by integer division: 45%
            // gives 9.
            if (e.PercentDone % 5 == 0)
            {
                DynamiCubeForm.setProess(e.PercentDone / 5);
            }
        }

    }
}
