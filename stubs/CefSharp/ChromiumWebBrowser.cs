// Stands in for CefSharp.WinForms.ChromiumWebBrowser, which is not served. It is no renderer: once the control is
// created it fetches its address; a download (Content-Disposition: attachment, or not text) goes through the
// DownloadHandler as a browser does it (OnBeforeDownload for the path, save, OnDownloadUpdated when complete);
// any other page is shown as plain text.
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control
    {
        private readonly TextBox page = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill };

        public ChromiumWebBrowser(string address)
        {
            Address = address;
            Controls.Add(page);
        }

        public string Address { get; }

        public IDownloadHandler DownloadHandler { get; set; }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            new Thread(Fetch) { IsBackground = true }.Start();
        }

        private void Fetch()
        {
            try
            {
                // For a 4xx or 5xx status, GetResponse throws a WebException. The catch then shows
                // only its message, where Chromium would render the page the server sent.
                using (var resp = (HttpWebResponse)WebRequest.Create(Address).GetResponse())
                using (Stream body = resp.GetResponseStream())
                {
                    string disposition = resp.Headers["Content-Disposition"] ?? "";
                    if (disposition.StartsWith("attachment", StringComparison.OrdinalIgnoreCase) || !(resp.ContentType ?? "").StartsWith("text/"))
                        Download(resp, body, disposition);
                    else
                        Show(new StreamReader(body).ReadToEnd());
                }
            }
            catch (Exception x)
            {
                Show(x.Message);
            }
        }

        private void Download(HttpWebResponse resp, Stream body, string disposition)
        {
            Match m = Regex.Match(disposition, "filename\\*?=(?:UTF-8'')?\"?([^\";]+)");
            var item = new DownloadItem
            {
                Url = Address,
                SuggestedFileName = m.Success ? Uri.UnescapeDataString(m.Groups[1].Value) : Path.GetFileName(resp.ResponseUri.AbsolutePath)
            };
            if (DownloadHandler == null || !DownloadHandler.OnBeforeDownload(item, out string path, out bool showDialog))
                return;
            if (showDialog)
                Invoke((MethodInvoker)delegate
                {
                    using (var dialog = new SaveFileDialog { FileName = item.SuggestedFileName })
                        path = dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : "";
                });
            if (string.IsNullOrEmpty(path))
                return;
            using (FileStream file = File.Create(path))
                body.CopyTo(file);
            item.FullPath = path;
            item.IsComplete = true;
            // The handler's return value is ignored, and this is the only call: it comes after the
            // whole body is written. CefSharp calls OnDownloadUpdated repeatedly while data
            // arrives.
            DownloadHandler.OnDownloadUpdated(item);
            Show("已下载：" + path);
        }

        private void Show(string text)
        {
            try
            {
                if (IsHandleCreated) BeginInvoke((MethodInvoker)delegate { page.Text = text; });
            }
            catch (InvalidOperationException)
            {
                // the window was closed meanwhile
            }
        }
    }
}
