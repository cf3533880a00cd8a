// Stands in for CefSharp's DownloadItem, which is not served: the members the code reads.
namespace CefSharp
{
    /// <summary>One download of the browser.</summary>
    public class DownloadItem
    {
        public string Url { get; internal set; }

        /// <summary>The file name the server suggests (Content-Disposition) or the last part of the URL.</summary>
        public string SuggestedFileName { get; internal set; }

        public bool IsComplete { get; internal set; }

        /// <summary>Where the file was saved.</summary>
        public string FullPath { get; internal set; }
    }
}
