namespace Normetro.Frame.WebUI
{
    public partial class VipGift
    {
        protected global::System.Web.UI.WebControls.Literal litGifts;

        protected global::System.Web.UI.WebControls.Literal litFoot;
    }
}
