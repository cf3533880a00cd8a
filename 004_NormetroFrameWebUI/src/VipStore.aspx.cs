/*
 * Lists the member stores and orders them by distance from the visitor when the visitor has a
 * recorded position. The position comes from wxvipevent for the visitor's openid. Each store with
 * coordinates gets a great-circle distance in metres from GetDistance. The list is then sorted
 * ascending with StoreCompareT and rendered as name, distance, address link and phone link into
 * litStores, with the footer in litFoot.
 */
using Normetro.Frame.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Text;
using System.Data;

namespace Normetro.Frame.WebUI
{
    /// <summary>
    /// 附近回馈店
    /// </summary>
    public partial class VipStore : WXBase
    {
        const double EARTH_RADIUS = 6378137;//地球赤道半径 

        public override void OnLoad()
        {
            // Sorting happens on this new list, so the order of WXVip.WXVipStores itself is left
            // unchanged.
            List<WXVipStore> stores = new List<WXVipStore>();
            foreach (WXVipStore store in WXVip.WXVipStores)
            {
                stores.Add(store);
            }
            DataRow dr = DB.ExecuteDataRowStr("select latitude,longitude from wxvipevent where openid=:1 and latitude is not null", Vip.OpenId);
            // Without a stored position no distances are computed and the stores keep their source
            // order.
            if (dr != null)
            {
                double curLatitude = Convert.ToDouble(dr[0]);
                double curLongitude = Convert.ToDouble(dr[1]);
                int index = 0;
                foreach (var store in stores)
                {
                    if (!store.Latitude.IsNull() && !store.Longitude.IsNull())
                    {
                        double latitude = Convert.ToDouble(store.Latitude);
                        double longitude = Convert.ToDouble(store.Longitude);
                        store.Distance = GetDistance(curLatitude, curLongitude, latitude, longitude);
                    }
                    else
                        store.Distance = 100000000 + index++;
                }
                stores.Sort(new StoreCompareT());
            }
            StringBuilder sb = new StringBuilder();
            foreach (var store in stores)
            {
                // Only real distances are shown, converted to kilometres with one decimal. For
                // example, 12340 m becomes " 12.3 公里", while sentinel values show nothing.
                string strDis = store.Distance < 100000000 ? (" " + (store.Distance / 1000).ToString("0.0") + " 公里") : "";
                sb.Append(" <h2>" + HttpUtility.HtmlEncode(store.StoreName) + strDis + "</h2>");
                sb.Append(" <ul class=\"round\">");
                sb.Append(" <li class=\"addr\">");
                sb.AppendFormat("<a href=\"{0}\">", HttpUtility.HtmlAttributeEncode(store.Url));
                sb.Append("<span>" + HttpUtility.HtmlEncode(store.Address) + "</span></a>");
                sb.Append("</li>");
                sb.AppendFormat("<li class=\"tel\"><a href=\"tel:{0}\"><span>{1}</span></a></li>", HttpUtility.HtmlAttributeEncode(store.Phone), HttpUtility.HtmlEncode(store.Phone));
                sb.Append( "</ul>");
            }
            this.litStores.Text = sb.ToString();
            this.litFoot.Text = GetVipFoot();
        }

        /// <summary>
        /// 经纬度转换成米
        /// </summary>
        /// <param name="lat1"></param>
        /// <param name="lng1"></param>
        /// <param name="lat2"></param>
        /// <param name="lng2"></param>
        /// <returns></returns>
        private double GetDistance(double lat1, double lng1, double lat2, double lng2)
        {
            double radLat1 = Rad(lat1);
            double radLng1 = Rad(lng1);
            double radLat2 = Rad(lat2);
            double radLng2 = Rad(lng2);
            double a = radLat1 - radLat2;
            double b = radLng1 - radLng2;
            return 2 * Math.Asin(Math.Sqrt(Math.Pow(Math.Sin(a / 2), 2) + Math.Cos(radLat1) * Math.Cos(radLat2) * Math.Pow(Math.Sin(b / 2), 2))) * EARTH_RADIUS;
        }
        private double Rad(double d)
        {
            return d * Math.PI / 180d;
        }
    }

    /// <summary>
    /// Orders stores ascending by Distance, so the nearest comes first.
    /// </summary>
    public class StoreCompareT : IComparer<WXVipStore>
    {
        public int Compare(WXVipStore x, WXVipStore y)
        {
            return x.Distance.CompareTo(y.Distance);
        }
    }
}
