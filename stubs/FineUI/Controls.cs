// Stands in for FineUI (an ExtJS-based WebForms control library, not served): only the controls and members the
// order pages use, rendered as plain HTML. State lives in ASP.NET view state; a click, a drop-down change, a tab
// change or a window close posts the form back (__doPostBack) and raises the event the markup wires.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;

namespace FineUI
{
    public enum TextAlign { Left, Center, Right }
    public enum TextMode { Text, Password }

    public abstract class ControlBase : Control
    {
        public bool Hidden { get => (bool?)ViewState["Hidden"] ?? false; set => ViewState["Hidden"] = value; }

        protected string Display => Hidden ? " style=\"display:none\"" : "";

        protected static string A(string s) => HttpUtility.HtmlAttributeEncode(s ?? "");

        internal static string Js(string s) => HttpUtility.JavaScriptStringEncode(s ?? "");

        protected string PostBack(string arg) => Page.ClientScript.GetPostBackEventReference(this, arg) + ";";

        protected string Prop(string key) => (string)ViewState[key] ?? "";
    }

    public class Label : ControlBase
    {
        public string Text { get => Prop("Text"); set => ViewState["Text"] = value; }

        protected override void Render(HtmlTextWriter w) => w.Write("<span id=\"{0}\"{1}>{2}</span>", ClientID, Display, Text);
    }

    public class ToolbarText : Label { }

    public class TextBox : ControlBase, IPostBackDataHandler
    {
        public string Text { get => Prop("Text"); set => ViewState["Text"] = value; }
        public string Label { get; set; }
        public TextMode TextMode { get; set; }

        public bool LoadPostData(string key, System.Collections.Specialized.NameValueCollection post)
        {
            Text = post[key];
            return false;
        }

        public void RaisePostDataChangedEvent() { }

        protected override void Render(HtmlTextWriter w) =>
            w.Write("<span{0}><label for=\"{1}\">{2}</label> <input type=\"{3}\" id=\"{1}\" name=\"{4}\" value=\"{5}\"/></span>", Display, ClientID, Label,
                TextMode == TextMode.Password ? "password" : "text", UniqueID, TextMode == TextMode.Password ? "" : A(Text));
    }

    public class HiddenField : TextBox
    {
        protected override void Render(HtmlTextWriter w) => w.Write("<input type=\"hidden\" id=\"{0}\" name=\"{1}\" value=\"{2}\"/>", ClientID, UniqueID, A(Text));
    }

    /// <summary>A check box whose state is posted in a hidden field (an unchecked box posts nothing).</summary>
    public class CheckBox : ControlBase, IPostBackDataHandler
    {
        public bool Checked { get => (bool?)ViewState["Checked"] ?? false; set => ViewState["Checked"] = value; }
        public string Text { get; set; }

        public bool LoadPostData(string key, System.Collections.Specialized.NameValueCollection post)
        {
            Checked = post[key] == "1";
            return false;
        }

        public void RaisePostDataChangedEvent() { }

        protected override void Render(HtmlTextWriter w) =>
            w.Write("<span{0}><input type=\"checkbox\" id=\"{1}\"{2} onclick=\"this.nextSibling.value=this.checked?'1':''\"/><input type=\"hidden\" name=\"{3}\" value=\"{4}\"/><label for=\"{1}\">{5}</label></span>",
                Display, ClientID, Checked ? " checked" : "", UniqueID, Checked ? "1" : "", Text);
    }

    /// <summary>A button: its client script first (after the confirmation), then a postback when Click is wired.</summary>
    public class Button : ControlBase, IPostBackEventHandler
    {
        private static readonly object ClickKey = new object();

        public string Text { get => Prop("Text"); set => ViewState["Text"] = value; }
        public string IconUrl { get => Prop("IconUrl"); set => ViewState["IconUrl"] = value; }
        public string OnClientClick { get => Prop("OnClientClick"); set => ViewState["OnClientClick"] = value; }
        public string ConfirmText { get => Prop("ConfirmText"); set => ViewState["ConfirmText"] = value; }

