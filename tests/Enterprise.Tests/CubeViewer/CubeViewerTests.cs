// The CubeViewer jobs, each from the start on a sample report, then the rules they rest on.
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows.Forms;
using global::CubeViewer;
using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;
using static Enterprise.Tests.CubeViewerTests.Cv;

namespace Enterprise.Tests.CubeViewerTests
{
    [Collection("CubeViewer")]
    public class CubeViewerTests
    {
        private static readonly string[] Styles = { "A100-红", "B200-蓝", "C300-黑", "合计" };

        public CubeViewerTests() { Config(); DynamiCubeForm.isFirstCheckimg = true; DynamiCubeForm.isExportImage = false; }

        [Fact]
        public void OpensCusGivenOnCommandLineThenExits()
        {
            string cus = Sample();
            var c = Config();
            var p = Process.Start(new ProcessStartInfo("mono", "CubeViewer.exe \"" + cus + "\"") { WorkingDirectory = Bin, UseShellExecute = false });
            try
            {
                // Menu 文件 > 退出, clicked on the window (no window manager: the client area starts at the window's origin).
                string w = Run("xdotool", "search --sync --onlyvisible --name V2.0").Split('\n')[0];
                Thread.Sleep(1500);
                var geometry = Run("xdotool", "getwindowgeometry --shell " + w).Split('\n').Where(l => l.Contains("=")).ToDictionary(l => l.Split('=')[0], l => int.Parse(l.Split('=')[1]));
                Assert.Equal("127.0.0.1:" + Port, ConfigurationManager.OpenExeConfiguration(Path.Combine(Bin, "CubeViewer.exe")).AppSettings.Settings["serverAddr"].Value);
                Run("xdotool", $"mousemove {geometry["X"] + 20} {geometry["Y"] + 12} click 1");
                Thread.Sleep(500);
                Run("xdotool", $"mousemove {geometry["X"] + 30} {geometry["Y"] + 82} click 1");
                Assert.True(p.WaitForExit(10000));
                Assert.Equal(0, p.ExitCode);
            }
            finally
            {
                if (!p.HasExited) p.Kill();
            }
        }

        [Fact]
        public void OpensCusChosenInDialog() => Ui(() =>
        {
            Answer(File(Sample()));
            var c = Cube(Open());
            Assert.Equal(new[] { "上海店", "北京店" }, Rows(c));
            Assert.Equal(20, c.ColCount);
            Assert.Equal(5.0, c.GetCellAttrib(1, 0).Value);
            Assert.Equal(100.0, c.GetCellAttrib(1, 2).Value);
            Assert.Equal("127.0.0.1:" + Port, Setting("serverAddr"));
        });

        [Fact]
        public void ExportsCubThroughExportFormAndOpensIt() => Ui(() =>
        {
            var f = Open(Sample());
            string cub = Path.Combine(Dir, "view.cub");
            Answer(e => { Find<RadioButton>(e).First(r => r.Text.StartsWith("Cub")).Checked = true; Press("导出")(e); }, File(cub));
            Click(f, "tsb_Export");
            f.Close();
            var c = Cube(Open(cub));
            Assert.Equal("【款式销售分析】", c.HeaderCaption);
            Assert.Equal(new[] { "上海店", "北京店" }, Rows(c));
            Assert.Equal(500.0, c.GetCellAttrib(1, 1).Value);
        });

        [Fact]
        public void ReopensAnotherFile() => Ui(() =>
        {
            var f = Open(Sample());
            Answer(File(Sample("other", s => s.Replace("款式销售分析", "门店销售"))));
            Click(f, "tsb_Open");
            Assert.Equal("【门店销售】", Cube(f).HeaderCaption);
            Assert.Equal(3, DynamiCubeForm.fieldInfos.Count);
            Assert.Equal(20, Cube(f).ColCount);
        });

        [Fact]
        public void PrintPreview() => Ui(() =>
        {
            var f = Open(Sample());
            int pages = 0;
            Answer(p => { pages = Find<PictureBox>(p).Count(); p.Close(); });
            Click(f, "tsb_PrintPreview");
            Assert.Equal(1, pages);
        });

