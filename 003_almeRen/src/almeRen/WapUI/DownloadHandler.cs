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
                string f = Path.GetFileName(downloadItem.SuggestedFileName);
                int i = f.LastIndexOf(".");
                if (i < 0) i = f.Length;
                downloadPath = Func.Local + f.Substring(0, i) + "-" + Const.NOWEXT + f.Substring(i);
                showDialog = false;
            }
            catch (Exception x)
            {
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
