namespace Normetro.Frame.WebUI
{
    public partial class VipAmount
    {
        protected global::System.Web.UI.WebControls.Literal litJiFen;
        protected global::System.Web.UI.WebControls.Literal litXFStr;
        protected global::System.Web.UI.WebControls.Literal litttMin;
        protected global::System.Web.UI.WebControls.Literal litttAdj;
        protected global::System.Web.UI.WebControls.Literal litttExt;
        protected global::System.Web.UI.WebControls.Literal litFoot;
    }
}
