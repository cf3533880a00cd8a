/*
 * Declares a FormBase form with a static VspQuery taking the same CID, last, autoId and provider
 * arguments as AutoUpData.
 */
using System;
using System.Windows.Forms;
using Normetro.Frame.WinUI;
using Normetro.Frame.Common;
using System.Data.SqlClient;
using System.Linq.Expressions;

namespace almerenQUATERIO
{
    public class AutoVspQuery : FormBase
    {
        public static void VspQuery(int CID,DateTime last,int autoId, IDataProvider DB)
        {
        }

    }
}
