// Stands in for CefSharp's IDownloadHandler (the CefSharp 37-39 shape the code implements), which is not served.
namespace CefSharp
{
    /// <summary>Told by the browser when a page leads to a download.</summary>
    public interface IDownloadHandler
    {
        /// <summary>Before the download: the handler gives the path to save to (or asks for the save dialog); false cancels.</summary>
        bool OnBeforeDownload(DownloadItem downloadItem, out string downloadPath, out bool showDialog);

        /// <summary>As the download goes on and when it is complete; true cancels it.</summary>
        bool OnDownloadUpdated(DownloadItem downloadItem);
    }
}
