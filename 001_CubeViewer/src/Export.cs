/*
 * Asks the user for a save path, then writes the DynamiCube control's data as a .cub, .xlsx or
 * .xls file. Cancelling the dialog writes nothing. For .xlsx, more than a million rows switches to
 * the SQLite-based export after a confirmation, which drops the formatting options.
 */
using System.Windows.Forms;
using DynamiCubeLib;
using AxDynamiCubeLib;
using System.Data.SQLite;

namespace CubeViewer
{
	class Export
	{
        public static void ExportToCub(AxDCube dc)
        {
            SaveFileDialog sfd = new SaveFileDialog();
            //设置文件类型
            sfd.Filter =
                "Cub files (*.cub)|*.cub";

            //设置默认文件类型显示顺序
            sfd.FilterIndex = 0;

            //保存对话框是否记忆上次打开的目录
            sfd.RestoreDirectory = true;

            // The dialog does not ask whether to create a file that does not yet exist.
            sfd.CreatePrompt = false;

            sfd.Title = "保存为Cub文件";

            //按了确定按钮
            if (sfd.ShowDialog() == DialogResult.OK)
            {
                // The jLocalCube option saves the cube as a local cube file at the chosen path.
                dc.Save(sfd.FileName, SaveOptions.jLocalCube);
            }
        }

        public static void ExportToExcel2007(AxDCube dc, bool includeTotals, bool exportFormattedNumbers, bool includeColors, bool mergeSameRowsAndColumns)
        {
            SaveFileDialog sfd = new SaveFileDialog();
            //设置文件类型
            sfd.Filter =
                "Excel files (*.xlsx)|*.xlsx";

            //设置默认文件类型显示顺序
            sfd.FilterIndex = 0;

            //保存对话框是否记忆上次打开的目录
            sfd.RestoreDirectory = true;

            sfd.CreatePrompt = false;

            sfd.Title = "保存为Excel文件";

            //按了确定按钮
            if (sfd.ShowDialog() == DialogResult.OK)
            {
                // Created only after the user confirms a path, and used by both branches below.
                AsposeExcel ae = new AsposeExcel();
                // At exactly 1,000,000 rows the normal export still runs; at 1,000,001 the user
                // must confirm. Cancelling writes nothing.
                if (dc.RowCount > 1000000)
                {
                    if (MessageBox.Show("当前数据量过大，且当前内存使用率过高，需要关闭当前程序来导出，且图片导出功能无法使用。确定要继续导出吗？", "系统提示！", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
                    {
                        // Only the cube and path are passed, so totals, formatting, colours and
                        // merging are not applied on this path.
                        ae.ExportToSqlite(dc, sfd.FileName);
                    }
                }
                else
                {
                    ae.ExportToExcel(dc, sfd.FileName, includeTotals, exportFormattedNumbers, includeColors, mergeSameRowsAndColumns);
                }
            }
        }

        //导出到Excel2003
        public static void ExportToExcel2003(AxDCube dc, bool includeTotals, bool exportFormattedNumbers, bool includeColors, bool mergeSameRowsAndColumns)
        {
            SaveFileDialog sfd = new SaveFileDialog();
            //设置文件类型
            sfd.Filter =
                "Excel files (*.xls)|*.xls";

            //设置默认文件类型显示顺序
            sfd.FilterIndex = 0;

            //保存对话框是否记忆上次打开的目录
            sfd.RestoreDirectory = true;

            sfd.CreatePrompt = false;

            sfd.Title = "保存为Excel文件";

            //按了确定按钮
            if (sfd.ShowDialog() == DialogResult.OK)
            {
                // The .xls format uses the control's own Excel export, not AsposeExcel, and has no
                // row-count check.
                dc.ExportToExcel(sfd.FileName, includeTotals, exportFormattedNumbers, includeColors, mergeSameRowsAndColumns);
            }
        }

    }
}