        public event EventHandler Click { add => Events.AddHandler(ClickKey, value); remove => Events.RemoveHandler(ClickKey, value); }

        public void RaisePostBackEvent(string arg) => (Events[ClickKey] as EventHandler)?.Invoke(this, EventArgs.Empty);

        protected override void Render(HtmlTextWriter w)
        {
            // The confirmation uses the browser's own confirm box in this stub, unlike FineUI,
            // which asks with its own ExtJS message box.
            string click = (ConfirmText == "" ? "" : "if(!confirm('" + Js(ConfirmText) + "'))return false;") + OnClientClick
                + (Events[ClickKey] == null ? "" : PostBack(""));
            w.Write("<button type=\"button\" id=\"{0}\"{1} onclick=\"{2}\">{3}{4}</button>", ClientID, Display, A(click),
                IconUrl == "" ? "" : "<img src=\"" + A(IconUrl) + "\" width=16 height=16/>", Text);
        }
    }

    public class ListItem
    {
        public string Text, Value;
    }

    public class ListItemCollection : List<ListItem>
    {
        public void Add(string text, string value) => Add(new ListItem { Text = text, Value = value });
    }

    public class DropDownList : ControlBase, IPostBackDataHandler
    {
        private static readonly object ChangedKey = new object();

        public ListItemCollection Items { get; } = new ListItemCollection();
        public bool AutoPostBack { get; set; }
        public string Label { get; set; }

        public int SelectedIndex
        {
            get => Items.Count == 0 ? -1 : (int?)ViewState["Index"] ?? 0;
            set => ViewState["Index"] = value;
        }

        public string SelectedValue => Items[SelectedIndex].Value;

        public event EventHandler SelectedIndexChanged { add => Events.AddHandler(ChangedKey, value); remove => Events.RemoveHandler(ChangedKey, value); }

        public bool LoadPostData(string key, System.Collections.Specialized.NameValueCollection post)
        {
            int i = Items.FindIndex(x => x.Value == post[key]);
            if (i < 0 || i == SelectedIndex) return false;
            SelectedIndex = i;
            return true;
        }

        public void RaisePostDataChangedEvent() => (Events[ChangedKey] as EventHandler)?.Invoke(this, EventArgs.Empty);

        protected override object SaveViewState()
        {
            ViewState["Items"] = Items.SelectMany(x => new[] { x.Text, x.Value }).ToArray();
            return base.SaveViewState();
        }

        protected override void LoadViewState(object state)
        {
            base.LoadViewState(state);
            var a = (string[])ViewState["Items"] ?? new string[0];
            Items.Clear();
            for (int i = 0; i < a.Length; i += 2) Items.Add(a[i], a[i + 1]);
        }

        protected override void Render(HtmlTextWriter w)
        {
            w.Write("<span{0}><label for=\"{1}\">{2}</label> <select id=\"{1}\" name=\"{3}\"{4}>", Display, ClientID, Label, UniqueID,
                AutoPostBack ? " onchange=\"" + A(PostBack("")) + "\"" : "");
            for (int i = 0; i < Items.Count; i++)
                w.Write("<option value=\"{0}\"{1}>{2}</option>", A(Items[i].Value), i == SelectedIndex ? " selected" : "", HttpUtility.HtmlEncode(Items[i].Text));
            w.Write("</select></span>");
        }
    }

    /// <summary>A box holding controls; Items are its FineUI controls in markup order.</summary>
    public class Panel : ControlBase
    {
        public List<ControlBase> Items => Controls.OfType<ControlBase>().ToList();

        protected override void Render(HtmlTextWriter w)
        {
            w.Write("<div id=\"{0}\"{1}>", ClientID, Display);
            RenderChildren(w);
            w.Write("</div>");
        }
    }

    public delegate void WindowCloseEventHandler(object sender, WindowCloseEventArgs e);

