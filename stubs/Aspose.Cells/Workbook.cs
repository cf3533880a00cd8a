// Stands in for Aspose.Cells (paid, not served): the few members CubeViewer's AsposeExcel calls,
// written to .xlsx through NPOI's XSSF workbook.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;

namespace Aspose.Cells
{
    public enum SaveFormat { Xlsx }
    public enum BackgroundType { None, Solid }

    public class Font { public Color Color { get; set; } = Color.Black; }

    public class Style
    {
        public Color ForegroundColor { get; set; }
        public BackgroundType Pattern { get; set; }
        public Font Font { get; } = new Font();
    }

    public class Workbook
    {
        internal readonly XSSFWorkbook book = new XSSFWorkbook();
        public Workbook() { Worksheets = new WorksheetCollection(this); }
        public WorksheetCollection Worksheets { get; }

        public void Save(string fileName, SaveFormat format)
        {
            using (var f = File.Create(fileName)) book.Write(f);
        }
    }

    public class WorksheetCollection
    {
        private readonly Workbook owner;
        private readonly List<Worksheet> sheets = new List<Worksheet>();
        internal WorksheetCollection(Workbook owner) { this.owner = owner; sheets.Add(new Worksheet(owner, owner.book.CreateSheet("Sheet1"))); }
        public Worksheet this[int index] => sheets[index];
    }

    public class Worksheet
    {
        internal Worksheet(Workbook owner, ISheet sheet) { Cells = new Cells(owner, sheet); Pictures = new PictureCollection(owner, sheet); }
        public Cells Cells { get; }
        public PictureCollection Pictures { get; }
    }

    public class Cells
    {
        private readonly Workbook owner;
        private readonly ISheet sheet;
        private readonly Dictionary<string, ICellStyle> styles = new Dictionary<string, ICellStyle>();
        internal Cells(Workbook owner, ISheet sheet) { this.owner = owner; this.sheet = sheet; }

        public Cell this[int row, int column]
        {
            get
            {
                IRow r = sheet.GetRow(row) ?? sheet.CreateRow(row);
                return new Cell(this, r.GetCell(column) ?? r.CreateCell(column));
            }
        }

        public void Merge(int firstRow, int firstColumn, int totalRows, int totalColumns)
        {
            sheet.AddMergedRegion(new CellRangeAddress(firstRow, firstRow + totalRows - 1, firstColumn, firstColumn + totalColumns - 1));
        }

        public void SetRowHeight(int row, double points) { (sheet.GetRow(row) ?? sheet.CreateRow(row)).HeightInPoints = (float)points; }
        public void SetColumnWidth(int column, double chars) { sheet.SetColumnWidth(column, (int)(chars * 256)); }

        internal ICellStyle StyleFor(Style s)
        {
            string key = s.Pattern + "/" + s.ForegroundColor.ToArgb() + "/" + s.Font.Color.ToArgb();
            if (!styles.TryGetValue(key, out ICellStyle cs))
            {
                var xs = (XSSFCellStyle)owner.book.CreateCellStyle();
                if (s.Pattern == BackgroundType.Solid)
                {
                    xs.SetFillForegroundColor(new XSSFColor(new[] { s.ForegroundColor.R, s.ForegroundColor.G, s.ForegroundColor.B }));
                    xs.FillPattern = FillPattern.SolidForeground;
                }
                var font = (XSSFFont)owner.book.CreateFont();
                font.SetColor(new XSSFColor(new[] { s.Font.Color.R, s.Font.Color.G, s.Font.Color.B }));
                xs.SetFont(font);
                styles[key] = cs = xs;
            }
            return cs;
        }
    }

    public class Cell
    {
        private readonly Cells cells;
        private readonly ICell cell;
        internal Cell(Cells cells, ICell cell) { this.cells = cells; this.cell = cell; }

        public void PutValue(object value)
        {
            switch (value)
            {
                case null: break;
                case double d: cell.SetCellValue(d); break;
                // Values of any type not listed here, such as bool, long or float, are stored as
                // their ToString text. Aspose's PutValue(object) keeps bools as boolean cells and
                // other numeric types as numbers.
                case int i: cell.SetCellValue(i); break;
                case decimal m: cell.SetCellValue((double)m); break;
                case DateTime t: cell.SetCellValue(t); break;
                default: cell.SetCellValue(value.ToString()); break;
            }
        }

        public void SetStyle(Style style) { cell.CellStyle = cells.StyleFor(style); }
    }

    public class PictureCollection
    {
        private readonly Workbook owner;
        private readonly ISheet sheet;
        private IDrawing drawing;
        internal PictureCollection(Workbook owner, ISheet sheet) { this.owner = owner; this.sheet = sheet; }

        public int Add(int upperLeftRow, int upperLeftColumn, Stream stream)
        {
            var ms = new MemoryStream();
            stream.CopyTo(ms);
            // The stream is always added as PNG, whatever it holds, and the anchor stretches the
            // picture over the single cell at the given row and column. Aspose detects the image
            // format and places the picture at its own size.
            int index = owner.book.AddPicture(ms.ToArray(), PictureType.PNG);
            drawing = drawing ?? sheet.CreateDrawingPatriarch();
            var anchor = new XSSFClientAnchor(0, 0, 0, 0, upperLeftColumn, upperLeftRow, upperLeftColumn + 1, upperLeftRow + 1);
            drawing.CreatePicture(anchor, index);
            return index;
        }
    }
}
