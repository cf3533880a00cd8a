/*
 * Order-entry page for one style: a style header, a colour-by-size quantity grid, quick-entry
 * buttons and ratio packs, with each key press saved straight to the database. On every request
 * OnInit calls AddColumn, which fills clrs, sizes and skus and builds the columns on grid1 or
 * grid2; ShowData then fills that grid, so AddColumn must run first. Key presses go through
 * btNum_Click, which edits a single cell or, on the colour column, a whole row scaled by the
 * selected ratio. txChange is set to "1" whenever data changes, and the cancel button's script
 * reads it.
 */
using System;
using System.Data;
using System.Collections.Generic;
using FineUI;
using Normetro.Frame.Common;

namespace Normetro.Frame.WebUI
{
    public class OrdEdit : PageBase
    {
        protected Label lbImage;
        protected Label lbStyleName;
        protected Label lbNo;
        protected Label lbStyle;
        protected Label lbFPrice;
        protected Label lbDPrice;
        protected Label lbType;
        protected Label lbData;
        protected Label lbQty;
        protected Label lbAmt;
        protected ToolbarText lbMsg;
        protected Button btCancel;
        protected Button btSave;
        protected Button btFavor;
        protected Button btUnFavor;
        protected Button btClear;
        protected Grid grid;
        protected Grid grid1;
        protected Grid grid2;
        protected Panel plGrid;
        protected Panel plOften;
        protected HiddenField txChange;
        protected DropDownList ddlRatio;

        /// <summary>
        /// Colour ID to name, filled by AddColumn in Clr order; ShowData creates one grid row per
        /// entry.
        /// </summary>
        Dictionary<int, string> clrs;
        /// <summary>
        /// Size ID to name in SizeCol, SizeName order; a size's position in this order is the n in
        /// Qty_n, QtyCan_n and TemplateQtyn.
        /// </summary>
        Dictionary<int, string> sizes;
        /// <summary>
        /// Maps each "clrId,sizeId" key to its SKU ID; ShowData goes back from SKU ID to key with
        /// GetKey.
        /// </summary>
        FixedList skus;

        /// <summary>
        /// When the session has no user, registers a script that alerts a timeout and sends the
        /// parent window to the OrdLogin page, then reports false.
        /// </summary>
        protected override bool IsLogin()
        {
            if (User == null)
            {
                RegScript("alert('超时');window.parent.location.href='/" + UIFunc.AppPath + "/WebOrder/OrdLogin.aspx';");
                return false;
            }
            else
                return true;
        }

        public override void OnLoad()
        {
            if (!IsPostBack)
            {
                // 按钮初始化
                btCancel.ConfirmText = "是否关闭该窗口？";
                // With system variable 4071 set to "1", the cancel script closes a browser window
                // and also calls window.opener.editClose() when txChange is "1". Otherwise it
                // hides the FineUI active window, using the postback reference when txChange is
                // "1" and the plain hide reference when it is not.
                if (GetSysVar(4071) == "1")
                    btCancel.OnClientClick = string.Format("if(F('{0}').getValue()=='1') {{ {1} }} else {{ {2} }};",
                        txChange.ClientID, "if(window.opener) { window.opener.editClose(); window.close(); } ", "window.close();");
                else
                    btCancel.OnClientClick = string.Format("if(F('{0}').getValue()=='1') {{ {1} }} else {{ {2} }};",
                        txChange.ClientID, ActiveWindow.GetHidePostBackReference(), ActiveWindow.GetHideReference());
                btCancel.IconUrl = GetIcon("Close.ico");
                btSave.IconUrl = GetIcon("Save.ico");
                btFavor.IconUrl = GetIcon("File.ico");
                btUnFavor.IconUrl = GetIcon("delete.ico");
                btClear.IconUrl = GetIcon("revert.ico");
                // 显示明细数据
                ShowData();
            }
        }

        /// <summary>
        /// Runs on every request, postbacks included, so grid, clrs, sizes and skus are set before
        /// ShowData or any click handler uses them.
        /// </summary>
        public override void OnInit()
        {
            base.OnInit();
            AddColumn();
            // Clears the status text each request, so a message from an earlier action does not
            // linger.
            lbMsg.Text = "";
        }

