// Stands in for AxDynamiCubeLib.AxDCube, the WinForms wrapper of the DynamiCube pivot-grid ActiveX
// (not served, and COM does not run under Mono): a plain control that takes the fields and the rows fed
// in FetchData, pivots and draws them, answers hit tests, headings and selection, raises the events
// CubeViewer handles, saves and reloads its own local cube file, prints a preview and writes .xls via NPOI.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DynamiCubeLib;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;

namespace AxDynamiCubeLib
{
    public class IDCubeEvents_MouseDownEvent { public short button, shift; public int x, y; public IDCubeEvents_MouseDownEvent(short b, short s, int x, int y) { button = b; shift = s; this.x = x; this.y = y; } }
    public class IDCubeEvents_MouseUpEvent { public short button, shift; public int x, y; public IDCubeEvents_MouseUpEvent(short b, short s, int x, int y) { button = b; shift = s; this.x = x; this.y = y; } }
    public class IDCubeEvents_MouseMoveEvent { public short button, shift; public int x, y; public IDCubeEvents_MouseMoveEvent(short b, short s, int x, int y) { button = b; shift = s; this.x = x; this.y = y; } }
    public class IDCubeEvents_FetchAttributesEvent { public CellAttrib cellAttrib; public IDCubeEvents_FetchAttributesEvent(CellAttrib a) { cellAttrib = a; } }
    public delegate void IDCubeEvents_MouseDownEventHandler(object sender, IDCubeEvents_MouseDownEvent e);
    public delegate void IDCubeEvents_MouseUpEventHandler(object sender, IDCubeEvents_MouseUpEvent e);
    public delegate void IDCubeEvents_MouseMoveEventHandler(object sender, IDCubeEvents_MouseMoveEvent e);
    public delegate void IDCubeEvents_FetchAttributesEventHandler(object sender, IDCubeEvents_FetchAttributesEvent e);

    /// <summary>
    /// Every member here works before the control's handle exists. Wrappers generated for an
    /// ActiveX control throw AxHost.InvalidActiveXStateException when a property or method is used
    /// before the underlying object is created.
    /// </summary>
    public class AxDCube : ScrollableControl, ISupportInitialize
    {
        private const int CW = 90, RH = 20;
        private class Item { public string[] Heads; public List<int> Rows; public HashSet<int> Set; public Field Footer; public Field Data; }

        private readonly List<object[]> data = new List<object[]>();
        private List<Item> rowItems = new List<Item>(), colItems = new List<Item>();
        private List<Field> rowFields = new List<Field>(), colFields = new List<Field>(), pageFields = new List<Field>(), dataFields = new List<Field>(), allData = new List<Field>();
        private Point mouse;
        private int anchorRow = -1;

        public AxDCube() { AutoScroll = true; DoubleBuffered = true; BackColor = Color.White; Fields.changed = () => { if (AutoDataRefresh) Refresh(); }; }

        public event EventHandler FetchData, Pivot;
        public event IDCubeEvents_FetchAttributesEventHandler FetchAttributes;
        public event IDCubeEvents_MouseDownEventHandler MouseDownEvent;
        public event IDCubeEvents_MouseUpEventHandler MouseUpEvent;
        public event IDCubeEvents_MouseMoveEventHandler MouseMoveEvent;

        /// <summary>
        /// BeginInit and EndInit do nothing here. In an AxHost wrapper, EndInit is where setting up
        /// the ActiveX control completes.
        /// </summary>
        public void BeginInit() { }
        public void EndInit() { }

        public bool AutoDataRefresh { get; set; }
        public DCConnectTypes DCConnectType { get; set; }
        public Fields Fields { get; } = new Fields();
        public Fields RowFields => new Fields(rowFields);
        public Fields DataFields => new Fields(allData);
        public string HeaderCaption { get; set; } = "";
        public int SelStartRow { get; private set; }
        public int SelEndRow { get; private set; } = -1;
        public int RowCount => rowItems.Count;
        public int ColCount => colItems.Count;