        [Fact]
        public void ExportsXls() => Ui(() =>
        {
            var f = Open(Sample());
            string xls = Path.Combine(Dir, "view.xls");
            Answer(File(xls));
            Click(f, "Excel2003ToolStripMenuItem");
            var sheet = new HSSFWorkbook(System.IO.File.OpenRead(xls)).GetSheetAt(0);
            Assert.Equal("【款式销售分析】", sheet.GetRow(0).GetCell(0).StringCellValue);
            Assert.Equal("北京店", sheet.GetRow(4).GetCell(0).StringCellValue);
            Assert.Equal(5, sheet.GetRow(4).GetCell(1).NumericCellValue);
        });

        [Fact]
        public void ExportsXlsxWithPictures() => Ui(() =>
        {
            var f = Open(Sample());
            Click(f, "tsb_Whirling");
            string xlsx = Path.Combine(Dir, "view.xlsx");
            Answer(e => { Find<CheckBox>(e).First(b => b.Text == "导出图片").Checked = true; Press("导出")(e); }, File(xlsx));
            Click(f, "tsb_Export");
            var book = new XSSFWorkbook(xlsx);
            Assert.Equal("A100-红", book.GetSheetAt(0).GetRow(3).GetCell(0).StringCellValue);
            Assert.Equal("4", book.GetSheetAt(0).GetRow(3).GetCell(2).StringCellValue);
            Assert.Equal(3, book.GetAllPictures().Count);
        });

        [Fact]
        public void SwapsAxes() => Ui(() =>
        {
            var f = Open(Sample());
            Click(f, "tsb_Whirling");
            var c = Cube(f);
            Assert.Equal(Styles, Rows(c));
            Assert.NotNull(c.RowFields.ItemByVarName("D10"));
            Assert.Equal(10, c.ColCount);
        });

        [Fact]
        public void Sorts() => Ui(() =>
        {
            var f = Open(Sample());
            bool apart = false;
            Answer(s =>
            {
                var (asc, desc) = (Find<RadioButton>(s).First(r => r.Text == "升序"), Find<RadioButton>(s).First(r => r.Text == "降序"));
                apart = asc.Right <= desc.Left;
                Find<ComboBox>(s).First().SelectedIndex = 1; desc.Checked = true; Press("确定")(s);
            });
            Click(f, "tsb_Sort");
            Assert.True(apart);
            Assert.Equal(new[] { "北京店", "上海店" }, Rows(Cube(f)));
            string cub = Path.Combine(Dir, "sorted.cub");
            Answer(e => { Find<RadioButton>(e).First(r => r.Text.StartsWith("Cub")).Checked = true; Press("导出")(e); }, File(cub));
            Click(f, "tsb_Export");
            f.Close();
            Assert.Equal(new[] { "北京店", "上海店" }, Rows(Cube(Open(cub))));
        });

        [Fact]
        public void ChoosesShownDataFields() => Ui(() =>
        {
            var f = Open(Sample());
            Answer(s => { Find<CheckedListBox>(s).First().SetItemChecked(1, false); Press("确定")(s); });
            Click(f, "tsb_ShowDataFields");
            Assert.Equal(16, Cube(f).ColCount);
            Assert.DoesNotContain("金额", Enumerable.Range(0, 16).Select(i => Caption(Cube(f).get_ColHeading(i, 2))));
        });

        [Fact]
        public void ImageSettings() => Ui(() =>
        {
            var f = Open(Sample());
            Answer(s => { Find<NumericUpDown>(s).First().Value = 150; Find<CheckBox>(s).First().Checked = false; Press("确定")(s); });
            Click(f, "ImageSetToolStripMenuItem");
            Assert.Equal("150", Setting("imageWidth"));
            Assert.Equal("false", Setting("imageEnable"));
            Assert.Equal(150, DynamiCubeForm.imageWidth);
            Assert.False(DynamiCubeForm.imageEnable);
        });

        [Fact]
        public void PreviewsPicturesOfSelectedRows() => Ui(() =>
        {
            var f = Open(Sample());
            Click(f, "tsb_Whirling");
            var c = Cube(f);
            Mouse(c, "MouseDown", MouseButtons.Left, 10, 85);
            Mouse(c, "MouseMove", MouseButtons.Left, 10, 105);
            PictureBox[] boxes = null;
            Answer(p => { boxes = Find<PictureBox>(p).ToArray(); p.Close(); });
            Click(f, "showpic");
            Assert.Equal(2, boxes.Count(b => b.Image != null));
        });

