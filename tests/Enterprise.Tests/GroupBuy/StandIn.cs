using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Normetro.Frame.WinUI;

namespace Enterprise.Tests.GroupBuy
{
    /// <summary>The signed-in session and the outside-API stand-in (on the port of App.config), once per run.</summary>
    internal static class StandIn
    {
        public static readonly string Url;

        static StandIn()
        {
            Program.SignIn();
            Url = OpenApiServer.Program.Start(18150);
        }

        public static int Exec(string sql, params object[] args) => FormBase.LoginDB.ExecuteNonQueryStr(sql, args);

        public static string Scalar(string sql, params object[] args) => FormBase.LoginDB.ExecuteScalarStr(sql, args);

        /// <summary>Runs act, closing each message box it shows; returns their texts.</summary>
        public static List<string> Boxes(Action act)
        {
            var texts = new List<string>();
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    texts.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box));
                    box.Close();
                }
            };
            timer.Start();
            try
            {
                act();
            }
            finally
            {
                timer.Dispose();
            }
            return texts;
        }
    }
}
