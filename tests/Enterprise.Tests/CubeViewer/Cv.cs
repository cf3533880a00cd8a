// Helpers for the CubeViewer tests: the sample report built from sample.sql, the picture server stand-in,
// the viewer's form on a UI thread, and answers to its modal dialogs.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using AxDynamiCubeLib;
using global::CubeViewer;
using Xunit;

namespace Enterprise.Tests.CubeViewerTests
{
    [CollectionDefinition("CubeViewer", DisableParallelization = true)]
    public class CubeViewerCollection { }

    public static class Cv
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "cubeviewer-tests-" + Process.GetCurrentProcess().Id);
        private static Process server;
        public static int Port;

        /// <summary>Builds a .cus from sample.sql (after edit), pointing serverurl at the stand-in server.</summary>
        public static string Sample(string name = "sample", Func<string, string> edit = null)
        {
            Server();
            // xunit runs a shadow copy of System.Data.SQLite.dll; its native library must sit beside it.
            string native = Path.Combine(Path.GetDirectoryName(typeof(SQLiteConnection).Assembly.Location), "SQLite.Interop.dll");
            if (!System.IO.File.Exists(native)) System.IO.File.Copy(Path.Combine(Bin, "SQLite.Interop.dll"), native);
            Directory.CreateDirectory(Path.Combine(Dir, name));
            string db = Path.Combine(Dir, name, "report.db"), cus = Path.Combine(Dir, name + ".cus");
            string sql = System.IO.File.ReadAllText(Path.Combine(Bin, "CubeViewer", "sample.sql")).Replace("127.0.0.1:18080", "127.0.0.1:" + Port);
            System.IO.File.Delete(db);
            using (var con = new SQLiteConnection("Data Source=" + db))
            {
                con.Open();
                new SQLiteCommand(edit == null ? sql : edit(sql), con).ExecuteNonQuery();
            }
            System.IO.File.Delete(cus);
            Run("7zr", "a -bd \"" + cus + "\" report.db", Path.Combine(Dir, name));
            return cus;
        }

        public static string Run(string exe, string args, string dir = null)
        {
            var p = Process.Start(new ProcessStartInfo(exe, args) { WorkingDirectory = dir ?? Bin, UseShellExecute = false, RedirectStandardOutput = true });
            var output = p.StandardOutput.ReadToEndAsync();
            Assert.True(p.WaitForExit(30000), exe + " " + args + " did not end");
            Assert.Equal(0, p.ExitCode);
            return output.Result;
        }

        /// <summary>Starts stubs/OpenApiServer on a free port, once per test run.</summary>
        public static void Server()
        {
            if (server != null) return;
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start(); Port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            string exe = Path.GetFullPath(Path.Combine(Bin, "../../../../../stubs/OpenApiServer/bin/Debug/net48/OpenApiServer.exe"));
            server = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + Port) { UseShellExecute = false, RedirectStandardOutput = true });
            AppDomain.CurrentDomain.DomainUnload += (s, e) => { try { server.Kill(); } catch (Exception) { } };
            for (int i = 0; i < 100 && !global::CubeViewer.util.InternetUtil.IsHostAlive("127.0.0.1", Port, 100); i++) Thread.Sleep(100);
        }

        /// <summary>Sets the four keys the viewer reads in the config it opens.</summary>
        public static Configuration Config(string server = "", bool enable = true, int width = 120, int height = 120)
        {
            var c = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var values = new Dictionary<string, string> { ["imageWidth"] = "" + width, ["imageHeight"] = "" + height, ["serverAddr"] = server, ["imageEnable"] = enable ? "true" : "false" };
            foreach (var kv in values) { c.AppSettings.Settings.Remove(kv.Key); c.AppSettings.Settings.Add(kv.Key, kv.Value); }
            c.Save();
            return c;
        }

        public static string Setting(string key) => ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings[key].Value;

        private static Control ui;

        /// <summary>Runs a test body on the one UI thread the tests share, then closes what it left open.</summary>
        public static void Ui(Action body)
        {
            if (ui == null)
            {
                var ready = new ManualResetEvent(false);
                var t = new Thread(() => { ui = new Control(); ui.CreateControl(); ready.Set(); Application.Run(); }) { IsBackground = true };
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
                ready.WaitOne();
            }
            Exception error = null;
            var done = new ManualResetEvent(false);
            ui.BeginInvoke(new Action(() =>
            {
                try { body(); }
                catch (Exception ex) { error = ex; }
                finally
                {
                    foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
                    done.Set();
                }
            }));
            if (!done.WaitOne(30000)) throw new TimeoutException("UI test hung");
            if (error != null) throw new Exception(error.ToString(), error);
        }

        /// <summary>Opens the viewer's form as Main would, on the given arguments, and runs its Load.</summary>
        public static DynamiCubeForm Open(params string[] args)
        {
            // The form empties BaseDirectory + "temp" and unpacks into BaseDirectory + "\\temp\\"; under xunit
            // BaseDirectory has no trailing separator, so these are two folders here.
            Directory.CreateDirectory(Bin + "temp");
            Directory.CreateDirectory(Path.Combine(Bin, "temp"));
            // Mono's file dialog opens on the desktop folder, and stops on a message box where there is none.
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
            Static("filePath", null);
            Static("style_columnID", null);
            var f = new DynamiCubeForm(args);
            f.Show();
            Application.DoEvents();
            return f;
        }

        public static void Static(string name, object value) => typeof(DynamiCubeForm).GetField(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).SetValue(null, value);
        public static T Get<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
        public static AxDCube Cube(Form f) => Get<AxDCube>(f, "axDCube1");
        public static void Click(Form f, string item) => Get<ToolStripItem>(f, item).PerformClick();
        public static object Call(object o, string name, params object[] args) => o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static).Invoke(o, args);

        /// <summary>Sends a mouse event to the grid at (x, y), as the user's mouse would.</summary>
        public static void Mouse(AxDCube cube, string what, MouseButtons button, int x, int y) =>
            typeof(Control).GetMethod("On" + what, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(cube, new object[] { new MouseEventArgs(button, 1, x, y, 0) });

        public static string Caption(object heading) => ((DynamiCubeLib.IDataItem)heading).Caption;
        public static List<string> Rows(AxDCube c, int level = 1) => Enumerable.Range(0, c.RowCount).Select(r => Caption(c.get_RowHeading(r, level))).ToList();

        /// <summary>Answers the next modal dialogs in turn, each by one step; returns the forms it saw.</summary>
        public static List<Form> Answer(params Action<Form>[] steps)
        {
            var seen = new List<Form>();
            var queue = new Queue<Action<Form>>(steps);
            var timer = new System.Windows.Forms.Timer { Interval = 150 };
            timer.Tick += (s, e) =>
            {
                var f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Modal && x.Visible && !seen.Contains(x));
                if (f == null) return;
                seen.Add(f);
                var step = queue.Dequeue();
                // Run the step from the message loop, so that a dialog it opens can be answered too.
                f.BeginInvoke(new Action(() => step(f)));
                if (queue.Count == 0) timer.Stop();
            };
            timer.Start();
            return seen;
        }

        public static IEnumerable<T> Find<T>(Control c) where T : Control =>
            c.Controls.Cast<Control>().SelectMany(x => (x is T t ? new[] { t } : new T[0]).Concat(Find<T>(x)));

        /// <summary>A step that presses the button with this text.</summary>
        public static Action<Form> Press(string text) => f => Find<Button>(f).First(b => b.Text.Replace("&", "") == text).PerformClick();

        /// <summary>A step that types a path into Mono's file dialog and confirms it.</summary>
        public static Action<Form> File(string path) => f =>
        {
            Find<ComboBox>(f).First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            Find<Button>(f).First(b => b.Text == "Save" || b.Text == "Open").PerformClick();
        };
    }
}