        public MousePointerConstants MousePointer
        {
            get => Cursor == Cursors.Hand ? MousePointerConstants.xlMousePointerHandPoint : MousePointerConstants.xlMousePointerDefault;
            set => Cursor = value == MousePointerConstants.xlMousePointerHandPoint ? Cursors.Hand : Cursors.Default;
        }

        public string DataPath { get => path; set { path = value; Load(value); } }
        private string path;

        public void AddRow(object row)
        {
            data.Add(((object[])row).Select(v => v is DBNull ? null : v).ToArray());
        }

        public void RefreshData()
        {
            data.Clear();
            FetchData?.Invoke(this, EventArgs.Empty);
            Refresh();
        }

        /// <summary>Lays the fields out again and repaints.</summary>
        public new void Refresh()
        {
            for (int i = 0; i < Fields.Count(); i++) Fields.Item(i).index = i;
            List<Field> Area(OrientationConstants o)
            {
                var l = Fields.list.Where(f => f.Orientation == o).OrderBy(f => f.Position).ThenBy(f => f.index).ToList();
                for (int i = 0; i < l.Count; i++) l[i].Position = (short)i;
                return l;
            }
            rowFields = Area(OrientationConstants.xlRowField); colFields = Area(OrientationConstants.xlColumnField);
            pageFields = Area(OrientationConstants.xlPageField); allData = Area(OrientationConstants.xlDataField);
            dataFields = allData.Where(f => f.Visible).ToList();
            rowItems = Axis(rowFields);
            colItems = new List<Item>();
            foreach (var c in Axis(colFields))
                if (dataFields.Count == 0) colItems.Add(c);
                else foreach (var d in dataFields) colItems.Add(new Item { Heads = c.Heads.Concat(new[] { d.Caption }).ToArray(), Rows = c.Rows, Set = c.Set, Footer = c.Footer, Data = d });
            AutoScrollMinSize = new Size((RowCols + ColCount) * CW, Top0 + RowCount * RH);
            Invalidate();
        }

        private List<Item> Axis(List<Field> fs)
        {
            var items = new List<Item>();
            Walk(fs, 0, Enumerable.Range(0, data.Count).ToList(), new string[fs.Count], items);
            foreach (var i in items) i.Set = new HashSet<int>(i.Rows);
            return items;
        }

        private void Walk(List<Field> fs, int level, List<int> rows, string[] prefix, List<Item> items)
        {
            if (level == fs.Count) { items.Add(new Item { Heads = (string[])prefix.Clone(), Rows = rows }); return; }
            var f = fs[level];
            var groups = rows.GroupBy(r => Text(data[r], f.index)).ToList();
            groups.Sort((a, b) => Compare(a.Key, b.Key) * (f.SortOrder == SortOrderConstants.xlDescending ? -1 : 1));
            foreach (var g in groups) { prefix[level] = g.Key; Walk(fs, level + 1, g.ToList(), prefix, items); }
            for (int i = level; i < fs.Count; i++) prefix[i] = "";
            if (f.GroupFooterVisible)
            {
                var h = (string[])prefix.Clone(); h[level] = f.GroupFooterCaption;
                items.Add(new Item { Heads = h, Rows = rows, Footer = f });
            }
        }

        private static string Text(object[] row, int i) => i < row.Length && row[i] != null ? Convert.ToString(row[i], CultureInfo.InvariantCulture) : "";
        private static int Compare(string a, string b) =>
            double.TryParse(a, NumberStyles.Any, CultureInfo.InvariantCulture, out double x) && double.TryParse(b, NumberStyles.Any, CultureInfo.InvariantCulture, out double y)
                ? x.CompareTo(y) : string.CompareOrdinal(a, b);

