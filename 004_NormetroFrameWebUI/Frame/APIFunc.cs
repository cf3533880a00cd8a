using System.Configuration;

namespace Normetro.Frame.Common
{
    /// <summary>The site's shared services for its handlers and pages.</summary>
    public static partial class APIFunc
    {
        private static IDataProvider db;

        /// <summary>The ERP database named by the connection string "ERP" of Web.config.</summary>
        public static IDataProvider DB
        {
            get
            {
                if (db == null)
                    db = new MariaDbProvider(ConfigurationManager.ConnectionStrings["ERP"].ConnectionString,
                        ConfigurationManager.AppSettings["POSTURL"]);
                return db;
            }
        }
    }
}
