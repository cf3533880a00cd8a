/*
 * Holds the member data objects. `Vip` is the logged-in member kept in session. Its `WXVip`
 * property loads the company's member-site settings, menus and stores on first access and caches
 * them on that `Vip` instance. Because the `Vip` lives in session, the cached settings last for
 * the session.
 */
using Normetro.Frame.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;

namespace Normetro.Frame.WebUI
{
    public class WXVip
    {
        public string VipUseIntro;
        public string VipCntIntro;
        public string VipStoreIntro;
        public string Address;
        public string AddrUrl;
        public string Tel;
        public bool IsShowCard;
        public string Image1_Path;
        public string Image2_Path;
        public string VipColor;
        
        /// <summary>
        /// Menus are split among these three lists by `SortId` range when `Vip.WXVip` loads.
        /// </summary>
        public List<WXVipMenu> WXVipHeads = new List<WXVipMenu>();
        public List<WXVipMenu> WXVipMenus = new List<WXVipMenu>();
        public List<WXVipMenu> WXVipFoots = new List<WXVipMenu>();

        public List<WXVipStore> WXVipStores = new List<WXVipStore>();

        /// <summary>
        /// Collects the `SortId` of every loaded menu, whichever list the menu went to.
        /// </summary>
        public List<int> MenuIds = new List<int>();
    }

    public class WXVipMenu
    {
        public int SortId;
        public string MenuName;
        public string Url;
        public string Icon;
    }
    public class WXVipStore
    {
        public string StoreName;
        public string Phone;
        public string Address;
        public string Url;

        public string Latitude;
        public string Longitude;
        public double Distance;
    }
    public class Vip
    {
        public int ID;
        public int CID;
        public string CCode;
        public string VipNo;
        public string InnNo;//会员ID
        public string VipName;
        public string Mobil;//登录手机号码
        public string OpenId;
        private WXVip _WXVip;
        public WXVip WXVip
        {
            get
            {
                // The first access runs one query for the member's company (`CID`). Table 0 must
                // have a row of settings, table 1 holds the menus and table 2 holds the stores.
                if (_WXVip == null)
                {
                    _WXVip = new WXVip();
                    DataSet ds = WXBase.DB.ExecuteDataSetMT("WXVip_Get", 3, CID);
                    DataTable dt = ds.Tables[0];
                    DataRow dr = dt.Rows[0];
                    _WXVip.VipUseIntro = dr["VipUseIntro"].ToString();
                    _WXVip.VipCntIntro = dr["VipCntIntro"].ToString();
                    _WXVip.VipStoreIntro = dr["VipStoreIntro"].ToString();
                    _WXVip.Address = dr["Address"].ToString();
                    _WXVip.AddrUrl = dr["AddrUrl"].ToString();
                    _WXVip.Tel = dr["Tel"].ToString();
                    _WXVip.IsShowCard = Func.ConvertFlg(dr["IsShowCard"]);
                    _WXVip.Image1_Path = Func.ConvertStr(dr["Image1_Path"]);
                    _WXVip.Image2_Path = Func.ConvertStr(dr["Image2_Path"]);
                    // Red is the fallback colour when `VipColor` is empty or cannot be parsed.
                    string color = "#FF0000";
                    string colorstr = Func.ConvertStr(dr["VipColor"]);
                    if (!Func.IsNull(colorstr))
                    {
                        try
                        {
                            // Expects "R,G,B". For example, "0,128,255" becomes "#0080FF". Fewer
                            // than three parts or a component outside 0–255 throws, the empty
                            // catch swallows it, and the colour stays red.
                            string[] carr = colorstr.Split(',');
                            Color mcolor = Color.FromArgb(Func.ConvertInt(carr[0]), Func.ConvertInt(carr[1]), Func.ConvertInt(carr[2]));
                            color = System.Drawing.ColorTranslator.ToHtml(mcolor);
                        }
                        catch
                        { }
                    }
                    _WXVip.VipColor = color;
                    foreach (DataRow row in ds.Tables[1].Rows)
                    {
                        WXVipMenu menu = new WXVipMenu();
                        menu.SortId = Func.ConvertInt(row["SortId"]);
                        menu.MenuName = row["MenuName"].ToString();
                        menu.Url = row["Url"].ToString();
                        menu.Icon = row["Icon"].ToString();
                        // `SortId` below 10 goes to the header list, 10–99 to the menu list, and
                        // 100 or more to the footer list. For example, 5, 42 and 100 land in one
                        // list each.
                        if (menu.SortId < 10)
                            _WXVip.WXVipHeads.Add(menu);
                        else if (menu.SortId < 100)
                            _WXVip.WXVipMenus.Add(menu);
                        else
                            _WXVip.WXVipFoots.Add(menu);
                        // `_WXVip` is already assigned, so `this.WXVip` returns that same object
                        // here without reloading.
                        this.WXVip.MenuIds.Add(menu.SortId);
                    }
                    foreach (DataRow row in ds.Tables[2].Rows)
                    {
                        WXVipStore store = new WXVipStore();
                        store.StoreName = row["StoreName"].ToString();
                        store.Phone = row["Phone"].ToString();
                        store.Address = row["Address"].ToString();
                        store.Url = row["Url"].ToString();
                        store.Latitude = Func.ConvertStr(row["Latitude"]);
                        store.Longitude = Func.ConvertStr(row["Longitude"]);
                        _WXVip.WXVipStores.Add(store);
                    }
                }
                return _WXVip;
            }
        }
    }
}
