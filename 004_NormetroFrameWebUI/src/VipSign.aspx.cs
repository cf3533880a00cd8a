using System.Web.UI.WebControls;

namespace Normetro.Frame.WebUI
{
    /// <summary>The daily sign-in: its button sends VipHandle's VipSignAdd.</summary>
    public class VipSign : WXBase
    {
        protected Literal litFoot;

        public override void OnLoad()
        {
            litFoot.Text = GetVipFoot();
        }
    }
}
