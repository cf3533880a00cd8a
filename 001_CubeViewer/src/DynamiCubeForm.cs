/*
 * Opens a pivot file and loads it into the axDCube1 control. A ".cub" file is handed straight to
 * the control. Any other file, after a ".cus" file is first extracted into the temp folder, is
 * read as a SQLite database: dimension rows become row, column and page fields, fact rows become
 * data fields, and the FetchData handler streams the rows of the stored query into the control
 * while the wait form shows progress. Static state is shared across the form: filePath feeds the
 * connection that GetDataReader opens lazily, and every query replaces the static reader that
 * CloseDB later closes. GetConfig must run before serverAddr or imageEnable are read, because
 * Load, the export button and the image menu all refresh them from the exe config. Mouse handlers
 * on the style column fetch a product image into an owner-drawn tooltip, while the toolbar
 * handlers open sort, export, field and preview dialogs.
 */
using AxDynamiCubeLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Aspose.Cells;
using System.Net.NetworkInformation;
using CubeViewer.util;

namespace CubeViewer
{
    public partial class DynamiCubeForm : Form
    {
        /// <summary>
        /// 点击区域：数据区
        /// </summary>
        private const int HIT_AREA_DATA = 3;
        /// <summary>
        /// 点击区域：列标题
        /// </summary>
        private const int HIT_AREA_COLHEADING = 2;
        /// <summary>
        /// 文件路径
        /// </summary>
        private static string filePath = null;
        /// <summary>
        /// 应用路径
        /// </summary>
        private static string _basePath = System.AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// 7z安装路径
        /// </summary>
        private static string _7zInstallPath = null;
        /// <summary>
        /// 临时目录
        /// </summary>
        private string tempPath = null;
        /// <summary>
        /// 数据库连接
        /// </summary>
        private static string connString = null;
        /// <summary>
        /// sqlite数据库连接
        /// </summary>
        static SQLiteConnection myCon = null;
        /// <summary>
        /// sqlite数据库命令
        /// </summary>
        static SQLiteCommand myCom = null;
        /// <summary>
        /// sqlite数据库读者
        /// </summary>
        static SQLiteDataReader reader = null;
        /// <summary>
        /// 等待进度条
        /// </summary>
        private static WaitForm waitForm;
        /// <summary>
        /// Filled from the first ad_cxtab row in Load. ad_cxtab_sql is the query FetchData runs,
        /// and the filter, owner and creation date only feed the status label or stay stored.
        /// </summary>
        private string ad_cxtab_filter = null,
            ad_cxtab_owner = null,
            ad_cxtab_creationdate = null,
            ad_cxtab_sql = null;
        /// <summary>
        /// Holds the group-footer expression built by getMeasureExpr for the calculated fact
        /// handled most recently; each such fact overwrites it.
        /// </summary>
        private string footerExpression;
        /// <summary>
        /// ad_cxtab_rowcnt is the expected row total, which sets the wait form's range and the
        /// progress step in FetchData. ad_cxtab_usr_sgrade is the user's grade; facts whose sgrade
        /// is above it are not added.
        /// </summary>
        private int ad_cxtab_rowcnt = 0,
            ad_cxtab_usr_sgrade = 0;
        /// <summary>
        /// 显示款式列的列名
        /// </summary>
        public static string style_columnID = null;
        /// <summary>
        /// 获取图片路径的列名
        /// </summary>
        public static string style_imageinfos = "M_PRODUCT.IMAGEURL";
        /// <summary>
        /// 服务器地址
        /// </summary>
        public static string serverAddr = null;
        /// <summary>
        /// 透视表名称
        /// </summary>
        public static string ad_cxtab_name = "";
        /// <summary>
        /// 图片宽
        /// </summary>
        public static int imageWidth;
        /// <summary>
        /// 图片高
        /// </summary>
        public static int imageHeight;
        /// <summary>
        /// 是否导出图片
        /// </summary>
        public static bool isExportImage = false;
        /// <summary>
        /// 是否获取缩略图
        /// </summary>
        public static string thum = "N";
        /// <summary>
        /// Shown on a right-click over a data cell or column heading. Its single item toggles the
        /// group footer of currentField.
        /// </summary>
        private ContextMenuStrip cms_RightMenu;
        private ToolStripMenuItem tsmi_ShowGroupFooter;
        /// <summary>
        /// Set by the MouseDown handler just before the context menu is shown. The menu item's
        /// Click handler reads it without a null check, so that handler depends on this order.
        /// </summary>
        private DynamiCubeLib.Field currentField;
        /// <summary>
        /// 所有的透视图字段信息
        /// </summary>
        public static IList<FieldInfo> fieldInfos = new List<FieldInfo>();
        /// <summary>
        /// 是否启用图片功能
        /// </summary>
        public static bool imageEnable = false;
        /// <summary>
        /// Toolbar button that collects the distinct style captions in the selected rows and opens
        /// the picture preview dialog.
        /// </summary>
        private ToolStripButton showpic;
        private ToolStripSeparator toolStripSeparator4;
        /// <summary>
        /// 图片查看是否有权限
        /// </summary>
        public static bool isJurisdiction = true;

        /// <summary>
        ///  是否是第一次使用时功能的图片功能（ 若是第一次使用时功能并且服务器访问不到则默认将图片功能禁用）
        /// </summary>
        public static bool isFirstCheckimg = true;

		/// <summary>
		/// 默认显示图片的字段名称
		/// </summary>
		private static readonly string DEFAULT_SHOWIMAGE_COL_NAME = "款色";
		/// <summary>
		/// 图片下载地址模板
		/// </summary>
		private static string url = "http://{0}/servlets/binserv/DownPdtimg?pdtno={1}&thum={2}&cl={3}";
		/// <summary>
		/// 获取哪种方式的url
		/// </summary>
		/// <param name="style"></param>
		/// <returns></returns>
		public static string GetUrl(string style)
		{
            // Fills template slots 0 to 3 with the server address, the style code, the thumbnail
            // flag and the image column. Because url is static, switching it to https in Load
            // lasts for the rest of the process.
            return string.Format(url,serverAddr, style, thum, style_imageinfos);
		}

