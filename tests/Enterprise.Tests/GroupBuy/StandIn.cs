using System;
using System.Collections.Generic;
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

        /// <summary>Runs act; returns the texts of the message boxes it shows.</summary>
        public static List<string> Boxes(Action act)
        {
            var texts = new List<string>();
            var box = FormBase.Box;
            FormBase.Box = (f, msg, icon) => texts.Add(msg);
            try
            {
                act();
            }
            finally
            {
                FormBase.Box = box;
            }
            return texts;
        }
    }
}
