/*
 * Saves CefSharp downloads under Func.Local without asking, inserting "-" and Const.NOWEXT before
 * the extension, and opens the target folder when a download completes.
 */
using System;
using System.IO;
using CefSharp;
using Normetro.Frame.Common;

namespace almeRen.WapUI
{
    public class DownloadHandler : IDownloadHandler
    {
        public bool OnBeforeDownload(DownloadItem downloadItem, out string downloadPath, out bool showDialog)
        {
            try
            {
                string fileName = Path.GetFileName(downloadItem.SuggestedFileName);
                int dot = fileName.LastIndexOf(".");
                // With no dot, the whole name is the stem and the extension is empty, so "readme"
                // becomes "readme-" plus NOWEXT.
                if (dot < 0) dot = fileName.Length;
                downloadPath = Func.Local + fileName.Substring(0, dot) + "-" + Const.NOWEXT + fileName.Substring(dot);
                showDialog = false;
            }
            catch (Exception x)
            {
                // On failure the save dialog is shown instead, with an empty path.
                downloadPath = "";
                showDialog = true;
                Func.UI.ShowWarning(x);
            }
            return true;
        }

        public bool OnDownloadUpdated(DownloadItem downloadItem)
        {
            if (downloadItem.IsComplete)
            {
                Func.UI.ProcessStart(Path.GetDirectoryName(downloadItem.FullPath));
            }
            return false;
        }
    }
}
