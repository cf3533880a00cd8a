/*
 * Parses one WeChat push message from its xml root element into public fields and re-serializes
 * the event fields into the flat T element that WXUrl hands to WXVIPEvent_ADD.
 */
using System;
using System.Xml;

namespace Normetro.Frame.WebUI
{
    /// <summary>
    /// xml输入参数
    /// </summary>
    public class WxXml
    {
        /// <summary>
        /// ToUserName
        /// </summary>
        public string ToUserName;
        /// <summary>
        /// FromUserName
        /// </summary>
        public string FromUserName;
        /// <summary>
        /// CreateTime
        /// </summary>
        public int CreateTime;
        /// <summary>
        /// MsgType
        /// </summary>
        public string MsgType;
        /// <summary>
        /// Content
        /// </summary>
        public string Content;
        /// <summary>
        /// MsgId
        /// </summary>
        public long MsgID;
        /// <summary>
        /// Event
        /// </summary>
        public string Event;
        /// <summary>
        /// EventKey
        /// </summary>
        public string EventKey;
        /// <summary>
        /// 二维码的ticket，可用来换取二维码图片
        /// </summary>
        public string Ticket;
        /// <summary>
        /// 地理位置纬度
        /// </summary>
        public string Latitude;
        /// <summary>
        /// 地理位置经度
        /// </summary>
        public string Longitude;

        /// <summary>
        /// 反序列化
        /// </summary>
        public WxXml(string xml)
        {
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.LoadXml(xml);
            // ToUserName, FromUserName, CreateTime and MsgType are required: SelectSingleNode
            // returns null for a missing node, so reading InnerText throws and the constructor
            // fails.
            ToUserName = xmldoc.SelectSingleNode("/xml/ToUserName").InnerText;
            FromUserName = xmldoc.SelectSingleNode("/xml/FromUserName").InnerText;
            // CreateTime must parse as a 32-bit integer or Convert.ToInt32 throws.
            CreateTime = Convert.ToInt32(xmldoc.SelectSingleNode("/xml/CreateTime").InnerText);
            MsgType = xmldoc.SelectSingleNode("/xml/MsgType").InnerText;
            // The remaining nodes are optional; absent ones leave the field null, or 0 for MsgID.
            if (xmldoc.SelectSingleNode("/xml/Content") != null)
                Content = xmldoc.SelectSingleNode("/xml/Content").InnerText;
            if (xmldoc.SelectSingleNode("/xml/MsgId") != null)
                MsgID = Convert.ToInt64(xmldoc.SelectSingleNode("/xml/MsgId").InnerText);
            if (xmldoc.SelectSingleNode("/xml/Event") != null)
                Event = xmldoc.SelectSingleNode("/xml/Event").InnerText;
            if (xmldoc.SelectSingleNode("/xml/EventKey") != null)
                EventKey = xmldoc.SelectSingleNode("/xml/EventKey").InnerText;
            if (xmldoc.SelectSingleNode("/xml/Ticket") != null)
                Ticket = xmldoc.SelectSingleNode("/xml/Ticket").InnerText;
            if (xmldoc.SelectSingleNode("/xml/Latitude") != null)
                Latitude = xmldoc.SelectSingleNode("/xml/Latitude").InnerText;
            if (xmldoc.SelectSingleNode("/xml/Longitude") != null)
                Longitude = xmldoc.SelectSingleNode("/xml/Longitude").InnerText;
        }

        /// <summary>
        /// 拼串
        /// </summary>
        public override string ToString()
        {
            // Maps FromUserName to OPENID and ToUserName to FROMID. CREATETIME is
            // DateTime.Now.Ticks at the moment of formatting, not the parsed CreateTime, and
            // MsgType, Content and MsgID are not written. Missing optional fields format as empty
            // elements, such as <EVENTKEY></EVENTKEY>.
            return string.Format("<T><OPENID>{0}</OPENID><FROMID>{1}</FROMID><CREATETIME>{2}</CREATETIME><EVENT>{3}</EVENT><EVENTKEY>{4}</EVENTKEY><TICKET>{5}</TICKET><LATITUDE>{6}</LATITUDE><LONGITUDE>{7}</LONGITUDE></T>", FromUserName, ToUserName, DateTime.Now.Ticks, Event, EventKey, Ticket, Latitude, Longitude);
        }
    }
}
