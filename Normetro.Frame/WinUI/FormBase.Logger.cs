using Normetro.Frame.Common;

namespace Normetro.Frame.WinUI
{
    public partial class FormBase
    {
        /// <summary>Writes an entry of the operation log (sysoplog) of the company.</summary>
        public void Logger(int code, string title, string detail) =>
            DB.ExecuteNonQueryStr("insert into sysoplog(cid, logcode, title, detail, logtime) values(:1, :2, :3, :4, sysdate)",
                CID, code, title, detail);
    }
}
