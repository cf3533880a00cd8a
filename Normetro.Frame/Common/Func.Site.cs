using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Normetro.Frame.Common
{
    /// <summary>Files, the site log and XML serialisation.</summary>
    public static partial class Func
    {
        private static readonly object logLock = new object();

        /// <summary>The program's folder (the site's physical root under ASP.NET).</summary>
        public static string RootDir => AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');

        /// <summary>Makes sure that the folder of a file path exists.</summary>
        public static void CreateDir(string filePath)
        {
            string dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
        }

        /// <summary>Appends a time-stamped line to the day's log, Log/yyyyMMdd.log under the program's folder.</summary>
        public static void WriteLog(string msg)
        {
            string file = Path.Combine(RootDir, "Log", DateTime.Now.ToString("yyyyMMdd") + ".log");
            lock (logLock)
            {
                CreateDir(file);
                File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + msg + Environment.NewLine, Encoding.UTF8);
            }
        }

        /// <summary>An object as UTF-8 XML text whose root element is named after its class.</summary>
        public static string Serialize(object o)
        {
            var ns = new XmlSerializerNamespaces();
            ns.Add("", "");
            using (var ms = new MemoryStream())
            {
                using (var xw = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                    new XmlSerializer(o.GetType()).Serialize(xw, o, ns);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }
    }
}
