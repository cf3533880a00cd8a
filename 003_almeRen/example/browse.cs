// Example of the browser helpers (WapFunc.ChromiumWeb, DownloadHandler) on the CefSharp stand-in (stubs/CefSharp):
// a window with the browser on a download URL; the file is saved under Func.Local as name-NOWEXT.ext, then its folder opened.
// Run it with Mono's C# shell, as the README shows:  URL=http://... csharp -r:... 003_almeRen/example/browse.cs
using System.Windows.Forms;
using almeRen.WapUI;

var form = new Form { Text = "WapFunc.ChromiumWeb", Width = 640, Height = 240 };
form.Controls.Add(WapFunc.ChromiumWeb(Environment.GetEnvironmentVariable("URL") ?? "http://127.0.0.1:18080/download/items.csv"));
Application.Run(form);
