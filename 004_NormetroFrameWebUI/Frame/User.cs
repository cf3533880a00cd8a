using System.Collections.Generic;
using System.Data;
using Normetro.Frame.Common;

namespace Normetro.Frame.WebUI
{
    /// <summary>The user signed in to the order pages (the row of procedure CheckLogin: id, cid, usercode, username, storeid), kept in the session.</summary>
    public class User
    {
        public User(DataRow row)
        {
            ID = row["ID"].ConvertInt();
            CID = row["CID"].ConvertInt();
            UserName = row["usercode"].ConvertStr();
            FullName = row["username"].ConvertStr();
            StoreId = row["StoreId"].ConvertInt();
        }

        public int ID { get; }
        public int CID { get; }
        public string UserName { get; }
        public string FullName { get; }
        public int StoreId { get; }

        /// <summary>The order sheet (BespeakId) open in each order fair (OrderId).</summary>
        public IDictionary<int, int> Orders { get; } = new Dictionary<int, int>();
    }
}
