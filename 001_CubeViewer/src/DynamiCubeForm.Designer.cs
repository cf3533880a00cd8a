namespace CubeViewer
{
    partial class DynamiCubeForm
    {
        private AxDynamiCubeLib.AxDCube axDCube1;
        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem tsmi_export;
        private System.Windows.Forms.ToolStripMenuItem ExportToolStripMenuItem;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.ToolStripMenuItem Excel2003ToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem Excel2007ToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem printToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem 退出ToolStripMenuItem;
        private CustomToolTipDemo.CustomizedToolTip myToolTip;
        private System.Windows.Forms.ToolStripStatusLabel tssl_info;
        private System.Windows.Forms.ToolStrip ts_ToolBox;
        private System.Windows.Forms.ToolStripButton tsb_Open;
        private System.Windows.Forms.ToolStripButton tsb_PrintPreview;
        private System.Windows.Forms.ToolStripButton tsb_Whirling;
        private System.Windows.Forms.ToolStripButton tsb_Export;
        private System.Windows.Forms.ToolStripButton tsb_Sort;
        private System.Windows.Forms.ToolStripButton tsb_ShowDataFields;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator5;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator6;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.ToolStripMenuItem 设置ToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem ImageSetToolStripMenuItem;
        private System.ComponentModel.IContainer components;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DynamiCubeForm));
            this.axDCube1 = new AxDynamiCubeLib.AxDCube();
            this.cms_RightMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.tsmi_ShowGroupFooter = new System.Windows.Forms.ToolStripMenuItem();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.tsmi_export = new System.Windows.Forms.ToolStripMenuItem();
            this.ExportToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.Excel2003ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.Excel2007ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.printToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.退出ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.设置ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.ImageSetToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.tssl_info = new System.Windows.Forms.ToolStripStatusLabel();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.ts_ToolBox = new System.Windows.Forms.ToolStrip();
            this.tsb_Open = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.tsb_PrintPreview = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.tsb_Whirling = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.tsb_Export = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator5 = new System.Windows.Forms.ToolStripSeparator();
            this.tsb_Sort = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator6 = new System.Windows.Forms.ToolStripSeparator();
            this.tsb_ShowDataFields = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
            this.showpic = new System.Windows.Forms.ToolStripButton();
            this.myToolTip = new CustomToolTipDemo.CustomizedToolTip();
            ((System.ComponentModel.ISupportInitialize)(this.axDCube1)).BeginInit();
            this.cms_RightMenu.SuspendLayout();
            this.menuStrip1.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.tableLayoutPanel1.SuspendLayout();
            this.ts_ToolBox.SuspendLayout();
            this.SuspendLayout();
            // 
            // axDCube1
            // 
            this.axDCube1.ContextMenuStrip = this.cms_RightMenu;
            this.axDCube1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.axDCube1.Enabled = true;
            this.axDCube1.Location = new System.Drawing.Point(3, 28);
            this.axDCube1.Name = "axDCube1";
            this.axDCube1.Size = new System.Drawing.Size(820, 560);
            this.axDCube1.TabIndex = 0;
            this.axDCube1.FetchAttributes += new AxDynamiCubeLib.IDCubeEvents_FetchAttributesEventHandler(this.axDCube1_FetchAttributes);
            this.axDCube1.MouseDownEvent += new AxDynamiCubeLib.IDCubeEvents_MouseDownEventHandler(this.axDCube1_MouseDownEvent);
            this.axDCube1.MouseUpEvent += new AxDynamiCubeLib.IDCubeEvents_MouseUpEventHandler(this.axDCube1_MouseUpEvent);
            this.axDCube1.MouseMoveEvent += new AxDynamiCubeLib.IDCubeEvents_MouseMoveEventHandler(this.axDCube1_MouseMoveEvent);
            this.axDCube1.Pivot += new System.EventHandler(this.axDCube1_Pivot);
            this.axDCube1.FetchData += new System.EventHandler(this.axDCube1_FetchData);
            // 
            // cms_RightMenu
            // 
            this.cms_RightMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsmi_ShowGroupFooter});
            this.cms_RightMenu.Name = "cms_RightMenu";
            this.cms_RightMenu.Size = new System.Drawing.Size(119, 26);
            // 
            // tsmi_ShowGroupFooter
            // 
            this.tsmi_ShowGroupFooter.Name = "tsmi_ShowGroupFooter";
            this.tsmi_ShowGroupFooter.Size = new System.Drawing.Size(118, 22);
            this.tsmi_ShowGroupFooter.Text = "显示合计";
            this.tsmi_ShowGroupFooter.Click += new System.EventHandler(this.tsmi_ShowGroupFooter_Click);
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsmi_export,
            this.设置ToolStripMenuItem});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(826, 24);
            this.menuStrip1.TabIndex = 4;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // tsmi_export
            // 
            this.tsmi_export.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.ExportToolStripMenuItem,
            this.printToolStripMenuItem,
            this.退出ToolStripMenuItem});
            this.tsmi_export.Name = "tsmi_export";
            this.tsmi_export.Size = new System.Drawing.Size(41, 20);
            this.tsmi_export.Text = "文件";
            // 
            // ExportToolStripMenuItem
            // 
            this.ExportToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.Excel2003ToolStripMenuItem,
            this.Excel2007ToolStripMenuItem});
            this.ExportToolStripMenuItem.Name = "ExportToolStripMenuItem";
            this.ExportToolStripMenuItem.Size = new System.Drawing.Size(118, 22);
            this.ExportToolStripMenuItem.Text = "导出";
            // 
            // Excel2003ToolStripMenuItem
            // 
            this.Excel2003ToolStripMenuItem.Name = "Excel2003ToolStripMenuItem";
            this.Excel2003ToolStripMenuItem.Size = new System.Drawing.Size(148, 22);
            this.Excel2003ToolStripMenuItem.Text = "导出Excel2003";
            this.Excel2003ToolStripMenuItem.Click += new System.EventHandler(this.Excel2003ToolStripMenuItem_Click);
            // 
            // Excel2007ToolStripMenuItem
            // 
            this.Excel2007ToolStripMenuItem.Name = "Excel2007ToolStripMenuItem";
            this.Excel2007ToolStripMenuItem.Size = new System.Drawing.Size(148, 22);
            this.Excel2007ToolStripMenuItem.Text = "导出Excel2007";
            this.Excel2007ToolStripMenuItem.Click += new System.EventHandler(this.Excel2007ToolStripMenuItem_Click);
            // 
            // printToolStripMenuItem
            // 
            this.printToolStripMenuItem.Name = "printToolStripMenuItem";
            this.printToolStripMenuItem.Size = new System.Drawing.Size(118, 22);
            this.printToolStripMenuItem.Text = "打印预览";
            this.printToolStripMenuItem.Click += new System.EventHandler(this.printToolStripMenuItem_Click);
            // 
            // 退出ToolStripMenuItem
            // 
            this.退出ToolStripMenuItem.Name = "退出ToolStripMenuItem";
            this.退出ToolStripMenuItem.Size = new System.Drawing.Size(118, 22);
            this.退出ToolStripMenuItem.Text = "退出";
            this.退出ToolStripMenuItem.Click += new System.EventHandler(this.退出ToolStripMenuItem_Click);
            // 
            // 设置ToolStripMenuItem
            // 
            this.设置ToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.ImageSetToolStripMenuItem});
            this.设置ToolStripMenuItem.Name = "设置ToolStripMenuItem";
            this.设置ToolStripMenuItem.Size = new System.Drawing.Size(41, 20);
            this.设置ToolStripMenuItem.Text = "设置";
            // 
            // ImageSetToolStripMenuItem
            // 
            this.ImageSetToolStripMenuItem.Name = "ImageSetToolStripMenuItem";
            this.ImageSetToolStripMenuItem.Size = new System.Drawing.Size(118, 22);
            this.ImageSetToolStripMenuItem.Text = "图片功能";
            this.ImageSetToolStripMenuItem.Click += new System.EventHandler(this.ImageSetToolStripMenuItem_Click);
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tssl_info});
            this.statusStrip1.Location = new System.Drawing.Point(0, 592);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(826, 22);
            this.statusStrip1.TabIndex = 5;
            this.statusStrip1.Text = "111111";
            // 
            // tssl_info
            // 
            this.tssl_info.Name = "tssl_info";
            this.tssl_info.Size = new System.Drawing.Size(0, 17);
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 1;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.Controls.Add(this.statusStrip1, 0, 2);
            this.tableLayoutPanel1.Controls.Add(this.axDCube1, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.ts_ToolBox, 0, 0);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 24);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 3;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 25F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 96.25407F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 3.745928F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(826, 614);
            this.tableLayoutPanel1.TabIndex = 6;
            // 
            // ts_ToolBox
            // 
            this.ts_ToolBox.BackColor = System.Drawing.SystemColors.Control;
            this.ts_ToolBox.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsb_Open,
            this.toolStripSeparator1,
            this.tsb_PrintPreview,
            this.toolStripSeparator2,
            this.tsb_Whirling,
            this.toolStripSeparator3,
            this.tsb_Export,
            this.toolStripSeparator5,
            this.tsb_Sort,
            this.toolStripSeparator6,
            this.tsb_ShowDataFields,
            this.toolStripSeparator4,
            this.showpic});
            this.ts_ToolBox.Location = new System.Drawing.Point(0, 0);
            this.ts_ToolBox.Name = "ts_ToolBox";
            this.ts_ToolBox.Size = new System.Drawing.Size(826, 25);
            this.ts_ToolBox.TabIndex = 6;
            this.ts_ToolBox.Text = "工具箱";
            // 
            // tsb_Open
            // 
            this.tsb_Open.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsb_Open.Image = ((System.Drawing.Image)(resources.GetObject("tsb_Open.Image")));
            this.tsb_Open.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsb_Open.Name = "tsb_Open";
            this.tsb_Open.Size = new System.Drawing.Size(23, 22);
            this.tsb_Open.ToolTipText = "打开透视表文件";
            this.tsb_Open.Click += new System.EventHandler(this.tsb_Open_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
            // 
            // tsb_PrintPreview
            // 
            this.tsb_PrintPreview.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsb_PrintPreview.Image = ((System.Drawing.Image)(resources.GetObject("tsb_PrintPreview.Image")));
            this.tsb_PrintPreview.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsb_PrintPreview.Name = "tsb_PrintPreview";
            this.tsb_PrintPreview.Size = new System.Drawing.Size(23, 22);
            this.tsb_PrintPreview.Text = "toolStripButton2";
            this.tsb_PrintPreview.ToolTipText = "打印预览";
            this.tsb_PrintPreview.Click += new System.EventHandler(this.tsb_PrintPreview_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(6, 25);
            // 
            // tsb_Whirling
            // 
            this.tsb_Whirling.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsb_Whirling.Image = ((System.Drawing.Image)(resources.GetObject("tsb_Whirling.Image")));
            this.tsb_Whirling.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsb_Whirling.Name = "tsb_Whirling";
            this.tsb_Whirling.Size = new System.Drawing.Size(23, 22);
            this.tsb_Whirling.Text = "toolStripButton2";
            this.tsb_Whirling.ToolTipText = "旋转坐标轴";
            this.tsb_Whirling.Click += new System.EventHandler(this.tsb_Whirling_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(6, 25);
            // 
            // tsb_Export
            // 
            this.tsb_Export.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsb_Export.Image = ((System.Drawing.Image)(resources.GetObject("tsb_Export.Image")));
            this.tsb_Export.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsb_Export.Name = "tsb_Export";
            this.tsb_Export.Size = new System.Drawing.Size(23, 22);
            this.tsb_Export.Text = "toolStripButton4";
            this.tsb_Export.ToolTipText = "导出统计数据";
            this.tsb_Export.Click += new System.EventHandler(this.tsb_Export_Click);
            // 
            // toolStripSeparator5
            // 
            this.toolStripSeparator5.Name = "toolStripSeparator5";
            this.toolStripSeparator5.Size = new System.Drawing.Size(6, 25);
            // 
            // tsb_Sort
            // 
            this.tsb_Sort.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsb_Sort.Image = ((System.Drawing.Image)(resources.GetObject("tsb_Sort.Image")));
            this.tsb_Sort.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsb_Sort.Name = "tsb_Sort";
            this.tsb_Sort.Size = new System.Drawing.Size(23, 22);
            this.tsb_Sort.ToolTipText = "数据排序";
            this.tsb_Sort.Click += new System.EventHandler(this.tsb_Sort_Click);
            // 
            // toolStripSeparator6
            // 
            this.toolStripSeparator6.Name = "toolStripSeparator6";
            this.toolStripSeparator6.Size = new System.Drawing.Size(6, 25);
            // 
            // tsb_ShowDataFields
            // 
            this.tsb_ShowDataFields.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsb_ShowDataFields.Image = ((System.Drawing.Image)(resources.GetObject("tsb_ShowDataFields.Image")));
            this.tsb_ShowDataFields.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsb_ShowDataFields.Name = "tsb_ShowDataFields";
            this.tsb_ShowDataFields.Size = new System.Drawing.Size(23, 22);
            this.tsb_ShowDataFields.ToolTipText = "选择数据显示列";
            this.tsb_ShowDataFields.Click += new System.EventHandler(this.tsb_ShowDataFields_Click);
            // 
            // toolStripSeparator4
            // 
            this.toolStripSeparator4.Name = "toolStripSeparator4";
            this.toolStripSeparator4.Size = new System.Drawing.Size(6, 25);
            // 
            // showpic
            // 
            this.showpic.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.showpic.Image = ((System.Drawing.Image)(resources.GetObject("showpic.Image")));
            this.showpic.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.showpic.Name = "showpic";
            this.showpic.Size = new System.Drawing.Size(23, 22);
            this.showpic.Text = "showpic";
            this.showpic.ToolTipText = "图片预览";
            this.showpic.Click += new System.EventHandler(this.showpic_Click);
            // 
            // myToolTip
            // 
            this.myToolTip.AutoSize = false;
            this.myToolTip.BorderColor = System.Drawing.Color.Black;
            this.myToolTip.OwnerDraw = true;
            this.myToolTip.Size = new System.Drawing.Size(500, 500);
            // 
            // DynamiCubeForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(6, 14);
            this.ClientSize = new System.Drawing.Size(826, 638);
            this.Controls.Add(this.tableLayoutPanel1);
            this.Controls.Add(this.menuStrip1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "DynamiCubeForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "数据透视表V2.0-示例软件有限公司";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.Load += new System.EventHandler(this.DynamiCubeForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.axDCube1)).EndInit();
            this.cms_RightMenu.ResumeLayout(false);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.ts_ToolBox.ResumeLayout(false);
            this.ts_ToolBox.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
