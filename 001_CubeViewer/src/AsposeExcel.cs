/*
 * Exports a DynamiCube pivot view to an .xlsx file with Aspose.Cells, by one of two routes.
 * ExportToExcel reads every heading caption into arrays and drops total rows and columns when
 * asked. It then writes headings and cells, and optionally colours, merged runs (found by Runs)
 * and pictures (fetched by Picture and cached per style code). ExportToSqlite streams headings and
 * raw values into an SQLite table, then reads them back in insertion order to fill the sheet. Both
 * routes read static settings of DynamiCubeForm, and Caption turns any heading object into text.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Aspose.Cells;
using AxDynamiCubeLib;
using CubeViewer.util;

namespace CubeViewer
{
    /// <summary>
    /// Writes the current pivot view to .xlsx: the title, column headings, row headings and data,
    /// optionally without totals, with formatted numbers, the grid's colours, merged repeated
    /// headings and the style pictures.
    /// </summary>
    public class AsposeExcel
    {
        /// <summary>
        /// Any row or column with this caption at some heading level counts as a total: it is
        /// dropped when includeTotals is false and never gets a picture.
        /// </summary>
        private const string TOTAL = "合计";

        /// <summary>
        /// Sheet layout: row 0 holds the header caption and rows 1..colDepth the column headings,
        /// with data from row top. Columns 0..depth-1 hold row headings, then an optional picture
        /// column, then data from dataCol.
        /// </summary>
        public void ExportToExcel(AxDCube dc, string fileName, bool includeTotals, bool exportFormattedNumbers, bool includeColors, bool mergeSameRowsAndColumns)
        {
            Workbook wb = new Workbook();
            Worksheet ws = wb.Worksheets[0];
            Cells cells = ws.Cells;
            // The depth of grid row 0 is used for every row; colDepth is 0 when there are no
            // columns, so the column-heading loops then do nothing.
            int depth = dc.GetRowDepth(0), colDepth = dc.ColCount > 0 ? dc.GetColDepth(0) : 0;
            // The control numbers heading levels from 1, while the arrays are 0-based, so
            // rowHeads[r][0] is level 1.
            List<string[]> rowHeads = Enumerable.Range(0, dc.RowCount).Select(r => Enumerable.Range(1, depth).Select(l => Caption(dc.get_RowHeading(r, l))).ToArray()).ToList();
            List<string[]> colHeads = Enumerable.Range(0, dc.ColCount).Select(c => Enumerable.Range(1, colDepth).Select(l => Caption(dc.get_ColHeading(c, l))).ToArray()).ToList();
            // rows and cols map sheet positions back to grid indices; e.g. grid rows A, B, TOTAL
            // with includeTotals false give rows = [0, 1].
            List<int> rows = Enumerable.Range(0, dc.RowCount).Where(r => includeTotals || !rowHeads[r].Contains(TOTAL)).ToList();
            List<int> cols = Enumerable.Range(0, dc.ColCount).Where(c => includeTotals || !colHeads[c].Contains(TOTAL)).ToList();
            DynamiCubeLib.Field styleField = DynamiCubeForm.style_columnID == null ? null : dc.RowFields.ItemByVarName(DynamiCubeForm.style_columnID);
            bool pictures = DynamiCubeForm.isExportImage && DynamiCubeForm.serverAddr != null && styleField != null;
            // E.g. depth 2 with pictures: headings in columns 0-1, pictures in column 2, data from
            // column 3; with depth 0 column 0 stays empty.
            int headCols = Math.Max(1, depth), dataCol = headCols + (pictures ? 1 : 0), top = 1 + colDepth;

            cells[0, 0].PutValue(dc.HeaderCaption);
            for (int l = 0; l < depth; l++) cells[top - 1, l].PutValue(dc.RowFields.Item(l).Caption);
            for (int j = 0; j < cols.Count; j++)
                for (int l = 0; l < colDepth; l++) cells[1 + l, dataCol + j].PutValue(colHeads[cols[j]][l]);
            // Keyed by style code, so each code is fetched once; a stored null marks a failed
            // fetch, which is then not retried.
            Dictionary<string, byte[]> images = new Dictionary<string, byte[]>();
            for (int i = 0; i < rows.Count; i++)
            {
                for (int l = 0; l < depth; l++) cells[top + i, l].PutValue(rowHeads[rows[i]][l]);
                for (int j = 0; j < cols.Count; j++)
                {
                    DynamiCubeLib.CellAttrib a = dc.GetCellAttrib(rows[i], cols[j]);
                    Cell cell = cells[top + i, dataCol + j];
                    // Text is the grid's displayed string, Value the raw value.
                    cell.PutValue(exportFormattedNumbers ? (object)a.Text : a.Value);
                    if (includeColors)
                    {
                        // The control's colours are OLE colour integers, hence FromOle.
                        Style style = new Style { ForegroundColor = ColorTranslator.FromOle(a.BackColor), Pattern = BackgroundType.Solid };
                        style.Font.Color = ColorTranslator.FromOle(a.ForeColor);
                        cell.SetStyle(style);
                    }
                }
                // The row's heading at the style field's Position is taken as the style code; it
                // is "" when pictures are off, which skips the block below.
                string code = pictures ? rowHeads[rows[i]][styleField.Position] : "";
                if (code != "" && code != TOTAL)
                {
                    if (!images.ContainsKey(code)) images[code] = Picture(code);
                    if (images[code] != null)
                    {
                        // Anchored in the picture column of the same sheet row.
                        ws.Pictures.Add(top + i, headCols, new MemoryStream(images[code]));
                        // Row heights are in points, so the pixel height is scaled by 0.75.
                        cells.SetRowHeight(top + i, DynamiCubeForm.imageHeight * 0.75);
                    }
                }
            }
            // Divides the pixel width by 7.0 to get the sheet's character-width units.
            if (pictures) cells.SetColumnWidth(headCols, DynamiCubeForm.imageWidth / 7.0);
            if (mergeSameRowsAndColumns)
            {
                for (int l = 0; l < depth; l++)
                    foreach (int[] run in Runs(rows.Select(r => rowHeads[r]).ToList(), l)) cells.Merge(top + run[0], l, run[1], 1);
                // Stops one level short, so the deepest column headings stay unmerged; upper
                // levels merge across run length columns.
                for (int l = 0; l < colDepth - 1; l++)
                    foreach (int[] run in Runs(cols.Select(c => colHeads[c]).ToList(), l)) cells.Merge(1 + l, dataCol + run[0], 1, run[1]);
            }
            wb.Save(fileName, SaveFormat.Xlsx);
        }

        /// <summary>
        /// The route for views too big to build in memory: the view goes row by row into an SQLite
        /// file beside the target (same name, .db), and the sheet is then written from that file,
        /// values only, without colours or pictures.
        /// </summary>
        public void ExportToSqlite(AxDCube dc, string fileName)
        {
            // A leftover .db with the same name is deleted first, or the create table below would
            // fail on the existing table.
            string dbFile = Path.ChangeExtension(fileName, ".db");
            if (File.Exists(dbFile)) File.Delete(dbFile);
            // width is one column per heading level plus one per grid column; totals are not
            // filtered on this route.
            int depth = dc.GetRowDepth(0), width = depth + dc.ColCount, colDepth = dc.ColCount > 0 ? dc.GetColDepth(0) : 0;
            // E.g. width 3 gives "c0,c1,c2", used in the create, insert and select statements.
            string columns = string.Join(",", Enumerable.Range(0, width).Select(i => "c" + i));
            using (SQLiteConnection con = new SQLiteConnection("Data Source=" + dbFile))
            {
                con.Open();
                // n is an integer primary key, so it takes increasing values in insertion order,
                // and "order by n" below replays the write order.
                new SQLiteCommand("create table cube_view(n integer primary key," + columns + ")", con).ExecuteNonQuery();
                using (SQLiteTransaction tx = con.BeginTransaction())
                using (SQLiteCommand insert = new SQLiteCommand("insert into cube_view(" + columns + ") values(" + string.Join(",", Enumerable.Range(0, width).Select(i => "@p" + i)) + ")", con, tx))
                {
                    // Parameters are created once; each row only replaces their values before
                    // executing.
                    for (int i = 0; i < width; i++) insert.Parameters.Add(new SQLiteParameter("@p" + i));
                    // Column-heading rows go in first, with blank heading columns, so they land
                    // above the data in the sheet.
                    for (int l = 1; l <= colDepth; l++)
                    {
                        for (int i = 0; i < width; i++) insert.Parameters[i].Value = i < depth ? "" : Caption(dc.get_ColHeading(i - depth, l));
                        insert.ExecuteNonQuery();
                    }
                    for (int r = 0; r < dc.RowCount; r++)
                    {
                        // Row heading levels 1..depth, then the raw Value of each cell, never the
                        // formatted Text.
                        for (int i = 0; i < width; i++) insert.Parameters[i].Value = i < depth ? Caption(dc.get_RowHeading(r, i + 1)) : dc.GetCellAttrib(r, i - depth).Value;
                        insert.ExecuteNonQuery();
                    }
                    tx.Commit();
                }
                Workbook wb = new Workbook();
                Cells cells = wb.Worksheets[0].Cells;
                cells[0, 0].PutValue(dc.HeaderCaption);
                using (SQLiteDataReader rd = new SQLiteCommand("select " + columns + " from cube_view order by n", con).ExecuteReader())
                {
                    // Sheet rows start at 1 under the caption in row 0; database nulls become
                    // empty cells.
                    for (int row = 1; rd.Read(); row++)
                        for (int i = 0; i < width; i++) cells[row, i].PutValue(rd.IsDBNull(i) ? null : rd[i]);
                }
                wb.Save(fileName, SaveFormat.Xlsx);
            }
        }

        private static string Caption(object heading)
        {
            // Headings arrive either as a string or as an IDataItem; any other type fails the cast
            // and throws.
            return heading is string s ? s : ((DynamiCubeLib.IDataItem)heading).Caption;
        }

        /// <summary>
        /// Any exception from the download gives null, as does a missing picture; otherwise the
        /// image is scaled to imageWidth x imageHeight and returned as PNG bytes.
        /// </summary>
        private static byte[] Picture(string code)
        {
            Image img;
            try
            {
                img = ImageUtil.ReturnPhoto(DynamiCubeForm.GetUrl(code));
            }
            catch (Exception)
            {
                return null;
            }
            if (img == null) return null;
            using (Bitmap bmp = new Bitmap(img, DynamiCubeForm.imageWidth, DynamiCubeForm.imageHeight))
            {
                MemoryStream ms = new MemoryStream();
                bmp.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Runs {start, length} of two or more equal, non-empty headings at one level under equal parents.
        /// </summary>
        private static IEnumerable<int[]> Runs(List<string[]> heads, int level)
        {
            for (int s = 0, e; s < heads.Count; s = e)
            {
                // e grows from s+1 while the heading at level is non-empty and levels 0..level all
                // match, so a run never crosses a parent change; e.g. at level 1,
                // [A,x],[A,x],[B,x] give {0, 2}.
                for (e = s + 1; e < heads.Count && heads[s][level] != "" && Enumerable.Range(0, level + 1).All(k => heads[e][k] == heads[s][k]); e++) { }
                // Single rows yield nothing; the next run starts at e.
                if (e - s > 1) yield return new[] { s, e - s };
            }
        }
    }
}