        public int GetRowDepth(int row) => rowFields.Count;
        public int GetColDepth(int col) => colItems.Count > 0 ? colItems[col].Heads.Length : 0;
        public object get_RowHeading(int row, int col) => new DataItem(rowItems[row].Heads[col - 1] ?? "");
        public object get_ColHeading(int col, int row) => new DataItem(colItems[col].Heads[row - 1] ?? "");

        /// <summary>The value, text and colours of one data cell, as FetchAttributes leaves them.</summary>
        public CellAttrib GetCellAttrib(int row, int col)
        {
            Item r = rowItems[row], c = colItems[col];
            object v = c.Data == null ? null : Value(r.Rows.Where(c.Set.Contains).ToList(), c.Data, r.Footer ?? c.Footer);
            var a = new CellAttrib
            {
                Row = row, Column = col, Value = v,
                DataFieldIndex = c.Footer != null || c.Data == null ? -1 : c.Data.Position,
                Text = v is double d && c.Data.NumberFormat != "" ? d.ToString(c.Data.NumberFormat, CultureInfo.InvariantCulture) : Convert.ToString(v, CultureInfo.InvariantCulture),
            };
            FetchAttributes?.Invoke(this, new IDCubeEvents_FetchAttributesEvent(a));
            return a;
        }

        private object Value(List<int> rows, Field f, Field footer)
        {
            if (f.Calculated)
            {
                double r = new Calc(footer?.FooterExpression(f.VarName) ?? f.Name, v => Sum(rows, v)).Run();
                return double.IsNaN(r) || double.IsInfinity(r) ? (object)null : r;
            }
            var xs = rows.Select(i => f.index < data[i].Length ? data[i][f.index] : null).Where(x => x != null).Select(x =>
                double.TryParse(Convert.ToString(x, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out double d) ? d : double.NaN).ToList();
            if (f.AggregateFunc == AggregateFunctions.xlCount) return (double)xs.Count;
            xs = xs.Where(x => !double.IsNaN(x)).ToList();
            if (xs.Count == 0) return null;
            double avg = xs.Average();
            switch (f.AggregateFunc)
            {
                case AggregateFunctions.xlAverage: return avg;
                case AggregateFunctions.xlMax: return xs.Max();
                case AggregateFunctions.xlMin: return xs.Min();
                case AggregateFunctions.xlStDev: return xs.Count < 2 ? (object)null : Math.Sqrt(xs.Sum(x => (x - avg) * (x - avg)) / (xs.Count - 1));
                case AggregateFunctions.xlVarP: return xs.Sum(x => (x - avg) * (x - avg)) / xs.Count;
                default: return xs.Sum();
            }
        }

        private double Sum(List<int> rows, string varName)
        {
            var f = Fields.ItemByVarName(varName) ?? Fields.list.FirstOrDefault(x => x.Name == varName);
            if (f == null) throw new InvalidOperationException("Unknown field in expression: " + varName);
            return rows.Sum(i => f.index < data[i].Length && double.TryParse(Convert.ToString(data[i][f.index], CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out double d) ? d : 0);
        }

        /// <summary>+ - * / ( ), numbers, field names and one-argument functions such as groupsum(x).</summary>
        private class Calc
        {
            private readonly string s; private readonly Func<string, double> var; private int p;
            public Calc(string s, Func<string, double> var) { this.s = s.Replace(" ", ""); this.var = var; }
            public double Run() => Expr();
            private double Expr() { double v = Term(); while (p < s.Length && (s[p] == '+' || s[p] == '-')) v = s[p++] == '+' ? v + Term() : v - Term(); return v; }
            private double Term() { double v = Factor(); while (p < s.Length && (s[p] == '*' || s[p] == '/')) v = s[p++] == '*' ? v * Factor() : v / Factor(); return v; }
            private double Factor()
            {
                if (s[p] == '-') { p++; return -Factor(); }
                if (s[p] == '(') { p++; double v = Expr(); p++; return v; }
                int st = p;
                while (p < s.Length && (char.IsLetterOrDigit(s[p]) || s[p] == '_' || s[p] == '.')) p++;
                string w = s.Substring(st, p - st);
                if (double.TryParse(w, NumberStyles.Any, CultureInfo.InvariantCulture, out double n)) return n;
                if (p < s.Length && s[p] == '(') { p++; double v = Expr(); p++; return v; }
                return var(w);
            }
        }

        // ---- layout, painting and hit tests ----
        private int RowCols => Math.Max(1, rowFields.Count);
        private int ColDepth => Math.Max(1, colFields.Count + (dataFields.Count > 0 ? 1 : 0));
        private int Top0 => (2 + ColDepth) * RH;

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.TranslateTransform(AutoScrollPosition.X, AutoScrollPosition.Y);
            Draw(e.Graphics, 0, RowCount);
        }