        /// <summary>
        /// 显示数据
        /// </summary>
        private void ShowData()
        {
            // 款式主栏
            var ds = DB.ExecuteTransMT("DefOrder_GetEditPage", 4, Query, BespeakId);
            // Table 0 holds the style header and must have a row; table 1 holds SKU ID, ordered
            // and available quantities, table 2 quick-entry captions, and table 3 ratio pack text
            // and value.
            var row = ds.Tables[0].Rows[0];
            // Exactly one of the favourite and unfavourite buttons is visible, following IsFavor.
            btFavor.Hidden = Func.ConvertFlg(row["IsFavor"]);
            btUnFavor.Hidden = !btFavor.Hidden;
            lbImage.Text = string.Format("<div style=\"width:400px;height:400px;text-align:center;\"><img src='../Server/{0}' onload=\"DrawImage(this,400)\" />", row["Image1_Path"]);
            lbStyleName.Text = row["StyleName"].ToString();
            lbNo.Text = row["No"].ToString();
            lbStyle.Text = row["Style"].ToString();
            lbFPrice.Text = row["FPrice"].ToString();
            lbDPrice.Text = row["DPrice"].ToString();
            lbData.Text = row["Data"].ToString();
            lbQty.Text = row["Qty"].ToString();
            lbAmt.Text = row["Amt"].ToString();
            // 自订购物
            int i = 0;
            // Each row reveals the next Button in plOften in order, so plOften must hold at least
            // as many Button items as there are rows.
            foreach (DataRow row1 in ds.Tables[2].Rows)
            {
                Button bt = (Button)plOften.Items[i++];
                bt.Text = row1[0].ToString();
                bt.Hidden = false;
            }
            ddlRatio.Items.Clear();
            foreach (DataRow row1 in ds.Tables[3].Rows)
                ddlRatio.Items.Add(row1[0].ToString(), row1[1].ToString());
            ddlRatio.SelectedIndex = 0;
            // 明细数据
            var dt = new DataTable();
            dt.Columns.Add("ClrId", typeof(int));
            dt.Columns.Add("ClrName", typeof(string));
            // One column pair per size; with three sizes the table is ClrId, ClrName, Qty_0,
            // QtyCan_0, Qty_1, QtyCan_1, Qty_2, QtyCan_2, QtySum.
            for (i = 0; i < sizes.Count; i++)
            {
                dt.Columns.Add("Qty_" + i, typeof(string));
                dt.Columns.Add("QtyCan_" + i, typeof(string));
            }
            dt.Columns.Add("QtySum", typeof(int));
            // One row per colour, in clrs order, before any quantities are placed.
            foreach (int key in clrs.Keys)
                dt.Rows.Add(key, clrs[key]);
            foreach (DataRow row1 in ds.Tables[1].Rows)
            {
                object skuId = Func.ConvertInt(row1[0]);
                int qty = Func.ConvertInt(row1[1]);
                int can = Func.ConvertInt(row1[2]);
                // Turns the SKU ID back into the key AddColumn stored; clrsize[0] is the colour ID
                // and clrsize[1] the size ID.
                string[] clrsize = skus.GetKey(skuId).ToString().Split(',');

                // SKUs with neither an ordered nor an available quantity leave their cells blank.
                if (qty != 0 || can != 0)
                {
                    // 查颜色尺寸定位
                    int index = 0;
                    // Finds the size's position in sizes; for sizes 31, 32, 35 and a SKU of size
                    // 35 the index is 2, so the values go to Qty_2 and QtyCan_2.
                    foreach (int size in sizes.Keys)
                    {
                        if (size == Func.ConvertInt(clrsize[1]))
                            break;
                        index++;
                    }
                    // 查找颜色
                    var clrRows = dt.Select("ClrId=" + clrsize[0]);
                    // Values are placed only when exactly one row matches the colour.
                    if (clrRows.Length == 1)
                    {
                        clrRows[0]["Qty_" + index] = qty;
                        clrRows[0]["QtyCan_" + index] = can;
                    }
                }
            }
            // Row totals add only the Qty_n columns; a total of 0 leaves QtySum empty, so the cell
            // shows blank.
            foreach (DataRow row1 in dt.Rows)
            {
                int sum = 0;
                for (i = 0; i < sizes.Count; i++)
                    sum += Func.ConvertInt(row1["Qty_" + i]);
                if (sum != 0)
                    row1["QtySum"] = sum;
            }
            grid.DataSource = dt;
            grid.DataBind();
        }

