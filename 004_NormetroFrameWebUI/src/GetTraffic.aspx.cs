/*
 * Shows the tracking steps of one shipment. It reads tableid and id from the query string and gets
 * the carrier type, tracking number and mobile number from the GetTraffic procedure. It passes
 * these to AliYun.GetTraffic and renders the carrier name, plus one list item per step, from the
 * returned JSON. Any exception ends up as encoded error text in ItemName.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Normetro.Frame.Common;

namespace Normetro.Frame.WebUI
{
    public class GetTraffic : WXBase
    {
        protected System.Web.UI.WebControls.Literal litDetail;
        protected string ItemName;

        /// <summary>
        /// Returns true whatever the session holds.
        /// </summary>
        protected override bool IsLogin()
        {
            return true;
        }

        public override void OnLoad()
        {
            try
            {
                int tableId = Func.ConvertInt(QueryString("tableid"));
                int id = Func.ConvertInt(QueryString("id"));
                System.Text.StringBuilder sbDetail = new System.Text.StringBuilder();
                var row = DB.ExecuteDataRow("GetTraffic", tableId, id);
                string trafficJson = AliYun.GetTraffic(row["type"].ToString(), row["no"].ToString(), row["mobil"].ToString());
                aliyun_kdi kdi = Newtonsoft.Json.JsonConvert.DeserializeObject<aliyun_kdi>(trafficJson);
                // Status "0" is treated as success; otherwise kdi.msg is passed to Func.ThrowExp,
                // and if that throws, the catch below shows it.
                if (kdi.status == "0")
                {
                    ItemName = "物流公司：" + HttpUtility.HtmlEncode(kdi.result.expName)+ "<Br/>快递单号：" + row["no"];
                    foreach (aliyun_kdi_list step in kdi.result.list)
                    {
                        // The step status and time are HTML-encoded, so service text is shown as
                        // plain text inside each list item.
                        sbDetail.AppendFormat("<li class='dandanb'>{0}<br/>{1}</li> ", HttpUtility.HtmlEncode(step.status), HttpUtility.HtmlEncode(step.time));
                    }
                    litDetail.Text = sbDetail.ToString();
                }
                else
                    Func.ThrowExp(kdi.msg);
            }
            catch (Exception ex)
            {
                ItemName =HttpUtility.HtmlEncode(Func.GetErrMsg( ex));
            }
        }

    }
}