        private void Draw(Graphics g, int from, int to)
        {
            using (var pen = new Pen(Color.Silver))
            {
                void Cell(int x, int y, string t, Color back, Color fore)
                {
                    var r = new Rectangle(x, y, CW, RH);
                    using (var b = new SolidBrush(back)) g.FillRectangle(b, r);
                    g.DrawRectangle(pen, r);
                    TextRenderer.DrawText(g, t, Font, r, fore, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                }
                TextRenderer.DrawText(g, HeaderCaption, Font, new Point(2, 2), Color.Black);
                for (int i = 0; i < pageFields.Count; i++) Cell(i * CW, RH, pageFields[i].Caption, Color.Gainsboro, Color.Black);
                for (int i = 0; i < rowFields.Count; i++) Cell(i * CW, Top0 - RH, rowFields[i].Caption, Color.Gainsboro, Color.Black);
                for (int c = 0; c < ColCount; c++)
                    for (int l = 0; l < colItems[c].Heads.Length; l++) Cell((RowCols + c) * CW, (2 + l) * RH, colItems[c].Heads[l], Color.WhiteSmoke, Color.Black);
                for (int r = from; r < to; r++)
                {
                    int y = Top0 + (r - from) * RH;
                    bool sel = r >= SelStartRow && r <= SelEndRow;
                    for (int l = 0; l < rowFields.Count; l++) Cell(l * CW, y, rowItems[r].Heads[l], sel ? Color.LightSteelBlue : Color.WhiteSmoke, Color.Black);
                    for (int c = 0; c < ColCount; c++)
                    {
                        var a = GetCellAttrib(r, c);
                        Cell((RowCols + c) * CW, y, a.Text, sel ? Color.LightSteelBlue : ColorTranslator.FromOle(a.BackColor), ColorTranslator.FromOle(a.ForeColor));
                    }
                }
            }
        }

        /// <summary>What lies under the mouse's last position: 1 page, 2 column heading, 3 row heading, 4 data.</summary>
        public HitRecord CalcHit()
        {
            var h = new HitRecord();
            int x = mouse.X - AutoScrollPosition.X, y = mouse.Y - AutoScrollPosition.Y, col = x / CW;
            if (y < RH) return h;
            if (y < 2 * RH) { h.Area = 1; h.Field = col < pageFields.Count ? pageFields[col] : null; return h; }
            if (y < Top0)
            {
                int level = (y - 2 * RH) / RH;
                if (col < RowCols) { h.Area = 3; h.Field = level == ColDepth - 1 && col < rowFields.Count ? rowFields[col] : null; return h; }
                h.Area = 2; h.Column = col - RowCols;
                if (h.Column < ColCount) h.Field = level < colFields.Count ? colFields[level] : colItems[h.Column].Data;
                return h;
            }
            int row = (y - Top0) / RH;
            if (row >= RowCount) return h;
            h.Row = row;
            if (col < RowCols) { h.Area = 3; h.Field = col < rowFields.Count ? rowFields[col] : null; }
            else { h.Area = 4; h.Column = col - RowCols; h.Field = h.Column < ColCount ? colItems[h.Column].Data : null; }
            return h;
        }

        private static short Button(MouseButtons b) => (short)((b.HasFlag(MouseButtons.Left) ? 1 : 0) | (b.HasFlag(MouseButtons.Right) ? 2 : 0) | (b.HasFlag(MouseButtons.Middle) ? 4 : 0));
        private static short Shift() => (short)((ModifierKeys.HasFlag(Keys.Shift) ? 1 : 0) | (ModifierKeys.HasFlag(Keys.Control) ? 2 : 0));

        protected override void OnMouseDown(MouseEventArgs e)
        {
            mouse = e.Location;
            var h = CalcHit();
            if (e.Button == MouseButtons.Left && h.Row >= 0)
            {
                if (!ModifierKeys.HasFlag(Keys.Shift) || anchorRow < 0) anchorRow = h.Row;
                Select(h.Row);
            }
            base.OnMouseDown(e);
            MouseDownEvent?.Invoke(this, new IDCubeEvents_MouseDownEvent(Button(e.Button), Shift(), e.X, e.Y));
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            mouse = e.Location;
            if (e.Button == MouseButtons.Left && anchorRow >= 0) { var h = CalcHit(); if (h.Row >= 0) Select(h.Row); }
            base.OnMouseMove(e);
            MouseMoveEvent?.Invoke(this, new IDCubeEvents_MouseMoveEvent(Button(e.Button), Shift(), e.X, e.Y));
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            mouse = e.Location;
            base.OnMouseUp(e);
            MouseUpEvent?.Invoke(this, new IDCubeEvents_MouseUpEvent(Button(e.Button), Shift(), e.X, e.Y));
        }

        /// <summary>A double click on a row or column field moves it to the other axis.</summary>
        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            mouse = e.Location;
            var h = CalcHit();
            base.OnMouseDoubleClick(e);
            if (h.Field == null || h.Row >= 0 && h.Area != 3) return;
            if (h.Field.Orientation == OrientationConstants.xlRowField) { h.Field.Position = 99; h.Field.Orientation = OrientationConstants.xlColumnField; }
            else if (h.Field.Orientation == OrientationConstants.xlColumnField) { h.Field.Position = 99; h.Field.Orientation = OrientationConstants.xlRowField; }
            else return;
            Refresh();
            Pivot?.Invoke(this, EventArgs.Empty);
        }

