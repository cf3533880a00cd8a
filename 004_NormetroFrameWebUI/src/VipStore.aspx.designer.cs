namespace Normetro.Frame.WebUI
{
    public partial class VipStore
    {
        protected global::System.Web.UI.WebControls.Literal litStores;

        protected global::System.Web.UI.WebControls.Literal litFoot;
    }
}
