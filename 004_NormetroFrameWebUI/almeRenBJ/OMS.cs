using Normetro.Frame.Common;

namespace OMS
{
    public static class OMS
    {
        /// <summary>Puts a document the OMS has grabbed on the push queue (procedure OMS_PUSH, table omsqueue).</summary>
        public static void API(int docid, IDataProvider DB, string doctype, string doccode)
        {
            DB.ExecuteNonQuery("OMS_PUSH", docid, doctype, doccode);
        }
    }
}