        private void Select(int row)
        {
            SelStartRow = Math.Min(anchorRow, row); SelEndRow = Math.Max(anchorRow, row);
            Invalidate();
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x7B) return; // WM_CONTEXTMENU: the menu is shown by the MouseDownEvent handler
            base.WndProc(ref m);
        }

        // ---- printing ----
        /// <summary>With no printer installed (as under Xvfb) the pages are drawn to pictures and shown in a window.</summary>
        public void PrintPreview()
        {
            if (PrinterSettings.InstalledPrinters.Count > 0)
            {
                int next = 0;
                var doc = new PrintDocument { DocumentName = HeaderCaption };
                doc.BeginPrint += (s, e) => next = 0;
                doc.PrintPage += (s, e) => { next = Page(e.Graphics, e.MarginBounds, next); e.HasMorePages = next < RowCount; };
                using (var dlg = new PrintPreviewDialog { Document = doc, Text = HeaderCaption }) dlg.ShowDialog(FindForm());
                return;
            }
            var pages = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            for (int next = 0; next == 0 || next < RowCount;)
            {
                var bmp = new Bitmap(850, 1100);
                using (var g = Graphics.FromImage(bmp)) { g.Clear(Color.White); next = Page(g, new Rectangle(50, 50, 750, 1000), next); }
                pages.Controls.Add(new PictureBox { Image = bmp, Size = bmp.Size, BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle });
            }
            using (var f = new Form { Text = HeaderCaption + " - 打印预览", Size = new Size(900, 700), StartPosition = FormStartPosition.CenterParent })
            {
                f.Controls.Add(pages);
                f.ShowDialog(FindForm());
            }
        }

