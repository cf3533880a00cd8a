/*
 * Supplies twenty ITemplate implementations, numbered 0 to 19, and each one builds a single
 * quantity cell for a data-bound control. InstantiateIn adds two half-width labels to the cell: a
 * red one with ID QtyCan_N and a plain one with ID Qty_N. Both labels get the same DataBinding
 * handler. When the row is bound, the handler uses the label's own ID as a column name, reads that
 * column from the row's DataRowView and converts it with Func.ConvertStr. It then shows the
 * result, leaving the label empty when the text is exactly "0". The classes differ only in the
 * number N inside the IDs.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Drawing;
using Normetro.Frame.Common;

namespace Normetro.Frame.WebUI
{
    #region TemplateQty0-TemplateQty19

    /// <summary>
    /// Template for column pair 0. Its labels read the QtyCan_0 and Qty_0 fields of each bound row,
    /// so the data source must expose both columns.
    /// </summary>
    public class TemplateQty0 : ITemplate
    {
        /// <summary>
        /// The hosting control calls this once for each cell that uses the template, and each call
        /// creates fresh labels. The handler finds its row later through NamingContainer, not
        /// through any stored state.
        /// </summary>
        public void InstantiateIn(Control container)
        {
            #region 0_Qty

            // This label is added first, so the red label renders before the plain one. Its 50%
            // width plus the other label's 50% fills the cell.
            Label lbQtyCan0 = new Label();
            lbQtyCan0.Width = Unit.Percentage(50);
            lbQtyCan0.ForeColor = Color.Red;
            // The ID is also the key the binding handler passes to the DataRowView indexer, so
            // renaming it changes or breaks the column lookup.
            lbQtyCan0.ID = "QtyCan_0";
            lbQtyCan0.DataBinding += new EventHandler(this.lbQty_DataBinding);
            container.Controls.Add(lbQtyCan0);

            Label lbQty0 = new Label();
            lbQty0.Width = Unit.Percentage(50);
            lbQty0.ID = "Qty_0";
            lbQty0.DataBinding += new EventHandler(this.lbQty_DataBinding);
            container.Controls.Add(lbQty0);

            #endregion
        }

        /// <summary>
        /// Runs for each label while its row is data-bound. The label's NamingContainer must
        /// implement IDataItemContainer and its DataItem must be a DataRowView; otherwise one of
        /// the casts throws InvalidCastException.
        /// </summary>
        private void lbQty_DataBinding(object sender, EventArgs e)
        {
            Label label = (Label)sender;

            IDataItemContainer container = (IDataItemContainer)label.NamingContainer;
            // Indexing by label.ID picks the column that matches the label: the red label reads
            // column QtyCan_0 and the plain one reads Qty_0. A row without that column makes the
            // DataRowView indexer throw.
            String qty = Func.ConvertStr(((DataRowView)container.DataItem)[label.ID]);
            // Only the exact string "0" is suppressed to an empty label. Text such as "0.00" or
            // "00" would still be displayed.
            label.Text = qty.Equals("0") ? "" : qty;
        }
    }

    /// <summary>
    /// Same two-label layout, bound to the QtyCan_1 and Qty_1 columns.
    /// </summary>
    public class TemplateQty1 : ITemplate
    {
        public void InstantiateIn(Control container)
        {
            #region 1_Qty

            // The red label carries the QtyCan value. ForeColor changes only how it renders, not
            // which field is read.
            Label lbQtyCan1 = new Label();
            lbQtyCan1.Width = Unit.Percentage(50);
            lbQtyCan1.ForeColor = Color.Red;
            lbQtyCan1.ID = "QtyCan_1";
            lbQtyCan1.DataBinding += new EventHandler(this.lbQty_DataBinding);
            container.Controls.Add(lbQtyCan1);


            Label lbQty1 = new Label();
            lbQty1.Width = Unit.Percentage(50);
            // Qty_1 serves both as the control ID and as the field name the handler reads for this
            // label.
            lbQty1.ID = "Qty_1";
            lbQty1.DataBinding += new EventHandler(this.lbQty_DataBinding);
            container.Controls.Add(lbQty1);

            #endregion
        }

        /// <summary>
        /// One handler serves both labels of this template, because the sender decides which column
        /// is read.
        /// </summary>
        private void lbQty_DataBinding(object sender, EventArgs e)
        {
            Label label = (Label)sender;

            // NamingContainer is the nearest ancestor that implements INamingContainer. For a
            // templated cell this is normally the row that owns the cell, and that row supplies
            // DataItem.
            IDataItemContainer container = (IDataItemContainer)label.NamingContainer;
            String qty = Func.ConvertStr(((DataRowView)container.DataItem)[label.ID]);
            label.Text = qty.Equals("0") ? "" : qty;
        }

    }

    /// <summary>
    /// Template for pair 2, reading columns QtyCan_2 and Qty_2.
    /// </summary>
    public class TemplateQty2 : ITemplate
    {
        /// <summary>
        /// The order in which the labels are created fixes the render order: QtyCan_2 comes before
        /// Qty_2 in the same container.
        /// </summary>
        public void InstantiateIn(Control container)
        {
            #region 2_Qty

            Label lbQtyCan2 = new Label();
            lbQtyCan2.Width = Unit.Percentage(50);
            lbQtyCan2.ForeColor = Color.Red;
            lbQtyCan2.ID = "QtyCan_2";
            lbQtyCan2.DataBinding += new EventHandler(this.lbQty_DataBinding);
            container.Controls.Add(lbQtyCan2);


            Label lbQty2 = new Label();
            lbQty2.Width = Unit.Percentage(50);
            lbQty2.ID = "Qty_2";
            lbQty2.DataBinding += new EventHandler(this.lbQty_DataBinding);
            container.Controls.Add(lbQty2);

            #endregion
        }

        private void lbQty_DataBinding(object sender, EventArgs e)
        {
            // A direct cast is enough here because the handler is attached only to Label
            // instances, so sender is the label being bound.
            Label label = (Label)sender;

            IDataItemContainer container = (IDataItemContainer)label.NamingContainer;
            // If DataItem is null, the cast yields a null DataRowView and indexing it throws
            // NullReferenceException.
            String qty = Func.ConvertStr(((DataRowView)container.DataItem)[label.ID]);
            // Example: a row whose Qty_2 converts to "0" shows an empty label, while one that
            // converts to "5" shows 5.
            label.Text = qty.Equals("0") ? "" : qty;
        }
    }

    /// <summary>
    /// Column pair 3: label QtyCan_3 in red, followed by label Qty_3.
    /// </summary>
    public class TemplateQty3 : ITemplate
    {
        public void InstantiateIn(Control container)
        {
            #region 3_Qty

            // Width is a percentage of the container, so the two labels split the cell evenly at
            // any pixel width.
            Label lbQtyCan3 = new Label();
            lbQtyCan3.Width = Unit.Percentage(50);
            lbQtyCan3.ForeColor = Color.Red;
            lbQtyCan3.ID = "QtyCan_3";
            lbQtyCan3.DataBinding += new EventHandler(this.lbQty_DataBinding);
            container.Controls.Add(lbQtyCan3);


            Label lbQty3 = new Label();
            lbQty3.Width = Unit.Percentage(50);
            // The same IDs repeat in every row. Each row's naming container is what keeps the
            // rendered client IDs apart.
            lbQty3.ID = "Qty_3";
            lbQty3.DataBinding += new EventHandler(this.lbQty_DataBinding);
            container.Controls.Add(lbQty3);

            #endregion
        }

        private void lbQty_DataBinding(object sender, EventArgs e)
        {
            Label label = (Label)sender;

            IDataItemContainer container = (IDataItemContainer)label.NamingContainer;
            // Func.ConvertStr turns the column object into the string that is then compared and
            // displayed.
            String qty = Func.ConvertStr(((DataRowView)container.DataItem)[label.ID]);
            // The comparison is ordinal string equality, so a leading space or a decimal point
            // stops the blanking.
            label.Text = qty.Equals("0") ? "" : qty;
        }
    }

    /// <summary>
    /// Template for pair 4, reading QtyCan_4 and Qty_4 from each bound row.
    /// </summary>
    public class TemplateQty4 : ITemplate
    {
        public void InstantiateIn(Control container)
        {
            #region 4_Qty

            Label lbQtyCan4 = new Label();
            lbQtyCan4.Width = Unit.Percentage(50);
            lbQtyCan4.ForeColor = Color.Red;
            // The handler is subscribed before the label joins the container, so it is already in
            // place when the row's DataBind reaches the label.
            lbQtyCan4.ID = "QtyCan_4";
            lbQtyCan4.DataBinding += new EventHandler(this.lbQty_DataBinding);
            container.Controls.Add(lbQtyCan4);


            Label lbQty4 = new Label();
            lbQty4.Width = Unit.Percentage(50);
            lbQty4.ID = "Qty_4";
            lbQty4.DataBinding += new EventHandler(this.lbQty_DataBinding);
            container.Controls.Add(lbQty4);

            #endregion
        }

        /// <summary>
        /// Produces the display text for QtyCan_4 or Qty_4, depending on which label raised the
        /// event.
        /// </summary>
        private void lbQty_DataBinding(object sender, EventArgs e)
        {
            Label label = (Label)sender;

            IDataItemContainer container = (IDataItemContainer)label.NamingContainer;
            String qty = Func.ConvertStr(((DataRowView)container.DataItem)[label.ID]);
            label.Text = qty.Equals("0") ? "" : qty;
        }
    }

    /// <summary>
    /// Template for pair 5, bound to the columns QtyCan_5 and Qty_5.
    /// </summary>
    public class TemplateQty5 : ITemplate
    {
        public void InstantiateIn(Control container)
        {
            #region 5_Qty

            Label lbQtyCan5 = new Label();
            lbQtyCan5.Width = Unit.Percentage(50);
            lbQtyCan5.ForeColor = Color.Red;
            // Changing the digit in this ID also changes which DataRowView column feeds this
            // label.
            lbQtyCan5.ID = "QtyCan_5";
            lbQtyCan5.DataBinding += new EventHandler(this.lbQty_DataBinding);
            container.Controls.Add(lbQtyCan5);


            Label lbQty5 = new Label();
            lbQty5.Width = Unit.Percentage(50);
            lbQty5.ID = "Qty_5";
            lbQty5.DataBinding += new EventHandler(this.lbQty_DataBinding);
            container.Controls.Add(lbQty5);

            #endregion
        }

        private void lbQty_DataBinding(object sender, EventArgs e)
        {
            Label label = (Label)sender;

            IDataItemContainer container = (IDataItemContainer)label.NamingContainer;
            String qty = Func.ConvertStr(((DataRowView)container.DataItem)[label.ID]);
            // Any text other than "0" is assigned unchanged, so negative or fractional quantities
            // appear exactly as ConvertStr formatted them.
            label.Text = qty.Equals("0") ? "" : qty;
        }
    }

    /// <summary>
    /// Pair 6: a red QtyCan_6 label followed by a plain Qty_6 label.
    /// </summary>
    public class TemplateQty6 : ITemplate
    {
        public void InstantiateIn(Control container)
        {
            #region 6_Qty

            Label lbQtyCan6 = new Label();
            lbQtyCan6.Width = Unit.Percentage(50);
            lbQtyCan6.ForeColor = Color.Red;
            lbQtyCan6.ID = "QtyCan_6";
            lbQtyCan6.DataBinding += new EventHandler(this.lbQty_DataBinding);
            container.Controls.Add(lbQtyCan6);


            Label lbQty6 = new Label();
            lbQty6.Width = Unit.Percentage(50);
            lbQty6.ID = "Qty_6";
            lbQty6.DataBinding += new EventHandler(this.lbQty_DataBinding);
            container.Controls.Add(lbQty6);

            #endregion
        }

        /// <summary>
        /// The handler keeps no per-row state. Everything it needs comes from sender and the
        /// sender's naming container.
        /// </summary>
        private void lbQty_DataBinding(object sender, EventArgs e)
        {
            Label label = (Label)sender;

            IDataItemContainer container = (IDataItemContainer)label.NamingContainer;
            String qty = Func.ConvertStr(((DataRowView)container.DataItem)[label.ID]);
            label.Text = qty.Equals("0") ? "" : qty;
        }
    }

    /// <summary>
    /// Pair 7, reading QtyCan_7 and Qty_7.
    /// </summary>
    public class TemplateQty7 : ITemplate
    {
        public void InstantiateIn(Control container)
        {
            #region 7_Qty

            Label lbQtyCan7 = new Label();
            lbQtyCan7.Width = Unit.Percentage(50);
            lbQtyCan7.ForeColor = Color.Red;
            lbQtyCan7.ID = "QtyCan_7";
            lbQtyCan7.DataBinding += new EventHandler(this.lbQty_DataBinding);
            container.Controls.Add(lbQtyCan7);


            Label lbQty7 = new Label();
            lbQty7.Width = Unit.Percentage(50);
            lbQty7.ID = "Qty_7";
            lbQty7.DataBinding += new EventHandler(this.lbQty_DataBinding);
            container.Controls.Add(lbQty7);

            #endregion
        }

        private void lbQty_DataBinding(object sender, EventArgs e)
        {
            Label label = (Label)sender;

            IDataItemContainer container = (IDataItemContainer)label.NamingContainer;
            // For the plain label the lookup key is "Qty_7", so the data source must have a column
            // with that name.
            String qty = Func.ConvertStr(((DataRowView)container.DataItem)[label.ID]);
            label.Text = qty.Equals("0") ? "" : qty;
        }
    }

    /// <summary>
    /// Pair 8, bound to QtyCan_8 and Qty_8.
    /// </summary>
    public class TemplateQty8 : ITemplate
    {
        public void InstantiateIn(Control container)
        {
            #region 8_Qty

            // Each cell gets two labels, the red QtyCan value and the plain Qty value, shown side
            // by side.
            Label lbQtyCan8 = new Label();
            lbQtyCan8.Width = Unit.Percentage(50);
            lbQtyCan8.ForeColor = Color.Red;
            lbQtyCan8.ID = "QtyCan_8";
            lbQtyCan8.DataBinding += new EventHandler(this.lbQty_DataBinding);
            container.Controls.Add(lbQtyCan8);


            Label lbQty8 = new Label();
            lbQty8.Width = Unit.Percentage(50);
            lbQty8.ID = "Qty_8";
            lbQty8.DataBinding += new EventHandler(this.lbQty_DataBinding);
            container.Controls.Add(lbQty8);

            #endregion
        }

        private void lbQty_DataBinding(object sender, EventArgs e)
        {
            Label label = (Label)sender;

            IDataItemContainer container = (IDataItemContainer)label.NamingContainer;
            String qty = Func.ConvertStr(((DataRowView)container.DataItem)[label.ID]);
            label.Text = qty.Equals("0") ? "" : qty;
        }
    }

    /// <summary>
    /// Pair 9, bound to QtyCan_9 and Qty_9.
    /// </summary>
    public class TemplateQty9 : ITemplate
    {
        public void InstantiateIn(Control container)
        {
            #region 9_Qty

            Label lbQtyCan9 = new Label();
            lbQtyCan9.Width = Unit.Percentage(50);
            lbQtyCan9.ForeColor = Color.Red;
            lbQtyCan9.ID = "QtyCan_9";
            lbQtyCan9.DataBinding += new EventHandler(this.lbQty_DataBinding);
            container.Controls.Add(lbQtyCan9);


            Label lbQty9 = new Label();
            lbQty9.Width = Unit.Percentage(50);
            lbQty9.ID = "Qty_9";
            lbQty9.DataBinding += new EventHandler(this.lbQty_DataBinding);
            container.Controls.Add(lbQty9);

            #endregion
        }

        private void lbQty_DataBinding(object sender, EventArgs e)
        {
            Label label = (Label)sender;

            IDataItemContainer container = (IDataItemContainer)label.NamingContainer;
            String qty = Func.ConvertStr(((DataRowView)container.DataItem)[label.ID]);
            // A "0" becomes an empty label, so a zero in one column leaves only the other value
            // visible in the cell.
            label.Text = qty.Equals("0") ? "" : qty;
        }
    }

    /// <summary>
    /// Pair 10. From here on the IDs carry two digits, such as QtyCan_10, and the columns must be
    /// named the same way.
    /// </summary>
    public class TemplateQty10 : ITemplate
    {
        public void InstantiateIn(Control container)
        {
            #region 10_Qty

            Label lbQtyCan10 = new Label();
            lbQtyCan10.Width = Unit.Percentage(50);
            lbQtyCan10.ForeColor = Color.Red;
            lbQtyCan10.ID = "QtyCan_10";
            lbQtyCan10.DataBinding += new EventHandler(this.lbQty_DataBinding);
            container.Controls.Add(lbQtyCan10);


            Label lbQty10 = new Label();
            lbQty10.Width = Unit.Percentage(50);
            // Example: for a row whose Qty_10 converts to "3", this label shows 3.
            lbQty10.ID = "Qty_10";
            lbQty10.DataBinding += new EventHandler(this.lbQty_DataBinding);
            container.Controls.Add(lbQty10);

            #endregion
        }

        private void lbQty_DataBinding(object sender, EventArgs e)
        {
            Label label = (Label)sender;

            IDataItemContainer container = (IDataItemContainer)label.NamingContainer;
            String qty = Func.ConvertStr(((DataRowView)container.DataItem)[label.ID]);
            label.Text = qty.Equals("0") ? "" : qty;
        }
    }

    /// <summary>
    /// Pair 11, reading QtyCan_11 and Qty_11.
    /// </summary>
    public class TemplateQty11 : ITemplate
    {
        public void InstantiateIn(Control container)
        {
            #region 11_Qty

            Label lbQtyCan11 = new Label();
            lbQtyCan11.Width = Unit.Percentage(50);
            lbQtyCan11.ForeColor = Color.Red;
            lbQtyCan11.ID = "QtyCan_11";
            lbQtyCan11.DataBinding += new EventHandler(this.lbQty_DataBinding);
            container.Controls.Add(lbQtyCan11);


            Label lbQty11 = new Label();
            lbQty11.Width = Unit.Percentage(50);
            lbQty11.ID = "Qty_11";
            lbQty11.DataBinding += new EventHandler(this.lbQty_DataBinding);
            container.Controls.Add(lbQty11);

            #endregion
        }

        /// <summary>
        /// The same lookup runs for both labels; only label.ID differs between the two calls.
        /// </summary>
        private void lbQty_DataBinding(object sender, EventArgs e)
        {
            Label label = (Label)sender;

            IDataItemContainer container = (IDataItemContainer)label.NamingContainer;
            String qty = Func.ConvertStr(((DataRowView)container.DataItem)[label.ID]);
            label.Text = qty.Equals("0") ? "" : qty;
        }
    }

    /// <summary>
    /// Pair 12, reading QtyCan_12 and Qty_12.
    /// </summary>
    public class TemplateQty12 : ITemplate
    {
        public void InstantiateIn(Control container)
        {
            #region 12_Qty

            Label lbQtyCan12 = new Label();
            lbQtyCan12.Width = Unit.Percentage(50);
            lbQtyCan12.ForeColor = Color.Red;
            lbQtyCan12.ID = "QtyCan_12";
            lbQtyCan12.DataBinding += new EventHandler(this.lbQty_DataBinding);
            container.Controls.Add(lbQtyCan12);


            // This plain label takes the right half of the cell, next to the red QtyCan_12 label.
            Label lbQty12 = new Label();
            lbQty12.Width = Unit.Percentage(50);
            lbQty12.ID = "Qty_12";
            lbQty12.DataBinding += new EventHandler(this.lbQty_DataBinding);
            container.Controls.Add(lbQty12);

            #endregion
        }

        private void lbQty_DataBinding(object sender, EventArgs e)
        {
            Label label = (Label)sender;

            IDataItemContainer container = (IDataItemContainer)label.NamingContainer;
            String qty = Func.ConvertStr(((DataRowView)container.DataItem)[label.ID]);
            label.Text = qty.Equals("0") ? "" : qty;
        }
    }

    /// <summary>
    /// Pair 13, reading QtyCan_13 and Qty_13.
    /// </summary>
    public class TemplateQty13 : ITemplate
    {
        public void InstantiateIn(Control container)
        {
            #region 13_Qty

            Label lbQtyCan13 = new Label();
            lbQtyCan13.Width = Unit.Percentage(50);
            lbQtyCan13.ForeColor = Color.Red;
            lbQtyCan13.ID = "QtyCan_13";
            lbQtyCan13.DataBinding += new EventHandler(this.lbQty_DataBinding);
            container.Controls.Add(lbQtyCan13);


            Label lbQty13 = new Label();
            lbQty13.Width = Unit.Percentage(50);
            lbQty13.ID = "Qty_13";
            lbQty13.DataBinding += new EventHandler(this.lbQty_DataBinding);
            container.Controls.Add(lbQty13);

            #endregion
        }

        private void lbQty_DataBinding(object sender, EventArgs e)
        {
            Label label = (Label)sender;

            IDataItemContainer container = (IDataItemContainer)label.NamingContainer;
            // Both casts happen inside this expression, so a wrong container or data item type
            // fails here during binding.
            String qty = Func.ConvertStr(((DataRowView)container.DataItem)[label.ID]);
            label.Text = qty.Equals("0") ? "" : qty;
        }
    }

    /// <summary>
    /// Pair 14, reading QtyCan_14 and Qty_14.
    /// </summary>
    public class TemplateQty14 : ITemplate
    {
        public void InstantiateIn(Control container)
        {
            #region 14_Qty

            // The red label shows the QtyCan_14 value in the left half of the cell.
            Label lbQtyCan14 = new Label();
            lbQtyCan14.Width = Unit.Percentage(50);
            lbQtyCan14.ForeColor = Color.Red;
            lbQtyCan14.ID = "QtyCan_14";
            lbQtyCan14.DataBinding += new EventHandler(this.lbQty_DataBinding);
            container.Controls.Add(lbQtyCan14);


            Label lbQty14 = new Label();
            lbQty14.Width = Unit.Percentage(50);
            lbQty14.ID = "Qty_14";
            lbQty14.DataBinding += new EventHandler(this.lbQty_DataBinding);
            container.Controls.Add(lbQty14);

            #endregion
        }

        private void lbQty_DataBinding(object sender, EventArgs e)
        {
            Label label = (Label)sender;

            IDataItemContainer container = (IDataItemContainer)label.NamingContainer;
            String qty = Func.ConvertStr(((DataRowView)container.DataItem)[label.ID]);
            label.Text = qty.Equals("0") ? "" : qty;
        }
    }

    /// <summary>
    /// Pair 15, reading QtyCan_15 and Qty_15.
    /// </summary>
    public class TemplateQty15 : ITemplate
    {
        public void InstantiateIn(Control container)
        {
            #region 15_Qty

            Label lbQtyCan15 = new Label();
            lbQtyCan15.Width = Unit.Percentage(50);
            lbQtyCan15.ForeColor = Color.Red;
            lbQtyCan15.ID = "QtyCan_15";
            lbQtyCan15.DataBinding += new EventHandler(this.lbQty_DataBinding);
            container.Controls.Add(lbQtyCan15);


            Label lbQty15 = new Label();
            lbQty15.Width = Unit.Percentage(50);
            lbQty15.ID = "Qty_15";
            lbQty15.DataBinding += new EventHandler(this.lbQty_DataBinding);
            container.Controls.Add(lbQty15);

            #endregion
        }

        /// <summary>
        /// Called once per label per binding pass, so each row binding sets both texts again from
        /// the current data.
        /// </summary>
        private void lbQty_DataBinding(object sender, EventArgs e)
        {
            Label label = (Label)sender;

            IDataItemContainer container = (IDataItemContainer)label.NamingContainer;
            String qty = Func.ConvertStr(((DataRowView)container.DataItem)[label.ID]);
            label.Text = qty.Equals("0") ? "" : qty;
        }
    }

    /// <summary>
    /// Pair 16, reading QtyCan_16 and Qty_16.
    /// </summary>
    public class TemplateQty16 : ITemplate
    {
        public void InstantiateIn(Control container)
        {
            #region 16_Qty

            Label lbQtyCan16 = new Label();
            lbQtyCan16.Width = Unit.Percentage(50);
            lbQtyCan16.ForeColor = Color.Red;
            lbQtyCan16.ID = "QtyCan_16";
            lbQtyCan16.DataBinding += new EventHandler(this.lbQty_DataBinding);
            container.Controls.Add(lbQtyCan16);


            // The ID Qty_16 names the column this label displays.
            Label lbQty16 = new Label();
            lbQty16.Width = Unit.Percentage(50);
            lbQty16.ID = "Qty_16";
            lbQty16.DataBinding += new EventHandler(this.lbQty_DataBinding);
            container.Controls.Add(lbQty16);

            #endregion
        }

        private void lbQty_DataBinding(object sender, EventArgs e)
        {
            Label label = (Label)sender;

            IDataItemContainer container = (IDataItemContainer)label.NamingContainer;
            String qty = Func.ConvertStr(((DataRowView)container.DataItem)[label.ID]);
            label.Text = qty.Equals("0") ? "" : qty;
        }
    }

    /// <summary>
    /// Pair 17, reading QtyCan_17 and Qty_17.
    /// </summary>
    public class TemplateQty17 : ITemplate
    {
        public void InstantiateIn(Control container)
        {
            #region 17_Qty

            Label lbQtyCan17 = new Label();
            lbQtyCan17.Width = Unit.Percentage(50);
            lbQtyCan17.ForeColor = Color.Red;
            lbQtyCan17.ID = "QtyCan_17";
            lbQtyCan17.DataBinding += new EventHandler(this.lbQty_DataBinding);
            container.Controls.Add(lbQtyCan17);


            Label lbQty17 = new Label();
            lbQty17.Width = Unit.Percentage(50);
            lbQty17.ID = "Qty_17";
            lbQty17.DataBinding += new EventHandler(this.lbQty_DataBinding);
            container.Controls.Add(lbQty17);

            #endregion
        }

        private void lbQty_DataBinding(object sender, EventArgs e)
        {
            Label label = (Label)sender;

            IDataItemContainer container = (IDataItemContainer)label.NamingContainer;
            String qty = Func.ConvertStr(((DataRowView)container.DataItem)[label.ID]);
            // Example: QtyCan_17 converting to "0" and Qty_17 to "12" leaves the red half empty
            // and shows 12.
            label.Text = qty.Equals("0") ? "" : qty;
        }
    }

    /// <summary>
    /// Pair 18, reading QtyCan_18 and Qty_18.
    /// </summary>
    public class TemplateQty18 : ITemplate
    {
        public void InstantiateIn(Control container)
        {
            #region 18_Qty

            Label lbQtyCan18 = new Label();
            lbQtyCan18.Width = Unit.Percentage(50);
            lbQtyCan18.ForeColor = Color.Red;
            // The label must keep this exact ID; any other text would be looked up as a different
            // column.
            lbQtyCan18.ID = "QtyCan_18";
            lbQtyCan18.DataBinding += new EventHandler(this.lbQty_DataBinding);
            container.Controls.Add(lbQtyCan18);


            Label lbQty18 = new Label();
            lbQty18.Width = Unit.Percentage(50);
            lbQty18.ID = "Qty_18";
            lbQty18.DataBinding += new EventHandler(this.lbQty_DataBinding);
            container.Controls.Add(lbQty18);

            #endregion
        }

        private void lbQty_DataBinding(object sender, EventArgs e)
        {
            Label label = (Label)sender;

            IDataItemContainer container = (IDataItemContainer)label.NamingContainer;
            String qty = Func.ConvertStr(((DataRowView)container.DataItem)[label.ID]);
            label.Text = qty.Equals("0") ? "" : qty;
        }
    }

    /// <summary>
    /// Pair 19 is the last of the set, reading QtyCan_19 and Qty_19.
    /// </summary>
    public class TemplateQty19 : ITemplate
    {
        /// <summary>
        /// Builds the red and plain labels for pair 19 in the same order and widths as every other
        /// template here.
        /// </summary>
        public void InstantiateIn(Control container)
        {
            #region 19_Qty

            Label lbQtyCan19 = new Label();
            lbQtyCan19.Width = Unit.Percentage(50);
            lbQtyCan19.ForeColor = Color.Red;
            lbQtyCan19.ID = "QtyCan_19";
            lbQtyCan19.DataBinding += new EventHandler(this.lbQty_DataBinding);
            container.Controls.Add(lbQtyCan19);


            Label lbQty19 = new Label();
            lbQty19.Width = Unit.Percentage(50);
            lbQty19.ID = "Qty_19";
            lbQty19.DataBinding += new EventHandler(this.lbQty_DataBinding);
            container.Controls.Add(lbQty19);

            #endregion
        }

        /// <summary>
        /// Fills the pair 19 labels from their matching columns at bind time.
        /// </summary>
        private void lbQty_DataBinding(object sender, EventArgs e)
        {
            Label label = (Label)sender;

            IDataItemContainer container = (IDataItemContainer)label.NamingContainer;
            String qty = Func.ConvertStr(((DataRowView)container.DataItem)[label.ID]);
            // An exact "0" becomes an empty label; any other converted text is shown as is.
            label.Text = qty.Equals("0") ? "" : qty;
        }
    }

    #endregion

}
