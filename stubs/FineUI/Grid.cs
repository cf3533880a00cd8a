// Stands in for FineUI's Grid: a table of bound and template columns with cell selection, as plain HTML.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace FineUI
{
    public abstract class GridColumn
    {
        public string HeaderText { get; set; }
        public Unit Width { get; set; }
        public TextAlign TextAlign { get; set; }
    }

    public class BoundField : GridColumn
    {
        public string DataField { get; set; }
    }

    public class TemplateField : GridColumn
    {
        public ITemplate ItemTemplate { get; set; }
    }

    /// <summary>A row: one child control per column holding that column's template controls.</summary>
    public class GridRow : Control, INamingContainer, IDataItemContainer
    {
        public object DataItem { get; internal set; }
        public int DataItemIndex { get; internal set; }
        public int DisplayIndex => DataItemIndex;
        public object[] DataKeys { get; internal set; }
        internal string[] Values;
    }

    /// <summary>
    /// Columns are set up in code on every request (before view state loads); the rows, their data keys and bound
    /// texts are kept in view state and rebuilt on a postback, so template controls get their state back.
    /// The selected cell (row, column) is posted in a hidden field.
    /// </summary>
    public class Grid : ControlBase, INamingContainer, IPostBackDataHandler
    {
        public List<GridColumn> Columns { get; } = new List<GridColumn>();
        [TypeConverter(typeof(StringArrayConverter))]
        public string[] DataKeyNames { get; set; } = new string[0];
        public object DataSource { get; set; }
        public List<GridRow> Rows { get; } = new List<GridRow>();
        public int[] SelectedCell { get; set; }

        public override void DataBind()
        {
            Controls.Clear();
            Rows.Clear();
            // In this stub only a DataView or a DataTable can be bound, and any other DataSource
            // fails on the cast. FineUI's Grid also binds plain lists of objects.
            var view = DataSource as DataView ?? ((DataTable)DataSource).DefaultView;
            foreach (DataRowView dr in view)
                AddRow(dr, DataKeyNames.Select(k => dr[k]).ToArray(),
                    Columns.Select(c => c is BoundField b ? Convert.ToString(dr[b.DataField]) : "").ToArray());
            ViewState["Keys"] = Rows.SelectMany(r => r.DataKeys.Select(Convert.ToString)).ToArray();
            ViewState["Values"] = Rows.SelectMany(r => r.Values).ToArray();
            base.DataBind();
        }

        /// <summary>Nothing to send: the page renders the template controls' current values.</summary>
        public void UpdateTemplateFields() { }

        private void AddRow(object item, object[] keys, string[] values)
        {
            var row = new GridRow { DataItem = item, DataItemIndex = Rows.Count, DataKeys = keys, Values = values };
            Rows.Add(row);
            Controls.Add(row);
            foreach (var c in Columns)
            {
                var cell = new PlaceHolder();
                row.Controls.Add(cell);
                (c as TemplateField)?.ItemTemplate.InstantiateIn(cell);
            }
        }

        protected override void LoadViewState(object state)
        {
            base.LoadViewState(state);
            var keys = (string[])ViewState["Keys"];
            var values = (string[])ViewState["Values"];
            int nk = DataKeyNames.Length, nv = Columns.Count;
            for (int i = 0; keys != null && nv > 0 && i * nv < values.Length; i++)
                AddRow(null, keys.Skip(i * nk).Take(nk).ToArray<object>(), values.Skip(i * nv).Take(nv).ToArray());
        }

        public bool LoadPostData(string key, System.Collections.Specialized.NameValueCollection post)
        {
            var cell = (post[key] ?? "").Split(',');
            SelectedCell = cell.Length == 2 ? new[] { int.Parse(cell[0]), int.Parse(cell[1]) } : null;
            return false;
        }

        public void RaisePostDataChangedEvent() { }

        protected override void Render(HtmlTextWriter w)
        {
            if (Columns.Count == 0) return;
            w.Write("<table id=\"{0}\" class=\"f-grid\" border=1 cellspacing=0 cellpadding=3{1}><tr>", ClientID, Display);
            foreach (var c in Columns) w.Write("<th style=\"width:{0}\">{1}</th>", c.Width, c.HeaderText);
            w.Write("</tr>");
            foreach (var row in Rows)
            {
                w.Write("<tr>");
                for (int i = 0; i < Columns.Count; i++)
                {
                    bool sel = SelectedCell != null && SelectedCell[0] == row.DataItemIndex && SelectedCell[1] == i;
                    w.Write("<td style=\"text-align:{0}\"{1} onclick=\"F.cell(this,'{2}',{3},{4})\">", Columns[i].TextAlign.ToString().ToLower(),
                        sel ? " class=\"f-sel\"" : "", ClientID, row.DataItemIndex, i);
                    if (Columns[i] is BoundField) w.Write(HttpUtility.HtmlEncode(row.Values[i]));
                    else row.Controls[i].RenderControl(w);
                    w.Write("</td>");
                }
                w.Write("</tr>");
            }
            w.Write("</table><input type=\"hidden\" id=\"{0}_sel\" name=\"{1}\" value=\"{2}\"/>", ClientID, UniqueID,
                SelectedCell == null ? "" : SelectedCell[0] + "," + SelectedCell[1]);
        }
    }
}