        private int Page(Graphics g, Rectangle margin, int next)
        {
            int per = Math.Max(1, (margin.Height - Top0) / RH);
            var state = g.Save();
            g.TranslateTransform(margin.Left, margin.Top);
            Draw(g, next, Math.Min(RowCount, next + per));
            g.Restore(state);
            return next + per;
        }

        // ---- local cube file ----
        public void Save(string fileName, SaveOptions options)
        {
            using (var w = new BinaryWriter(File.Create(fileName)))
            {
                w.Write("DCUBE1"); w.Write(HeaderCaption ?? "");
                w.Write(Fields.Count());
                foreach (var f in Fields.list)
                {
                    w.Write(f.Name); w.Write(f.Caption ?? ""); w.Write(f.VarName ?? ""); w.Write((int)f.Orientation); w.Write(f.Position);
                    w.Write((int)f.AggregateFunc); w.Write(f.Calculated); w.Write(f.NumberFormat ?? ""); w.Write(f.GroupFooterCaption ?? ""); w.Write(f.GroupFooterVisible); w.Write(f.Visible); w.Write((int)f.SortOrder);
                    w.Write(f.footerExpressions.Count);
                    foreach (var kv in f.footerExpressions) { w.Write(kv.Key); w.Write(kv.Value); w.Write((int)f.footerTypes[kv.Key]); }
                }
                w.Write(data.Count);
                foreach (var row in data)
                {
                    w.Write(row.Length);
                    foreach (var v in row)
                        switch (v)
                        {
                            case null: w.Write((byte)0); break;
                            case string t: w.Write((byte)2); w.Write(t); break;
                            case DateTime t: w.Write((byte)3); w.Write(t.ToBinary()); break;
                            default:
                                if (double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out double d)) { w.Write((byte)1); w.Write(d); }
                                else { w.Write((byte)2); w.Write(Convert.ToString(v, CultureInfo.InvariantCulture)); }
                                break;
                        }
                }
            }
        }

        private void Load(string fileName)
        {
            using (var r = new BinaryReader(File.OpenRead(fileName)))
            {
                if (r.ReadString() != "DCUBE1") throw new InvalidDataException("Not a local cube file: " + fileName);
                HeaderCaption = r.ReadString();
                Fields.DeleteAll(); data.Clear();
                for (int n = r.ReadInt32(); n > 0; n--)
                {
                    var f = Fields.Add(r.ReadString(), r.ReadString(), OrientationConstants.xlHiddenField);
                    f.VarName = r.ReadString(); f.Orientation = (OrientationConstants)r.ReadInt32(); f.Position = r.ReadInt16();
                    f.AggregateFunc = (AggregateFunctions)r.ReadInt32(); f.Calculated = r.ReadBoolean(); f.NumberFormat = r.ReadString();
                    f.GroupFooterCaption = r.ReadString(); f.GroupFooterVisible = r.ReadBoolean(); f.Visible = r.ReadBoolean(); f.SortOrder = (SortOrderConstants)r.ReadInt32();
                    for (int k = r.ReadInt32(); k > 0; k--) { string key = r.ReadString(); f.footerExpressions[key] = r.ReadString(); f.footerTypes[key] = (GroupFooterTypes)r.ReadInt32(); }
                }
                for (int n = r.ReadInt32(); n > 0; n--)
                {
                    var row = new object[r.ReadInt32()];
                    for (int i = 0; i < row.Length; i++)
                    {
                        byte t = r.ReadByte();
                        row[i] = t == 0 ? null : t == 1 ? r.ReadDouble() : t == 3 ? DateTime.FromBinary(r.ReadInt64()) : (object)r.ReadString();
                    }
                    data.Add(row);
                }
            }
            Refresh();
        }

