namespace Normetro.Frame.WebUI
{
    public partial class VipRetail
    {
        protected global::System.Web.UI.WebControls.Literal litJiFen;

        protected global::System.Web.UI.WebControls.Literal litXFStr;

        protected global::System.Web.UI.WebControls.Literal litttMoney;

        protected global::System.Web.UI.WebControls.Literal litttScore;

        protected global::System.Web.UI.WebControls.Literal litFoot;
    }
}