        /// <summary>
        /// 配码及列信息
        /// </summary>
        private void AddColumn()
        {
            var ds = DB.ExecuteDataSet("DefOrder_ClrSize", Query);
            clrs = new Dictionary<int, string>();
            sizes = new Dictionary<int, string>();
            skus = new FixedList();
            // Sorted by Clr so clrs fills in display order; every row also registers its SKU, and
            // for a colour seen more than once the first ClrName is kept.
            foreach (DataRow row in ds.Tables[0].Select("", "Clr"))
            {
                int clrId = Func.ConvertInt(row["ClrId"]);
                int size = Func.ConvertInt(row["SizeId"]);
                if (!clrs.ContainsKey(clrId))
                    clrs.Add(clrId, Func.ConvertStr(row["ClrName"]));
                skus.Add(clrId + "," + size, Func.ConvertInt(row["ID"]));
            }
            // A second pass sorted by SizeCol then SizeName fixes the size column order; a size
            // already seen is skipped.
            foreach (DataRow row in ds.Tables[0].Select("", "SizeCol,SizeName"))
            {
                int size = Func.ConvertInt(row["SizeId"]);
                if (!sizes.ContainsKey(size))
                    sizes.Add(size, Func.ConvertStr(row["SizeName"]));
            }
            // More than five sizes switches to grid2; from here on grid refers to the chosen grid,
            // and every column below is added to it.
            grid = sizes.Count > 5 ? grid2 : grid1;
            // 颜色
            BoundField col = new BoundField();
            col.HeaderText = "颜色";
            col.DataField = "ClrName";
            col.Width = Func.ConvertInt(GetSysArr(2010)[0]) + 25;
            grid.Columns.Add(col);
            // 尺码
            int index = 0;
            int width = Func.ConvertInt(GetSysArr(2010)[2]) + 15;
            foreach (int key in sizes.Keys)
            {
                TemplateField tcol;
                tcol = new TemplateField();
                tcol.TextAlign = FineUI.TextAlign.Right;
                tcol.HeaderText = sizes[key];
                tcol.Width = width;
                // Each size column takes its item template from TemplateQty0, TemplateQty1 and so
                // on by position, so such a type has to exist for every size index.
                tcol.ItemTemplate = (System.Web.UI.ITemplate)CreateInstance(Type.GetType("Normetro.Frame.WebUI.TemplateQty" + (index++)));
                grid.Columns.Add(tcol);
            }
            // 小记
            col = new BoundField();
            col.HeaderText = "小计";
            col.DataField = "QtySum";
            col.Width = Func.ConvertInt(GetSysArr(2010)[2]) + 25;
            col.TextAlign = FineUI.TextAlign.Right;
            grid.Columns.Add(col);
        }

        #region 工具栏事件
        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void btSave_Click(object sender, EventArgs e)
        {
            // Quantities are written to the database on each key press in btNum_Click, so saving
            // only reloads the data and marks the page changed.
            try
            {
                DoRefresh();
                ShowMsg("保存本款订货成功。");
            }
            catch (Exception ex)
            {
                ShowMsg("保存本款订货失败：" + ex.Message);
            }
        }

        /// <summary>
        /// 收藏
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void btFavor_Click(object sender, EventArgs e)
        {
            // Serves both btFavor and btUnFavor: clicking btFavor stores 1 and hides btFavor, and
            // clicking btUnFavor stores 0 and shows btFavor again.
            bool favor = sender == btFavor;
            try
            {
                DB.ExecuteNonQuery("DefOrder_Favor", Query, User.StoreId, favor ? 1 : 0);
                btFavor.Hidden = favor;
                btUnFavor.Hidden = !btFavor.Hidden;
                txChange.Text = "1";
                ShowMsg((favor ? "" : "取消") + "收藏本款成功。");
            }
            catch (Exception ex)
            {
                ShowMsg((favor ? "" : "取消") + "收藏本款失败：" + ex.Message);
            }
        }

        /// <summary>
        /// 清空款式
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void btClear_Click(object sender, EventArgs e)
        {
            try
            {
                // Clears this style's quantities for the current BespeakId, then reloads the grid.
                DB.ExecuteNonQuery("DefOrder_Clear", Query, BespeakId);
                DoRefresh();
                ShowMsg("清空本款订货成功。");
            }
            catch (Exception ex)
            {
                ShowMsg("清空本款订货失败：" + ex.Message);
            }
        }

        /// <summary>
        /// 刷新
        /// </summary>
        public void DoRefresh()
        {
            // Marks the page changed so the cancel button's script takes its changed branch.
            txChange.Text = "1";
            ShowData();
        }
        #endregion

        #region 输入事件
        /// <summary>
        /// 各种按钮处理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void btOften_Click(object sender, EventArgs e)
        {
            // A quick-entry button passes its caption as the key, and that caption replaces the
            // cell value instead of being appended.
            try { btNum_Click(((Button)sender).Text, true); }
            catch (Exception ex) { ShowWarning(ex); }
        }
        /// <summary>
        /// 各种按钮处理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void btNum_Click(object sender, EventArgs e)
        {
            // The button ID after its first six characters is the key, so an ID of the form
            // btNum_X yields X, such as a digit, Zero or Back.
            try { btNum_Click(((Button)sender).ID.Substring(6),false); }
            catch (Exception ex) { ShowWarning(ex); }
        }

