/*
 * On the first request only, copies the nickname, openid and cid query-string values into
 * protected fields; on postbacks they keep their defaults.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Normetro.Frame.Common;

namespace Normetro.Frame.WebUI
{
    public class VipReg : WXBase
    {
        protected string CID;
        protected string VipName;
        protected string OpenId;

        public override void OnLoad()
        {
            if (!IsPostBack)
            {
                VipName = QueryString("nickname");
                OpenId = QueryString("openid");
                CID = QueryString("cid");
            }
        }

    }
}