    public class WindowCloseEventArgs : EventArgs
    {
        public WindowCloseEventArgs(string closeArgument) { CloseArgument = closeArgument; }
        public string CloseArgument { get; }
    }

    /// <summary>A floating box with an iframe; closing it posts back and raises Close when that is wired.</summary>
    public class Window : ControlBase, IPostBackEventHandler
    {
        private static readonly object CloseKey = new object();

        public string Title { get => Prop("Title"); set => ViewState["Title"] = value; }
        public string IFrameUrl { get => Prop("IFrameUrl"); set => ViewState["IFrameUrl"] = value; }
        public bool EnableIFrame { get; set; }
        public int Width { get; set; } = 600;
        public int Height { get; set; } = 400;

        public event WindowCloseEventHandler Close { add => Events.AddHandler(CloseKey, value); remove => Events.RemoveHandler(CloseKey, value); }

        public void RaisePostBackEvent(string arg) => (Events[CloseKey] as WindowCloseEventHandler)?.Invoke(this, new WindowCloseEventArgs(arg));

        public string GetShowReference(string url) => GetShowReference(url, Title);

        public string GetShowReference(string url, string title) => "F.wnd('" + ClientID + "','" + Js(url) + "','" + Js(title) + "');";

        public string GetHideReference() => "F.hide('" + ClientID + "',0);";

        public string GetMaximizeReference() => "F.max('" + ClientID + "');";

        protected override void Render(HtmlTextWriter w) =>
            w.Write("<div id=\"{0}\" class=\"f-win\" style=\"display:{1};width:{2}px;height:{3}px\" data-close=\"{4}\"><div class=\"f-win-h\"><span>{5}</span><a onclick=\"F.hide('{0}',1)\">×</a></div><iframe data-win=\"{0}\" src=\"{6}\"></iframe></div>",
                ClientID, Hidden ? "none" : "block", Width, Height, Events[CloseKey] == null ? "" : A(PostBack("close")), Title, A(IFrameUrl == "" ? "about:blank" : IFrameUrl));
    }

    /// <summary>Scripts for a page shown inside a Window's iframe, acting on that window in the parent page.</summary>
    public static class ActiveWindow
    {
        public static string GetHideReference() => "parent.F.hide(frameElement.getAttribute('data-win'),0);";

        public static string GetHidePostBackReference() => "parent.F.hide(frameElement.getAttribute('data-win'),1);";
    }

    public class Tab : ControlBase
    {
        public string Title { get => Prop("Title"); set => ViewState["Title"] = value; }
        public string IconUrl { get => Prop("IconUrl"); set => ViewState["IconUrl"] = value; }
        public string IFrameUrl { get => Prop("IFrameUrl"); set => ViewState["IFrameUrl"] = value; }
        public bool EnableIFrame { get; set; }
    }

    /// <summary>Tabs (its child Tab controls) whose iframe loads when shown; a tab change posts back when wired.</summary>
    public class TabStrip : ControlBase, IPostBackEventHandler
    {
        private static readonly object ChangedKey = new object();

        public List<Tab> Tabs => Controls.OfType<Tab>().ToList();
        public int ActiveTabIndex { get => (int?)ViewState["Active"] ?? 0; set => ViewState["Active"] = value; }
        public Tab ActiveTab => Tabs[ActiveTabIndex];
        public bool AutoPostBack { get; set; }

        public event EventHandler TabIndexChanged { add => Events.AddHandler(ChangedKey, value); remove => Events.RemoveHandler(ChangedKey, value); }

        public void RaisePostBackEvent(string arg)
        {
            ActiveTabIndex = int.Parse(arg);
            (Events[ChangedKey] as EventHandler)?.Invoke(this, EventArgs.Empty);
        }

