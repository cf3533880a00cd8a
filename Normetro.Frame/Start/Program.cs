using System;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Normetro.Frame.Common;

namespace Normetro.Frame.WinUI
{
    /// <summary>
    /// The WinUI host: signs in from its config, then opens one plug-in window or runs one
    /// scheduled job.
    ///   Normetro.Frame.Start.exe plugin.dll Type                      opens the window
    ///   Normetro.Frame.Start.exe plugin.dll Type Method [last [id]]  runs Type.Method(CID, last, id, DB)
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Normetro.Frame.Start.exe plugin.dll Type [Method [last [autoId]]]");
                return 2;
            }
            SignIn();
            Type type = FindType(Assembly.LoadFrom(args[0]), args[1]);
            if (args.Length > 2)
            {
                DateTime last = args.Length > 3 ? DateTime.Parse(args[3], CultureInfo.InvariantCulture) : DateTime.Today;
                object result = RunJob(type, args[2], last, args.Length > 4 ? int.Parse(args[4]) : 0);
                Console.WriteLine(result ?? "done");
                return 0;
            }
            Application.EnableVisualStyles();
            Application.Run(Open(type));
            PosMain.Instance?.Submitted(true);
            return 0;
        }

        /// <summary>
        /// Signs in the company of the config (CID) on the ERP database it names, or, with no ERP connection, through
        /// the site's data API at POSTURL as the user CCODE/USERCODE/PASSWORD.
        /// </summary>
        public static void SignIn()
        {
            var settings = ConfigurationManager.AppSettings;
            FormBase.LoginCID = int.Parse(settings["CID"]);
            string erp = ConfigurationManager.ConnectionStrings["ERP"]?.ConnectionString;
            if (!erp.IsNull())
            {
                FormBase.LoginDB = new MariaDbProvider(erp, settings["POSTURL"]);
                return;
            }
            var site = new HttpProvider(settings["POSTURL"]);
            site.ExecuteDataRow("CheckLogin", settings["CCODE"], settings["USERCODE"], Func.Encrypt(settings["PASSWORD"]), Environment.MachineName, "WINUI");
            FormBase.LoginDB = site;
        }

        public static Type FindType(Assembly assembly, string name) =>
            assembly.GetType(name) ?? assembly.GetTypes().First(t => t.Name == name);

        /// <summary>Creates the window and calls its OnLoad(), as the host does (a payment card on the POS of the config).</summary>
        public static FormBase Open(Type type)
        {
            if (typeof(PosCard).IsAssignableFrom(type) && PosMain.Instance == null)
                PosMain.Instance = PosMain.FromConfig(ConfigurationManager.AppSettings);
            var form = (FormBase)Activator.CreateInstance(type);
            form.OnLoad();
            return form;
        }

        /// <summary>Runs a scheduled job; returns what it returned (null for a void job).</summary>
        public static object RunJob(Type type, string method, DateTime last, int autoId)
        {
            MethodInfo job = type.GetMethod(method, BindingFlags.Public | BindingFlags.Static);
            try
            {
                return job.Invoke(null, new object[] { FormBase.LoginCID, last, autoId, FormBase.LoginDB });
            }
            catch (TargetInvocationException ex)
            {
                throw ex.GetInner();
            }
        }
    }
}