        private bool btNum_Click(string key, bool isOften)
        {
            // Uses whichever grid has a selected cell; if grid1 has none, grid2 is tried.
            grid = grid1.SelectedCell == null ? grid2 : grid1;
            int[] cell = grid.SelectedCell;
            // A missing selection or a negative index stops with a warning, and ShowWarning's
            // return value becomes the result.
            if (cell == null || cell[0] < 0 || cell[1] < 0)
                return ShowWarning("请选择要订的颜色尺寸！");
            int row = cell[0];
            int col = cell[1];
            List<int> sizes = new List<int>();
            // Rebuilds the size IDs in the same SizeCol, SizeName order as AddColumn, so position
            // k is the size shown in Qty_k.
            foreach (DataRow row1 in DB.ExecuteDataSet("DefOrder_ClrSize", Query).Tables[0].Select("", "SizeCol,SizeName"))
            {
                int size = Func.ConvertInt(row1["SizeId"]);
                if (!sizes.Contains(size))
                    sizes.Add(size);
            }
            // Column 0 is the colour column and column sizes.Count + 1 is the subtotal; a click on
            // the subtotal changes nothing.
            if (sizes.Count< col)
                return true ;
            var grow = grid.Rows[row];
            // A click on the colour column rewrites the whole row in ratio units. With pack "1-2",
            // cells "3" and "4" and typed key "5": 3/1=3 gives "35" and saves 35, while 4/2=2
            // gives "25" and saves 50. A quick key "6" saves 6 and 12. Sizes beyond the pack use
            // ratio 1, and a ratio of 0 always saves 0.
            if (col==0)
            {
                string valSize = "";
                string valQty = "";
                string[] ratios = ddlRatio.SelectedValue.Split('-');
                for (int i = 0; i < sizes.Count; i++)
                {
                    valSize += (sizes[i] + ",");
                    int ratio = ratios.Length>i? Func.ConvertInt(ratios[i],1):1;
                    int qty = ratio == 0 ? 0: Func.ConvertInt(GetVal(grow, i))/ratio;
                    valQty += (Func.ConvertInt(GetVal(qty.ToString(), key, isOften)) * ratio) + ",";
                }
                // Size IDs and quantities go as comma lists, e.g. "31,32" and "35,50", with the
                // row's first data key; the returned comma list is written back cell by cell, with
                // "0" shown blank.
                var savedQtys = DB.ExecuteScalar("DefOrder_SaveRatio",
                    Query, BespeakId, grow.DataKeys[0], valSize.TrimEnd(','), valQty.TrimEnd(','));
                int index = 0;
                foreach (var val in savedQtys.ToString().Split(','))
                {
                    SetVal(grow, index++, val == "0" ? "" : val);
                }
                txChange.Text = "1";
                grid.UpdateTemplateFields();
            }
            else
            {
                // Only the selected cell changes; grid column col maps to size index col - 1.
                string val = GetVal(grow, col - 1);
                string newVal = GetVal(val, key, isOften);
                // A result of exactly "0", as when 0 is pressed on an empty cell, is not saved; an
                // empty result from Zero or Back is still saved through Func.ConvertInt.
                if (newVal != "0")
                {
                    DB.ExecuteNonQuery("DefOrder_SaveOne", Query, BespeakId, grow.DataKeys[0], sizes[col - 1], Func.ConvertInt(newVal));
                    if (val != newVal)
                        SetVal(grow, col - 1, newVal);
                    txChange.Text = "1";
                    grid.UpdateTemplateFields();
                }
            }
            return true;
        }

        private string GetVal(GridRow row, int n)
        {
            // Reads the Label named Qty_n inside the row's template; the row must hold such a
            // Label for every size index.
            var lb = (System.Web.UI.WebControls.Label)row.FindControl("Qty_" + n);
            return lb.Text;
        }
        private void SetVal(GridRow row, int n, string val)
        {
            var lb = (System.Web.UI.WebControls.Label)row.FindControl("Qty_" + n);
            lb.Text = val;
        }
        /// <summary>
        /// Applies one key to a cell's text: Zero empties it, Back drops the last character, a
        /// quick-entry key replaces it, and any other key is appended. So "12" with key "3" becomes
        /// "123", and with Back becomes "1".
        /// </summary>
        private string GetVal(string val, string key, bool isOften)
        {
            if (key == "Zero")
                val = "";
            else if (key == "Back")
            {
                if (val.Length > 0)
                    val = val.Substring(0, val.Length - 1);
            }
            else if (isOften)
                val = key;
            else
                val += key;
            return val;
        }
        private void ShowMsg(string msg)
        {
            lbMsg.Text = msg;
        }
        #endregion

    }
}
