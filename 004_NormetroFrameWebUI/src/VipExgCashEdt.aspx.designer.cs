namespace Normetro.Frame.WebUI
{
    public partial class VipExgCashEdt
    {
        protected global::System.Web.UI.WebControls.Literal litDetail;
        protected global::System.Web.UI.WebControls.Literal litFoot;
    }
}