        // ---- .xls export ----
        public void ExportToExcel(string fileName, bool includeTotals, bool exportFormattedNumbers, bool includeColors, bool mergeSameRowsAndColumns)
        {
            var book = new HSSFWorkbook();
            var sheet = book.CreateSheet("Sheet1");
            var styles = new Dictionary<string, ICellStyle>();
            ICellStyle Style(string fmt, int back, int fore)
            {
                string key = fmt + "/" + back + "/" + fore;
                if (styles.TryGetValue(key, out var st)) return st;
                st = book.CreateCellStyle();
                if (fmt != "") st.DataFormat = book.CreateDataFormat().GetFormat(fmt);
                if (back >= 0)
                {
                    Color b = ColorTranslator.FromOle(back), f = ColorTranslator.FromOle(fore);
                    st.FillForegroundColor = book.GetCustomPalette().FindSimilarColor(b.R, b.G, b.B).Indexed;
                    st.FillPattern = FillPattern.SolidForeground;
                    var font = book.CreateFont(); font.Color = book.GetCustomPalette().FindSimilarColor(f.R, f.G, f.B).Indexed; st.SetFont(font);
                }
                return styles[key] = st;
            }
            var rows = Enumerable.Range(0, RowCount).Where(r => includeTotals || rowItems[r].Footer == null).ToList();
            var cols = Enumerable.Range(0, ColCount).Where(c => includeTotals || colItems[c].Footer == null).ToList();
            IRow Row(int i) => sheet.GetRow(i) ?? sheet.CreateRow(i);
            Row(0).CreateCell(0).SetCellValue(HeaderCaption);
            int top = 1 + ColDepth;
            for (int i = 0; i < rowFields.Count; i++) Row(top - 1).CreateCell(i).SetCellValue(rowFields[i].Caption);
            for (int j = 0; j < cols.Count; j++)
                for (int l = 0; l < colItems[cols[j]].Heads.Length; l++) Row(1 + l).CreateCell(RowCols + j).SetCellValue(colItems[cols[j]].Heads[l]);
            for (int i = 0; i < rows.Count; i++)
            {
                var row = Row(top + i);
                for (int l = 0; l < rowFields.Count; l++) row.CreateCell(l).SetCellValue(rowItems[rows[i]].Heads[l]);
                for (int j = 0; j < cols.Count; j++)
                {
                    var a = GetCellAttrib(rows[i], cols[j]);
                    var cell = row.CreateCell(RowCols + j);
                    if (a.Value is double d) cell.SetCellValue(d);
                    string fmt = exportFormattedNumbers && colItems[cols[j]].Data != null ? colItems[cols[j]].Data.NumberFormat : "";
                    if (fmt != "" || includeColors) cell.CellStyle = Style(fmt, includeColors ? a.BackColor : -1, a.ForeColor);
                }
            }
            if (mergeSameRowsAndColumns)
            {
                for (int l = 0; l < rowFields.Count; l++)
                    foreach (var (s, n) in Runs(rows.Select(r => rowItems[r].Heads).ToList(), l)) sheet.AddMergedRegion(new CellRangeAddress(top + s, top + s + n - 1, l, l));
                for (int l = 0; l < colFields.Count; l++)
                    foreach (var (s, n) in Runs(cols.Select(c => colItems[c].Heads).ToList(), l)) sheet.AddMergedRegion(new CellRangeAddress(1 + l, 1 + l, RowCols + s, RowCols + s + n - 1));
            }
            using (var f = File.Create(fileName)) book.Write(f);
        }

        /// <summary>Runs of two or more equal, non-empty headings at one level under equal parents.</summary>
        private static IEnumerable<(int, int)> Runs(List<string[]> heads, int level)
        {
            for (int s = 0, e; s < heads.Count; s = e)
            {
                for (e = s + 1; e < heads.Count && heads[s][level] != "" && Enumerable.Range(0, level + 1).All(k => heads[e][k] == heads[s][k]); e++) { }
                if (e - s > 1) yield return (s, e - s);
            }
        }
    }
}