        [Fact]
        public void ShowsPictureTooltipOnStyleCell() => Ui(() =>
        {
            var f = Open(Sample());
            Click(f, "tsb_Whirling");
            var c = Cube(f);
            Mouse(c, "MouseUp", MouseButtons.Left, 10, 105);
            Assert.IsAssignableFrom<System.Drawing.Image>(c.Tag);
            Assert.Equal("B200-蓝", Get<ToolTip>(f, "myToolTip").GetToolTip(c));
        });

        [Fact]
        public void TogglesGroupTotals() => Ui(() =>
        {
            var f = Open(Sample());
            var c = Cube(f);
            Mouse(c, "MouseDown", MouseButtons.Right, 10, 65);
            Assert.True(Get<ContextMenuStrip>(f, "cms_RightMenu").Visible);
            Click(f, "tsmi_ShowGroupFooter");
            Assert.Equal(new[] { "上海店", "北京店", "合计" }, Rows(c));
        });

        [Fact]
        public void ColoursTotalRows() => Ui(() =>
        {
            var f = Open(Sample());
            Click(f, "tsb_Whirling");
            var c = Cube(f);
            Assert.Equal(9109504, c.GetCellAttrib(3, 0).BackColor);
            Assert.Equal(16777215, c.GetCellAttrib(3, 0).ForeColor);
            Assert.NotEqual(9109504, c.GetCellAttrib(0, 0).BackColor);
        });

        [Fact]
        public void ClosesWaitFormOnBadFile() => Ui(() =>
        {
            var seen = Answer(m => m.DialogResult = DialogResult.OK);
            Open(Sample("bad", s => s + "delete from ad_cxtab;"));
            Assert.Single(seen);
            Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), x => x is WaitForm);
        });

        [Theory]
        [InlineData("=price*qty-price", "groupsum(price)*groupsum(qty)-groupsum(price)")]
        [InlineData("=(sale-cost)/sale", "(groupsum(sale)-groupsum(cost))/groupsum(sale)")]
        [InlineData("=amt/amt2", "groupsum(amt)/groupsum(amt2)")]
        [InlineData(" a+ab*2", "groupsum(a)+groupsum(ab)*2")]
        public void BuildsFooterFormulas(string userfact, string expected)
        {
            var form = FormatterServices.GetUninitializedObject(typeof(DynamiCubeForm));
            Assert.Equal(expected, Call(form, "getMeasureExpr", userfact, "groupsum"));
        }

        [Fact]
        public void FiltersFactsBySecurityGrade() => Ui(() =>
        {
            var c = Cube(Open(Sample()));
            var captions = Enumerable.Range(0, c.Fields.Count()).Select(i => c.Fields.Item(i).Caption).ToList();
            Assert.DoesNotContain("成本", captions);
            Assert.Contains("折扣", captions);
            Assert.True(c.Fields.Item(6).Calculated);
            c = Cube(Open(Sample("grade9", s => s.Replace("12, 5,", "12, 9,").Replace("null, null, avg", "null, null, sum(amt*0.6), avg"))));
            Assert.Contains("成本", Enumerable.Range(0, c.Fields.Count()).Select(i => c.Fields.Item(i).Caption));
        });

        [Fact]
        public void EmptiesBecomeZeroOnlyOutsideDAndMFields() => Ui(() =>
        {
            var c = Cube(Open(Sample()));
            Assert.Equal(0.0, c.GetCellAttrib(0, 5).Value);
            Assert.Null(c.GetCellAttrib(0, 4).Value);
            Assert.Equal(0.9, (double)c.GetCellAttrib(1, 4).Value, 6);
        });

        [Fact]
        public void ReadsAndWritesConfig()
        {
            Config(width: 77, height: 66);
            DynamiCubeForm.GetConfig();
            Assert.Equal(77, DynamiCubeForm.imageWidth);
            Assert.Null(DynamiCubeForm.serverAddr);
            DynamiCubeForm.SetConfig("serverAddr", "pics:81");
            Assert.Equal("pics:81", Setting("serverAddr"));
            DynamiCubeForm.GetConfig();
            Assert.Equal("pics:81", DynamiCubeForm.serverAddr);
        }
    }
}
