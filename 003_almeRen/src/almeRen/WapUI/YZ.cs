/*
 * Defines public-field payload classes for the YZ interface, whose ToString overrides serialize
 * the object with Func.Serialize, plus a factory for a docked Chromium browser whose downloads go
 * through DownloadHandler.
 */
using System;
using System.Web;
using System.Windows.Forms;
using Normetro.Frame.Common;

namespace almeRen.WapUI
{
    #region 类
    /// <summary>
    /// Shared response envelope of code, success flag and message; yz_token and the other result
    /// types derive from it and add a data field.
    /// </summary>
    public class yz_baseout2
    {
        public int code;
        public bool success;
        public string message;
         public override string ToString() { return Func.Serialize(this); }
    }
    public class yz_token : yz_baseout2
    {
        public yz_token_data data;
    }
    public class yz_token_data
    {
        public long expires;
        public string scope;
        public string access_token;
        public string authority_id;
        public string refresh_token;
    }

    public class yz_basein
    {
        public string appId;
        public string appSecret;
        public string accessToken;
         public override string ToString() { return Func.Serialize(this); }
    }

    public class yz_stockin
    {
        public yz_stockinSku[] stockSkuList;
    }
    /// <summary>
    /// Count, price and store id are all strings here, although yz_storeList holds storeId as an
    /// int.
    /// </summary>
    public class yz_stockinSku
    {
        public string skuCount;
        public string shapeCode;
        public string skuPrice;
        public string storeId;
    }

    public class yz_viptypein
    {
        public yz_viptype[] customerVipLevelList;
    }
    public class yz_viptype
    {
        public string customerPhone;
        public string vipLevel;
        public string remark;
    }

    public class yz_couponin
    {
        public yz_coupon[] couponList;
    }
    public class yz_coupon
    {
        public string barCode;
    }
    #endregion

    public class WapFunc
    {
        /// <summary>
        /// The returned browser fills its parent once the caller adds it to a container, and its
        /// DownloadHandler saves files without a dialog.
        /// </summary>
        public static CefSharp.WinForms.ChromiumWebBrowser ChromiumWeb(string url)
        {
            CefSharp.WinForms.ChromiumWebBrowser browser = new CefSharp.WinForms.ChromiumWebBrowser(url);
            browser.DownloadHandler = new DownloadHandler(); //实现IDownloadHandler接口的类
            browser.Dock = DockStyle.Fill;
            return browser;
        }
    }
}