        protected override void Render(HtmlTextWriter w)
        {
            var tabs = Tabs;
            w.Write("<div id=\"{0}\" class=\"f-tabs\"{1}><div class=\"f-tabs-h\">", ClientID, Display);
            for (int i = 0; i < tabs.Count; i++)
                if (!tabs[i].Hidden)
                    w.Write("<a class=\"{0}\" onclick=\"F.tab('{1}',{2});{3}\">{4}{5}</a>", i == ActiveTabIndex ? "on" : "", ClientID, i,
                        AutoPostBack && Events[ChangedKey] != null ? A(PostBack(i.ToString())) : "",
                        tabs[i].IconUrl == "" ? "" : "<img src=\"" + A(tabs[i].IconUrl) + "\" width=16 height=16/>", tabs[i].Title);
            w.Write("</div>");
            for (int i = 0; i < tabs.Count; i++)
            {
                string url = A(tabs[i].IFrameUrl);
                w.Write("<div id=\"{0}\" class=\"f-tab\" style=\"display:{1}\">", tabs[i].ClientID, i == ActiveTabIndex ? "block" : "none");
                if (url != "") w.Write("<iframe data-src=\"{0}\"{1}></iframe>", url, i == ActiveTabIndex ? " src=\"" + url + "\"" : "");
                tabs[i].RenderControl(w);
                w.Write("</div>");
            }
            w.Write("</div>");
        }
    }

    /// <summary>The page's FineUI scripts and look; Theme picks the accent colour ("Neptune": blue).</summary>
    public class PageManager : Control
    {
        public static PageManager Instance => (PageManager)HttpContext.Current.Items[typeof(PageManager)];

        public string Theme { get; set; }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            Context.Items[typeof(PageManager)] = this;
        }

        protected override void Render(HtmlTextWriter w)
        {
            w.Write("<style>.f-win{{position:fixed;left:5%;top:5%;background:#fff;border:1px solid {0};z-index:9}}.f-win iframe{{border:0;width:100%;height:calc(100% - 26px)}}"
                + ".f-win-h{{background:{0};color:#fff;padding:3px}}.f-win-h a{{float:right;cursor:pointer}}.f-tabs-h a{{padding:3px 9px;cursor:pointer}}.f-tabs-h a.on{{background:{0};color:#fff}}"
                + ".f-tab iframe{{border:0;width:100%;height:600px}}.f-grid td.f-sel{{background:#fd9}}button{{margin:2px}}</style>", Theme == "Neptune" ? "#157fcc" : "#666");
            w.Write("<script>function F(id){var e=document.getElementById(id);return{getValue:function(){return e.value},setValue:function(v){e.value=v}}}"
                + "F.wnd=function(id,u,t){var w=document.getElementById(id);w.firstChild.firstChild.innerHTML=t;w.lastChild.src=u;w.style.display='block'};"
                + "F.max=function(id){var s=document.getElementById(id).style;s.left=s.top='0';s.width=s.height='100%'};"
                + "F.hide=function(id,p){var w=document.getElementById(id),c=w.getAttribute('data-close');w.style.display='none';if(p&&c)eval(c)};"
                + "F.tab=function(id,n){var d=document.getElementById(id).children;for(var i=1;i<d.length;i++){var f=d[i].getElementsByTagName('iframe')[0];"
                + "d[i].style.display=i-1==n?'block':'none';if(i-1==n&&f&&!f.getAttribute('src'))f.src=f.getAttribute('data-src')}};"
                + "F.cell=function(td,id,r,c){var o=document.getElementById(id).getElementsByClassName('f-sel');while(o.length)o[0].className='';"
                + "td.className='f-sel';document.getElementById(id+'_sel').value=r+','+c}</script>");
        }
    }

    public static class PageContext
    {
        /// <summary>Sends the browser to the URL once the page has loaded.</summary>
        public static void Redirect(string url) =>
            ((Page)HttpContext.Current.Handler).ClientScript.RegisterStartupScript(typeof(PageContext), "redirect",
                "window.location.href='" + ControlBase.Js(url) + "';", true);
    }
}