		/// <summary>
		/// 加载配置参数
		/// </summary>
		public static void GetConfig()
        {
            // Reads four appSettings keys, which must all exist in the executable's config file.
            // Convert throws if the width or height is not an integer, or if imageEnable is not a
            // boolean text.
            System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

            string width = config.AppSettings.Settings["imageWidth"].Value;
            string height = config.AppSettings.Settings["imageHeight"].Value;
            string serverAddr = config.AppSettings.Settings["serverAddr"].Value;
            string imageEnable = config.AppSettings.Settings["imageEnable"].Value;
            imageWidth = Convert.ToInt32(width);
            imageHeight = Convert.ToInt32(height);
            // An empty setting is stored as null, so the null checks elsewhere treat it as "no
            // server configured".
            DynamiCubeForm.serverAddr = serverAddr == string.Empty ? null : serverAddr;
            DynamiCubeForm.imageEnable = Convert.ToBoolean(imageEnable);
        }
        /// <summary>
        /// 设置参数
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public static void SetConfig(string key, string value)
        {
            // Overwrites one existing key and saves the config file at once, so the next GetConfig
            // reads the new value back.
            System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings[key].Value = value;
            config.Save();
        }

        /// <summary>
        /// Only a single command-line argument is taken as the file to open. With no argument, or
        /// with several, Load asks the user for a file instead.
        /// </summary>
        public DynamiCubeForm(string[] args)
        {
            InitializeComponent();
            _7zInstallPath = _basePath + "\\7z\\7zr.exe";
            // Ends in a backslash so CheckFileFormat can append the extracted file name directly.
            tempPath = _basePath + "\\temp\\";
            if (args.Length == 1)
            {
                filePath = args[0];
            }
        }

        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                // CatchException sends UI-thread exceptions to Application_ThreadException.
                // Exceptions from other threads reach CurrentDomain_UnhandledException, and both
                // end in GetExceptionMsg.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                Application.ThreadException += new ThreadExceptionEventHandler(Application_ThreadException);
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
                Application.Run(new DynamiCubeForm(args));
            }
            catch (Exception ex)
            {
                // Catches exceptions that escape Application.Run itself, for example those thrown
                // while the form is being constructed.
                GetExceptionMsg(ex, ex.ToString());
            }
        }

        /// <summary>
        /// 重载数据
        /// </summary>
        public void ReloadCube()
        {
            // On OK it replaces filePath and re-runs the Load handler with null arguments, which
            // the handler never reads. Cancelling leaves the current cube untouched.
            OpenFileDialog choseFile = new OpenFileDialog();
            choseFile.Filter = "文件(*.cus;*.cub)|*.cus;*.cub";
            if (choseFile.ShowDialog() == DialogResult.OK)
            {
                filePath = choseFile.FileName;
                // Load deletes all fields and clears fieldInfos first, so a reload rebuilds the
                // cube from scratch.
                DynamiCubeForm_Load(null, null);
            }
        }

        /// <summary>
        /// 获取显示图片属性
        /// </summary>
        /// <returns></returns>
        private string GetCubShowImageColumnName()
        {
            // Falls back to the default column name when ad_cxtab_param has no 'cubimagecolname'
            // row, when its value is empty, or when it is the text "null" in any case; for example
            // "NULL" gives the default.
            reader = GetDataReader("select name,description,value from ad_cxtab_param where name='cubimagecolname'");
            string returnValue = DEFAULT_SHOWIMAGE_COL_NAME;
            if (reader.Read())
            {
                returnValue = reader["value"].ToString();
                if (string.IsNullOrEmpty(returnValue) || "null".Equals(returnValue, StringComparison.OrdinalIgnoreCase))
                {
                    returnValue = DEFAULT_SHOWIMAGE_COL_NAME;
                }
            }
            return returnValue;
        }
        /// <summary>
        /// 初始化信息
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DynamiCubeForm_Load(object sender, EventArgs e)
        {
            
            // Automatic refresh stays off while fields are being defined. It is turned back on
            // only after the explicit RefreshData at the end of this method.
            axDCube1.AutoDataRefresh = false;
            axDCube1.DCConnectType = DynamiCubeLib.DCConnectTypes.UserConnectType;
            DynamiCubeLib.Field field = null;
            axDCube1.Fields.DeleteAll();
            fieldInfos.Clear();
            // Loads the configured server address and image switch first; the file's 'serverurl'
            // parameter may then override the address.
            GetConfig();
            // With no file given, cancelling the dialog ends the whole process instead of showing
            // an empty form.
            if (filePath == null)
            {
                OpenFileDialog choseFile = new OpenFileDialog();
                choseFile.Filter = "文件(*.cus;*.cub)|*.cus;*.cub";
                if (choseFile.ShowDialog() == DialogResult.OK)
                {
                    filePath = choseFile.FileName;
                }
                else
                {
                    Environment.Exit(0);
                    return;
                }
            }
            //如果是.cub，打开则把已经整理好的数据传给axDcube
            if (Path.GetExtension(filePath).ToLower().Equals(".cub"))
            {
                // A .cub path goes straight to DataPath and the method returns. No wait form,
                // SQLite query, style-column lookup or image setup runs for it.
                axDCube1.DataPath=filePath;
                return;
            }

            // Closed either by FetchData once all rows are loaded or by the error branch when
            // ad_cxtab has no row.
            waitForm = new WaitForm(1, 100);
            waitForm.TopMost = true;
            waitForm.Show();
            //如果是.cus则首先删除临时的解压文件，再进行解压
            DeleteTemp();
            // For .cus the static filePath now points at the extracted file, and GetDataReader
            // builds its connection string from filePath. Any other extension is opened as a
            // database as it is.
            filePath = CheckFileFormat(filePath);

            // Checks sqlite_master first so that the 'serverurl' lookup runs only when the
            // ad_cxtab_param table exists.
            reader = DynamiCubeForm.GetDataReader(" select count(*) from sqlite_master where type='table' and name='ad_cxtab_param'");
            if (reader.Read())
            {
                if (Convert.ToInt32(reader[0].ToString()) != 0)
                {
                    reader = DynamiCubeForm.GetDataReader("select name,description,value from ad_cxtab_param where name='serverurl'");
                    if (reader.Read())
                    {
                        thum = "Y";
                        if (reader["value"].ToString().ToLower().IndexOf("http://") >= 0)
                        {
                            serverAddr = reader["value"].ToString().ToLower().Replace("http://", "");
                        }
                        else if (reader["value"].ToString().ToLower().IndexOf("https://") >= 0)
                        {
                            serverAddr = reader["value"].ToString().ToLower().Replace("https://", "");
                            url = url.Replace("http://", "https://");
                        }
                        else
                        {
                            serverAddr = null;
                            DynamiCubeForm.SetConfig("serverAddr", "");
                        }
                        // Persists the stripped address so that later GetConfig calls, made by
                        // export and the image settings, read the same value.
                        SetConfig("serverAddr", serverAddr);
                        
                    }
                    else
                    {

                        // Without a 'serverurl' row the stored address is cleared, so the next
                        // GetConfig yields null.
                        DynamiCubeForm.SetConfig("serverAddr", "");
                    }
                }
            }
            else
            {
                DynamiCubeForm.SetConfig("serverAddr", "");
            }
            // Only the first ad_cxtab row is used, read by column index. GetInt32 requires rowcnt
            // and usr_sgrade to be non-null integers.
            reader = DynamiCubeForm.GetDataReader("select piid, name, filter, owner, creationdate,rowcnt,usr_sgrade,sql from ad_cxtab");
            if (reader.Read())
            {
                DynamiCubeForm.ad_cxtab_name = reader[1].ToString();
                ad_cxtab_filter = reader[2].ToString();
                ad_cxtab_owner = reader[3].ToString();
                ad_cxtab_rowcnt = reader.GetInt32(5);
                ad_cxtab_usr_sgrade = reader.GetInt32(6);
                ad_cxtab_creationdate = reader[4].ToString();
                ad_cxtab_sql = reader[7].ToString();
            }
            else
            {
                // Closes the wait form and the connection, then stops with the form showing no
                // fields.
                waitForm.Close();
                CloseDB();
                MessageBox.Show("数据文件有误！", "系统提示！", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Gives the wait form its expected total before any rows arrive.
            waitForm.SetRowCount(ad_cxtab_rowcnt);
            //设置显示缩略图属性
            string imageColumnName = GetCubShowImageColumnName();

            // Dimensions with position 'V' become column fields, 'H' row fields and 'P' page
            // fields, each sorted by orderno. Every one gets the VarName "D" plus its id, for
            // example "D12".
            reader = DynamiCubeForm.GetDataReader("select id, description, position_, hidehtml  from ad_cxtab_dimension where position_='V' order by orderno asc");
            int count = 0;
            while (reader.Read())
            {
                count++;
                field = axDCube1.Fields.Add("D" + reader[0], reader[1].ToString(), DynamiCubeLib.OrientationConstants.xlColumnField);
                field.GroupFooterCaption = "合计";

                //开启合计项
                field.GroupFooterVisible = count < 2 ? true : false;
                #region 获取款式
                // A dimension whose caption equals the image column name becomes the style column.
                // The page-field loop runs later, so a match there replaces a match here.
                if (reader[1].ToString().Length > 0 && reader.GetString(1).Equals(imageColumnName))
                {
                    DynamiCubeForm.style_columnID = "D" + Convert.ToString(reader[0]);
                }
                if (reader[1].ToString().Length > 0)
                {
                    // A caption containing "IMGTABLE_" sets the image column with that prefix
                    // removed, for example "IMGTABLE_M_PRODUCT.IMG2" gives "M_PRODUCT.IMG2". An
                    // empty caption resets it to the default.
                    if (reader.GetString(1).IndexOf("IMGTABLE_") >= 0)
                    {
                        style_imageinfos = reader.GetString(1).Replace("IMGTABLE_", "");
                    }
                }
                else
                {
                    style_imageinfos = "M_PRODUCT.IMAGEURL";
                }
                #endregion

                // Records the id and caption of every dimension, across all three loops, in the
                // shared fieldInfos list.
                FieldInfo fieldinfo = new FieldInfo();
                fieldinfo.FieldID = "D" + reader[0];
                fieldinfo.FieldName = reader[1].ToString();
                DynamiCubeForm.fieldInfos.Add(fieldinfo);
            }

            // Row fields are added with footers hidden and are not checked for the style column.
            reader = DynamiCubeForm.GetDataReader("select id, description, position_, hidehtml  from ad_cxtab_dimension where position_='H' order by orderno asc");
            count = 0;
            while (reader.Read())
            {
                count++;
                field = axDCube1.Fields.Add("D" + reader[0], reader[1].ToString(), DynamiCubeLib.OrientationConstants.xlRowField);
                field.GroupFooterCaption = "合计";
                field.GroupFooterVisible = false;
                FieldInfo fieldinfo = new FieldInfo();
                fieldinfo.FieldID = "D" + reader[0];
                fieldinfo.FieldName = reader[1].ToString();
                DynamiCubeForm.fieldInfos.Add(fieldinfo);
            }

            // Page fields get the footer caption but their footer visibility is not set here.
            reader = DynamiCubeForm.GetDataReader("select id, description, position_, hidehtml  from ad_cxtab_dimension where position_='P' order by orderno asc");
            count = 0;
            while (reader.Read())
            {
                count++;
                field = axDCube1.Fields.Add("D" + reader[0], reader[1].ToString(), DynamiCubeLib.OrientationConstants.xlPageField);
                field.GroupFooterCaption = "合计";
                #region 获取款式
                if (reader[1].ToString().Length > 0 && reader.GetString(1).Equals(imageColumnName))
                {
                    DynamiCubeForm.style_columnID = "D" + Convert.ToString(reader[0]);
                }
                if (reader[1].ToString().Length > 0)
                {
                    if (reader.GetString(1).IndexOf("IMGTABLE_") >= 0)
                    {
                        style_imageinfos = reader.GetString(1).Replace("IMGTABLE_", "");
                    }
                }
                else
                {
                    style_imageinfos = "M_PRODUCT.IMAGEURL";
                }
                #endregion
                FieldInfo fieldinfo = new FieldInfo();
                fieldinfo.FieldID = "D" + reader[0];
                fieldinfo.FieldName = reader[1].ToString();
                DynamiCubeForm.fieldInfos.Add(fieldinfo);
            }

            //定义动态统计字段名称
            string footerVarName = null;
            //定义总计数据的统计方式
            DynamiCubeLib.AggregateFunctions footerFunction = DynamiCubeLib.AggregateFunctions.xlSum;

            // Reads every fact row with no isactive filter, unlike organizeFactPositions. Ordering
            // by orderno keeps the data fields in the same order as the query columns.
            reader = DynamiCubeForm.GetDataReader("select id, description, function_, userfact,valuename,valueformat,sgrade from ad_cxtab_fact  order by orderno asc");
            count = 0;
            int sgrade;
            while (reader.Read())
            {
                count++;
                // A null sgrade counts as 0, so the fact is shown whenever the user grade is 0 or
                // more.
                if (reader[6] is DBNull)
                { sgrade = 0; }
                else { sgrade = reader.GetInt32(6); }
                // Resets footerVarName for each visible fact, so "groupsum" only applies to a fact
                // whose own function is SUM.
                if (sgrade <= ad_cxtab_usr_sgrade)
                {  footerVarName = ""; }
                if (sgrade <= ad_cxtab_usr_sgrade)
                {
                    string varName;
                    string varAlias;
                    string numberFormat;
                    // valuename sets both the field name and the alias. Without it the alias is
                    // "M" plus the id. A userfact then replaces the name with "=" removed, and an
                    // empty name becomes "M" plus the id. Example: id 7 with both columns null
                    // gives name "M7" and alias "M7".
                    if (!(reader[4] is DBNull))
                    {
                        varName = reader.GetString(4);

                        varAlias = varName;
                    }
                    else
                    {
                        varName = ""; varAlias = "M" + reader.GetInt32(0);
                    }//if

                    if (!(reader[5] is DBNull))
                    {
                        numberFormat = reader.GetString(5);
                    }
                    else
                    {
                        numberFormat = "";
                    }

                    if (!(reader[3] is DBNull))
                    {
                        varName = reader.GetString(3).Replace("=", "");
                    }

                    if ("".Equals(varName))
                    {
                        varName = "M" + reader.GetInt32(0);
                    }
                    // Adds the data field with the resolved name and the fact's description as its
                    // caption.
                    field = axDCube1.Fields.Add(varName, reader.GetString(1), DynamiCubeLib.OrientationConstants.xlDataField);

                    if (!"".Equals(numberFormat))
                    {
                        field.NumberFormat = numberFormat;
                    }
                    // Maps the fact function to the control's aggregate, with VAR mapping to
                    // population variance. footerFunction is not reset between facts, so an
                    // unlisted function reuses the previous fact's aggregate (xlSum at first).
                    switch (reader.GetString(2))
                    {
                        case "COUNT": footerFunction = DynamiCubeLib.AggregateFunctions.xlCount; break;
                        case "AVG": footerFunction = DynamiCubeLib.AggregateFunctions.xlAverage; break;
                        case "MAX": footerFunction = DynamiCubeLib.AggregateFunctions.xlMax; break;
                        case "MIN": footerFunction = DynamiCubeLib.AggregateFunctions.xlMin; break;
                        case "SUM":
                            footerFunction = DynamiCubeLib.AggregateFunctions.xlSum;
                            footerVarName = "groupsum";
                            break;
                        case "STDEV": footerFunction = DynamiCubeLib.AggregateFunctions.xlStDev; break;
                        case "VAR": footerFunction = DynamiCubeLib.AggregateFunctions.xlVarP; break;

                    }
                    field.AggregateFunc = footerFunction;
                    if (!"".Equals(varAlias))
                    {
                        field.VarName = varAlias;
                    }
                    // Only a fact with a non-null userfact gets an expression footer. A non-empty
                    // userfact such as "=a/b" gives "groupsum(a)/groupsum(b)". An empty userfact
                    // on a SUM fact aliased "qty" gives "groupsum(qty)".
                    if (!(reader[3] is DBNull))
                    {
                        if (!"".Equals(reader.GetString(3)))
                        {
                            field.Calculated = true;
                            footerExpression = getMeasureExpr(reader.GetString(3), "groupsum");
                            // All dimensions are added before any fact, so this loop sets the
                            // footer expression for this alias on every row, column and page
                            // field.
                            for (int i = 0; i < axDCube1.Fields.Count(); i++)
                            {
                                DynamiCubeLib.Field f = axDCube1.Fields.Item(i);

                                if (f.Orientation != DynamiCubeLib.OrientationConstants.xlDataField)
                                {
                                    f.set_GroupFooterType(varAlias, DynamiCubeLib.GroupFooterTypes.xlGroupFooterExpression);
                                    f.set_GroupFooterExpression(varAlias, footerExpression);
                                }
                            }
                        }
                        else if (!"".Equals(footerVarName))
                        {
                            field.Calculated = true;
                            footerExpression = getMeasureExpr(varAlias, footerVarName);
                            for (int i = 0; i < axDCube1.Fields.Count(); i++)
                            {
                                DynamiCubeLib.Field f = axDCube1.Fields.Item(i);
                                if (f.Orientation != DynamiCubeLib.OrientationConstants.xlDataField)
                                {
                                    f.set_GroupFooterType(varAlias, DynamiCubeLib.GroupFooterTypes.xlGroupFooterExpression);
                                    f.set_GroupFooterExpression(varAlias, footerExpression);
                                }
                            }
                        }
                    }

                }
            }

            // Status text is built from the table name, owner and creation date read from
            // ad_cxtab.
            axDCube1.HeaderCaption = "【" + ad_cxtab_name + "】";
            tssl_info.Text = ad_cxtab_name + " " + ad_cxtab_owner + " 于 " + ad_cxtab_creationdate + " - 数据透视表 V1.2";
            // Progress starts at 25 before the rows are loaded; FetchData raises it from here.
            waitForm.SetProgress(25);
            // Refreshes once with every field defined, then turns automatic refresh back on.
            axDCube1.RefreshData();
            axDCube1.AutoDataRefresh = true;
            // If neither the column nor the page dimensions matched the image column name, the
            // user is asked to choose a style column in a modal dialog.
            if (style_columnID == null)
            {
                //如果打开时款列还是为null，则启动选择款列选择弹出框，让用户进行选择其他列作为款列
                ChooseStyle cs = new ChooseStyle();
                cs.ShowDialog();
            }
            // SetPic runs only when images are enabled in the config.
            if (imageEnable == true)
            {
                SetPic();
            }
        }
        /// <summary>
        /// 获取数据源
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void axDCube1_FetchData(object sender, EventArgs e)
        {
            // Runs the stored ad_cxtab_sql and passes each row to AddRow. Column i is paired with
            // field i, so the query's column order must match the order in which Load added the
            // fields.
            int rowsCount = 0;

            reader = DynamiCubeForm.GetDataReader(ad_cxtab_sql);
            int fieldLength = reader.FieldCount;
            object[] row = new object[fieldLength];
            while (reader.Read())
            {
                int i;

                for (i = 0; i < fieldLength; i++)
                {
                    // For a field whose VarName begins with neither "D" nor "M", a null or DBNull
                    // value (whose text is "") becomes 0. Example: a field "qty" with DBNull gets
                    // 0, while "D12" keeps DBNull.
                    row[i] = reader[i];
                    //if字段名不是D或者不是M，并且字段值为空，则给字段值赋0
                    if (axDCube1.Fields.Item(i).VarName.IndexOf("D", 0) != 0
                        && axDCube1.Fields.Item(i).VarName.IndexOf("M", 0) != 0)
                    {
                        if (reader[i] == null || reader[i].ToString() == "")
                        {
                            row[i] = 0;
                        }
                    }
                }
                axDCube1.AddRow(row);
                // A new array is created for each row, so no array object is shared between rows
                // passed to AddRow.
                row = new object[fieldLength];

                rowsCount++;

                // Adds one percent after every rowcnt/75 + 1 rows. For 7500 rows the step comes
                // every 101 rows, giving about 74 steps from 25, and the final value is then set
                // to 100.
                if (rowsCount > ad_cxtab_rowcnt / 75)
                {
                    rowsCount = 0;

                    waitForm.SetProgress(waitForm.GetProgress() + 1);

                }

            }//while of rowsGathering
            // Closes the reader, command and connection. The next GetDataReader call opens a fresh
            // connection on the current filePath.
            CloseDB();

            waitForm.SetProgress(100);
            waitForm.TopMost = false;
            waitForm.isSuccess = true;
            waitForm.Close();

        }
        /// <summary>
        /// 获取sqlite数据库读者
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public static SQLiteDataReader GetDataReader(string sql)
        {
            // Opens a connection only when none is open. A new filePath therefore takes effect
            // only after CloseDB has closed the previous connection. Each call creates a new
            // command on the shared connection.
            if (myCon == null || !myCon.State.Equals(ConnectionState.Open))
            {
                connString = "Data Source=" + filePath;
                myCon = new SQLiteConnection(connString);
                myCon.Open();
            }
            myCom = new SQLiteCommand(sql, myCon);
            return myCom.ExecuteReader();
        }
        private void CloseDB()
        {
            // Acts only if the last reader returned is still open; in that case it closes the
            // reader, disposes the command and closes the connection.
            if (reader != null)
            {
                if (!reader.IsClosed)
                {
                    reader.Close();
                    myCom.Dispose();
                    myCon.Close();
                }
            }
        }
        private void checkBox1_CheckedChanged(object sender, EventArgs e)
        {
            axDCube1.Refresh();
        }
        private void Excel2003ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Both menu exports turn on totals, formatted numbers, colours and merging of equal
            // rows and columns.
            Export2XLS(axDCube1, true, true, true, true);
        }
        private void Excel2007ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Export2XLSX(axDCube1, true, true, true, true);
        }

        /// <summary>
        /// Passes the options straight to the 2003 exporter without checking the server.
        /// </summary>
        public static void Export2XLS(AxDynamiCubeLib.AxDCube axDCube1, Boolean includeTotals, Boolean exportFormattedNumbers, Boolean includeColors, Boolean mergeSameRowsAndColumns)
        {
            Export.ExportToExcel2003(axDCube1,  includeTotals,  exportFormattedNumbers,  includeColors,  mergeSameRowsAndColumns); 
        }
        public static void Export2XLSX(AxDynamiCubeLib.AxDCube axDCube1, Boolean includeTotals, Boolean exportFormattedNumbers, Boolean includeColors, Boolean mergeSameRowsAndColumns)
        {
            // The address is "host" or "host:port", and the port defaults to 80, so "host:8080" is
            // checked on port 8080. int.Parse throws on a port that is not numeric.
            if (serverAddr != null)
            {
                string[] ipPortArray = serverAddr.Split(':');
                if (!InternetUtil.IsHostAlive(ipPortArray[0], ipPortArray.Length > 1 ? int.Parse(ipPortArray[1]) : 80, 1000))
                {
                    if (MessageBox.Show("您启用了导出图片功能，但是当前网络无法连接到服务器，是否继续导出？", "系统提示！", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    {
                        // Answering Yes clears the static address, so exporting goes on. Image
                        // clicks then open the settings dialog until a later GetConfig restores
                        // the address. Answering No abandons the export.
                        serverAddr = null;
                    }
                    else
                    {
                        return;
                    }
                }
            }
           
            Export.ExportToExcel2007(axDCube1,  includeTotals,  exportFormattedNumbers,  includeColors,  mergeSameRowsAndColumns);
            
        }

        private void 退出ToolStripMenuItem_Click(object sender, EventArgs e)
        {
           
            // Ends the process at once rather than closing the form.
            Environment.Exit(0);
        }
        private void printToolStripMenuItem_Click(object sender, EventArgs e)
        {
            
            axDCube1.PrintPreview();
           
        }

        private void axDCube1_MouseMoveEvent(object sender, AxDynamiCubeLib.IDCubeEvents_MouseMoveEvent e)
        {

            // Each move clears the tooltip's click flag, which MouseUp sets again.
            CustomToolTipDemo.CustomizedToolTip.isClick = false;
            DynamiCubeLib.HitRecord hitResult = axDCube1.CalcHit();      // 计算当前鼠标移动点击中的页面区域
            // The hand cursor appears only over a data cell of the style column while images are
            // enabled; every other position gets the default cursor.
            if (hitResult.Area == HIT_AREA_DATA)
            {
                if (hitResult.Field != null)
                {
                    if (hitResult.Field.VarName.Equals(DynamiCubeForm.style_columnID))
                    {
                        if (DynamiCubeForm.imageEnable)
                        {
                            axDCube1.MousePointer = DynamiCubeLib.MousePointerConstants.xlMousePointerHandPoint;
                            return;
                        }
                    }
                }
            }
            axDCube1.MousePointer = DynamiCubeLib.MousePointerConstants.xlMousePointerDefault;
        }
        private void axDCube1_MouseUpEvent(object sender, AxDynamiCubeLib.IDCubeEvents_MouseUpEvent e)
        {
            // Sets the shared click flag before any check, so the flag is true after every mouse
            // release, even outside the style column.
            CustomToolTipDemo.CustomizedToolTip.isClick = true;
            DynamiCubeLib.HitRecord hitResult = axDCube1.CalcHit();      // 计算当前鼠标移动点击中的页面区域

            if (hitResult.Area == HIT_AREA_DATA)
            {
                if (hitResult.Field != null)
                {
                    if (hitResult.Field.VarName.Equals(DynamiCubeForm.style_columnID))
                    {
                        if (imageEnable == true)
                        {
                            // With no server address, a click opens the image settings dialog
                            // instead of fetching an image.
                            if (serverAddr == null)
                            {
                                ImageSet imageSet = new ImageSet(serverAddr, axDCube1);
                                imageSet.ShowDialog();
                                return;
                            }
                            // The host and port are checked on every click, in the same way as
                            // Export2XLSX, before any image is requested.
                            string[] ipPortArray = serverAddr.Split(':');
                            if (!InternetUtil.IsHostAlive(ipPortArray[0], ipPortArray.Length > 1 ? int.Parse(ipPortArray[1]) : 80, 1000))
                            {
                                MessageBox.Show("无法连接到服务器，请检查服务器地址设置和网络设置！", "系统提示！", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                                return;

                            }
                            // Permission is checked again on every click. The result is stored in
                            // the static flag, which showpic_Click also overwrites.
                            isJurisdiction = PublicClass.Getimagelookkey(serverAddr, ad_cxtab_name);
                            if (!isJurisdiction)
                            {
                                axDCube1.Tag = null;
                                myToolTip.Size = new System.Drawing.Size(150, 20);
                                myToolTip.SetToolTip(axDCube1, "没有权限不能查看图片！");
                                return;
                            }
                            DynamiCubeLib.Field styleField = axDCube1.RowFields.ItemByVarName(style_columnID);
                            // Heading indexes start at 1 while field positions start at 0, so the
                            // style value sits at Position + 1 of the clicked row.
                            DynamiCubeLib.IDataItem data = (DynamiCubeLib.IDataItem)axDCube1.get_RowHeading(hitResult.Row, styleField.Position + 1);

                            Image img = null;
                            // A failed download is reported to the user, and img stays null, so
                            // the cell is treated as having no image.
                            try
                            {
                                img = ImageUtil.ReturnPhoto(DynamiCubeForm.GetUrl(data.Caption));
                            }
                            catch (Exception ex) { MessageBox.Show(ex.Message); }

                            if (img != null)
                            {
                                myToolTip.ReshowDelay = 1;
                                myToolTip.ShowAlways = false;
                                myToolTip.Size = new System.Drawing.Size(imageWidth, imageHeight);
                                // The image is passed through axDCube1.Tag, and every failure path
                                // sets Tag to null so an earlier image does not stay attached.
                                axDCube1.Tag = img;
                                myToolTip.SetToolTip(axDCube1, data.Caption);
                            }
                            else
                            {
                                axDCube1.Tag = null;
                                myToolTip.Size = new System.Drawing.Size(100, 20);
                                myToolTip.SetToolTip(axDCube1, "该款无图片或者服务器地址设置不正确！");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Re-encodes an image file as JPEG into memory. After Save the stream position is at its
        /// end, so a reader must rewind it first.
        /// </summary>
        private System.IO.MemoryStream GetImgStream(string strFileName)
        {
            System.Drawing.Image image = System.Drawing.Image.FromFile(strFileName);
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            image.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
            return ms;
        }
        /// <summary>
        /// 删除临时文件
        /// </summary>
        public void DeleteTemp()
        {
            // Deletes only the files directly under the base "temp" folder and ignores any it
            // cannot delete. GetFiles throws if the folder does not exist.
            DirectoryInfo di = new DirectoryInfo(System.AppDomain.CurrentDomain.BaseDirectory + "temp");
            FileInfo[] fi = di.GetFiles();
            foreach (FileInfo f in fi)
            {
                try
                {
                    f.Delete();
                }
                catch (Exception)
                {
                }

            }
        }
        /// <summary>
        /// Reorders the data fields to follow orderno, using only active facts within the user
        /// grade and numbering positions from 0. Example: visible facts 3 and 5 without valuename
        /// get "M3" at 0 and "M5" at 1. Names come from valuename or "M" plus the id, which is the
        /// alias Load assigned as VarName.
        /// </summary>
        private void organizeFactPositions()
        {
            string varName;
            int position = 0,sgrade;
            reader = DynamiCubeForm.GetDataReader("select id, description, function_, userfact,valuename,valueformat,sgrade from ad_cxtab_fact where isactive='Y' order by orderno asc");
            while (reader.Read())
            {
                if (!(reader[6] is DBNull))
                { sgrade = int.Parse(reader[6].ToString()); }//if
                else { sgrade = 0; }
                if (sgrade <= ad_cxtab_usr_sgrade)
                {
                    if (!(reader[4] is DBNull))
                    {
                        if (reader[4].ToString() != "")
                        {
                            varName = reader[4].ToString();
                        }
                        else
                        {
                            varName = "M" + reader[0].ToString();
                        }
                    }//if
                    else
                    {
                        varName = "M" + reader[0].ToString();
                    }

                    axDCube1.DataFields.ItemByVarName(varName).Position = (short)position;
                    position++;
                }
            }
            axDCube1.Refresh();
        }
        /// <summary>
        /// Wraps every non-numeric word of a measure expression in method(...), after dropping one
        /// leading "=". The input must not be empty after Trim, or Substring(0, 1) throws. Example
        /// with method "groupsum": "=a+b*2" becomes "groupsum(a)+groupsum(b)*2". The 2 parses as an
        /// int and stays as it is.
        /// </summary>
        private string getMeasureExpr(string s, string method)
        {
            s = s.Trim();
            if (s.Substring(0, 1) == "=")
            {
                s = s.Substring(1);
            }
            // \w+ also matches digits and underscores inside words, so "x_1*0.5" becomes
            // "groupsum(x_1)*0.5". Here "0" and "5" each parse as integers and are kept.
            Regex r = new Regex(@"(\w+)", (RegexOptions.IgnoreCase));
            int number;
            // Each word is wrapped once, where it stands.
            return r.Replace(s, m => int.TryParse(m.Value, out number) ? m.Value : method + "(" + m.Value + ")");
        }
        /// <summary>
        /// 检查文件格式
        /// </summary>
        /// <param name="file">文件</param>
        /// <returns></returns>
        private string CheckFileFormat(string file)
        {
            // A ".cus" extension, in any case, is extracted into tempPath, and the returned name
            // is joined to that folder. Any other file is used where it is.
            FileInfo f = new FileInfo(file);
            string newfile;
            if (f.Extension.ToLower() == ".cus")
            {
                newfile = tempPath + CompressUtil.UnCompress(file, tempPath);
            }
            else
            {
                newfile = file;
            }
            return newfile;

        }
        /// <summary>
        /// 设置进度值
        /// </summary>
        /// <param name="rate"></param>
        public static void setProess(int rate)
        {
            // Relies on the static waitForm, which exists only after Load has reached the database
            // path at least once.
            waitForm.SetProgress(rate);
        }

        /// <summary>
        /// 图片功能ToolStripMenuItem设置点击事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ImageSetToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Reloads the address from the config first, which also restores one that the Excel
            // 2007 export had cleared.
            GetConfig();
            ImageSet imageSet = new ImageSet(serverAddr, axDCube1);
            imageSet.ShowDialog();
        }

        /// <summary>
        /// 监听异常信息，并提示给用户
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            // e.ToString() is only used when the exception is null. For event arguments it gives
            // just the type name.
            GetExceptionMsg(e.Exception, e.ToString());
        }
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject might not be an Exception. In that case the cast gives null and the
            // fallback text is shown.
            GetExceptionMsg(e.ExceptionObject as Exception, e.ToString());
        }

        //添加异常处理触发方法
        static void GetExceptionMsg(Exception ex, string backStr)
        {
            // Builds a report with the time, exception type, message and stack trace and shows it
            // in a message box; nothing is written to a file.
            StringBuilder message = new StringBuilder();
            message.AppendLine("紧急异常：");
            message.AppendLine("****************************异常文本****************************");
            message.AppendLine("【出现时间】：" + DateTime.Now.ToString());
            if (ex != null)
            {
                message.AppendLine("【异常类型】：" + ex.GetType().Name);
                message.AppendLine("【异常信息】：" + ex.Message);
                message.AppendLine("【堆栈调用】：" + ex.StackTrace);
            }
            else
            {
                message.AppendLine("【未处理异常】：" + backStr);
            }
            message.AppendLine("***************************************************************");

            MessageBox.Show("出错了：" + message.ToString());
        }
        private void tsb_PrintPreview_Click(object sender, EventArgs e)
        {
            // The toolbar button shares the menu's print-preview handler.
            printToolStripMenuItem_Click(sender, e);
        }

        /// <summary>
        /// Swaps row and column fields, leaving page and data fields where they are. Automatic
        /// refresh is off during the swap, so the single Refresh afterwards redraws the result.
        /// </summary>
        private void tsb_Whirling_Click(object sender, EventArgs e)
        {
            DynamiCubeLib.Field f;
            axDCube1.AutoDataRefresh = false;
            for (int i = 0; i <= axDCube1.Fields.Count() - 1; i++)
            {
                f = axDCube1.Fields.Item(i);
                if (f.Orientation == DynamiCubeLib.OrientationConstants.xlRowField)
                {
                    f.Orientation = DynamiCubeLib.OrientationConstants.xlColumnField;
                }
                else
                {
                    if (f.Orientation == DynamiCubeLib.OrientationConstants.xlColumnField)
                    {
                        f.Orientation = DynamiCubeLib.OrientationConstants.xlRowField;
                    }
                }
            }
            axDCube1.Refresh();
            axDCube1.AutoDataRefresh = true;
        }
      
        private void tsb_Sort_Click(object sender, EventArgs e)
        {
            
            // The sort, field-choice and export dialogs all receive this form's cube control and
            // are shown modally.
            SortForm sf= new SortForm(axDCube1);
            sf.ShowDialog();
        }
       

        private void tsb_ShowDataFields_Click(object sender, EventArgs e)
        {
            ShowDataFields sdf = new ShowDataFields(axDCube1);
            sdf.ShowDialog();
           
        }

        private void tsb_Export_Click(object sender, EventArgs e)
        {
            // The address is reread from the config before it is passed to the export dialog.
            GetConfig();
            ExportForm ef = new ExportForm(axDCube1,serverAddr );
            ef.ShowDialog();
        }

        private void tsb_Open_Click(object sender, EventArgs e)
        {
            ReloadCube();
        }

        private void tsmi_ShowGroupFooter_Click(object sender, EventArgs e)
        {
            // Toggles the footer of the field captured by the last right-click.
            currentField.GroupFooterVisible =!currentField.GroupFooterVisible;
        }

        private void axDCube1_MouseDownEvent(object sender, IDCubeEvents_MouseDownEvent e)
        {
            DynamiCubeLib.HitRecord hitResult = axDCube1.CalcHit();      // 计算当前鼠标移动点击中的页面区域
            // Right-button code that the event's button value is compared against; both are short,
            // so Equals compares them by value.
            short rightMouse = 2;
            if ((hitResult.Area == HIT_AREA_DATA) || (hitResult.Area == HIT_AREA_COLHEADING))
            {
                if (e.button.Equals(rightMouse))
                {
                    currentField = hitResult.Field;
                    if (currentField == null)
                    {
                        return;
                    }
                    else
                    {
                        // The menu opens at the event's coordinates on the control, and its check
                        // mark follows the field's current footer state.
                        cms_RightMenu.Show(axDCube1, e.x, e.y);
                        tsmi_ShowGroupFooter.Checked = currentField.GroupFooterVisible;
                    }
                }
            }
        }

        private void showpic_Click(object sender, EventArgs e)
        {
            ArrayList styles = new ArrayList();
            int start = axDCube1.SelStartRow;
            int end = axDCube1.SelEndRow;
            // Checks run in order: server address, then viewing permission, then that a style
            // column exists. The first failure shows a message and stops.
            if (string.IsNullOrEmpty(serverAddr) || serverAddr == null)
            {
                MessageBox.Show("没有设置服务器地址，无法使用图片预览!");
                return;
            }
            isJurisdiction = PublicClass.Getimagelookkey(serverAddr, ad_cxtab_name);
            if (!isJurisdiction)
            { MessageBox.Show("没有查看图片权限，无法使用图片预览!"); return; }
            if (style_columnID == null)
            {
                MessageBox.Show("没有款号列，无法使用图片预览!");
                return;
            }
            DynamiCubeLib.Field styleField = axDCube1.RowFields.ItemByVarName(style_columnID);
            if (styleField!=null)
            {
                // Walks the selection from start row to end row inclusive, keeping the first
                // appearance of each style. For example, captions A, B, A give [A, B].
                for (int i = start; i <= end; i++)
                {
                    DynamiCubeLib.IDataItem data = (DynamiCubeLib.IDataItem)axDCube1.get_RowHeading(i, styleField.Position + 1);
                    if (styles.IndexOf(data.Caption) < 0)
                    {
                        styles.Add(data.Caption);
                    }
                }
                ShowPic sp = new ShowPic(axDCube1, styles);
                sp.ShowDialog();
            }
            else
            {
                MessageBox.Show("没有款号列，无法使用图片预览!");
            }
             
        }

        private void axDCube1_FetchAttributes(object sender, AxDynamiCubeLib.IDCubeEvents_FetchAttributesEvent e)
        {
            #region "小计--汇总 样式"
            // Cells whose DataFieldIndex is below 0 get the subtotal colours. Other cells get them
            // when any heading of their row reads "合计", the footer caption Load gives every
            // dimension field.
            if (e.cellAttrib.DataFieldIndex < 0)
            {
                e.cellAttrib.BackColor = 9109504;      //小计的背景为深蓝色
                e.cellAttrib.ForeColor = 16777215;     // 小计的的字体为白色
            }
            else
            {
                for (int i = 1; i <= axDCube1.GetRowDepth(e.cellAttrib.Row); i++)
                {
                    object heading = axDCube1.get_RowHeading(e.cellAttrib.Row, i);
                    // A heading is either a plain string or an IDataItem, whose Caption is used.
                    String value = (heading is String ? heading as String : ((DynamiCubeLib.IDataItem)heading).Caption);
                    if (value == "合计")
                    {
                        e.cellAttrib.BackColor = 9109504;      //小计的背景为深蓝色
                        e.cellAttrib.ForeColor = 16777215;     // 小计的的字体为白色
                    }
                }
            }
            #endregion
        }

       
        
    }
}
