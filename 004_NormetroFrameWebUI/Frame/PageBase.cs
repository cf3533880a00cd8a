using System;
using System.Web;
using System.Web.UI;
using Normetro.Frame.Common;

namespace Normetro.Frame.WebUI
{
    /// <summary>
    /// The base of the order pages (FineUI pages): the login check, the signed-in user in the session, the
    /// database, the query values, scripts, cookies and the company's system variables.
    /// </summary>
    public class PageBase : Page
    {
        private bool login;

        public new User User { get => (User)Session["USER"]; set => Session["USER"] = value; }
        public IDataProvider DB => APIFunc.DB;
        public int UserId => User.ID;
        public int OrderId => GetInt("OrderId");
        /// <summary>The order sheet the user opened in this order fair (OrdMain records it).</summary>
        public int BespeakId => User.Orders.TryGetValue(OrderId, out int id) ? id : 0;
        /// <summary>The query value ID (a style on the entry page).</summary>
        public string Query => GetString("ID");

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            login = IsLogin();
            if (login) OnInit();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (login) OnLoad();
        }

        /// <summary>Signed in, or on the login page; otherwise the whole window goes to the login page.</summary>
        protected virtual bool IsLogin()
        {
            if (User != null || Request.Path.EndsWith("OrdLogin.aspx", StringComparison.OrdinalIgnoreCase)) return true;
            RegScript("window.top.location.href='/" + UIFunc.AppPath + "/WebOrder/OrdLogin.aspx';");
            return false;
        }

        public virtual void OnInit() { }

        public virtual void OnLoad() { }

        public string GetIcon(string file) => ResolveUrl("~/icon/" + file.ToLowerInvariant());

        public void RegScript(string script) => ClientScript.RegisterStartupScript(GetType(), Const.NOWEXT, script, true);

        public void RegScript(string format, params object[] args) => RegScript(string.Format(format, args));

        public bool ShowWarning(string msg)
        {
            RegScript("alert('" + HttpUtility.JavaScriptStringEncode(msg) + "');");
            return false;
        }

        public bool ShowWarning(Exception ex) => ShowWarning(ex.GetErrMsg());

        /// <summary>Closes the window this page is shown in (raising its Close event in the parent page).</summary>
        public void Close() => RegScript(FineUI.ActiveWindow.GetHidePostBackReference());

        public string GetCookie(string name) => HttpUtility.UrlDecode(Request.Cookies[name]?.Value ?? "");

        public void SetCookie(string name, string value) =>
            Response.Cookies.Add(new HttpCookie(name, HttpUtility.UrlEncode(value)) { Expires = DateTime.Now.AddYears(1) });

        public void SetTheme(string theme) => FineUI.PageManager.Instance.Theme = theme;

        public string GetString(string key) => Request.QueryString[key] ?? "";

        public int GetInt(string key) => GetString(key).ConvertInt();

        public void GetWebJs(string path) => ClientScript.RegisterClientScriptInclude(path, path);

        public string GetSysVar(int id) => DB.GetSysVar(id, User.CID);

        public string[] GetSysArr(int id) => GetSysVar(id).Split(',');

        /// <summary>Runs a submit-like procedure on the document and shows the page afresh.</summary>
        public void DoSubmit(string proc, int id)
        {
            DB.ExecuteNonQuery(proc, id);
            RegScript("window.location.replace(window.location.href);");
        }

        public object CreateInstance(Type t) => Activator.CreateInstance(t);
    }
}
