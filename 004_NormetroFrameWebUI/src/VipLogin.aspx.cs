/*
 * Stores the cid query-string value in the protected CID field on each load.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Normetro.Frame.Common;

namespace Normetro.Frame.WebUI
{
    public class VipLogin : WXBase
    {
        protected string CID;

        public override void OnLoad()
        {
            CID = QueryString("cid");
        }
    }
}
