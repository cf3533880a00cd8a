/*
 * Fills the page's three literals with the usage, counting and store introductions from WXVip, and
 * the footer from GetVipFoot.
 */
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Normetro.Frame.WebUI
{
    public class VipMemo : WXBase
    {
        protected Literal litUse;
        protected Literal litCount;
        protected Literal litIntro;
        protected Literal litFoot;

        public override void OnLoad()
        {
            litUse.Text = WXVip.VipUseIntro;
            litCount.Text = WXVip.VipCntIntro;
            litIntro.Text = WXVip.VipStoreIntro;
            litFoot.Text = GetVipFoot();
	    }
    }
}
