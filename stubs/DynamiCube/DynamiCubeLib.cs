// Stands in for DynamiCubeLib, the type library of the DynamiCube pivot-grid ActiveX (not served):
// the field model, hit record, data item and enums that CubeViewer calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DynamiCubeLib
{
    public enum DCConnectTypes { UserConnectType }
    public enum OrientationConstants { xlHiddenField, xlRowField, xlColumnField, xlPageField, xlDataField }
    public enum AggregateFunctions { xlSum, xlCount, xlAverage, xlMax, xlMin, xlStDev, xlVarP }
    public enum GroupFooterTypes { xlGroupFooterAggregate, xlGroupFooterExpression }
    public enum MousePointerConstants { xlMousePointerDefault, xlMousePointerHandPoint }
    public enum SaveOptions { jLocalCube }
    public enum SortOrderConstants { xlAscending, xlDescending }

    public interface IDataItem { string Caption { get; } }

    internal class DataItem : IDataItem
    {
        public DataItem(string caption) { Caption = caption; }
        public string Caption { get; }
    }

    public class HitRecord
    {
        public int Area { get; internal set; }
        public Field Field { get; internal set; }
        public int Row { get; internal set; } = -1;
        public int Column { get; internal set; } = -1;
    }

    public class CellAttrib
    {
        public int Row { get; internal set; }
        public int Column { get; internal set; }
        public int DataFieldIndex { get; internal set; }
        public object Value { get; internal set; }
        public string Text { get; internal set; }
        public int BackColor { get; set; } = 16777215;
        public int ForeColor { get; set; }
    }

    public class Field
    {
        internal readonly Dictionary<string, GroupFooterTypes> footerTypes = new Dictionary<string, GroupFooterTypes>();
        internal readonly Dictionary<string, string> footerExpressions = new Dictionary<string, string>();
        internal int index;

        public Field(string name, string caption, OrientationConstants orientation)
        {
            Name = name; Caption = caption; VarName = name; Orientation = orientation;
        }
        public string Name { get; }
        public string Caption { get; set; }
        public string VarName { get; set; }
        public OrientationConstants Orientation { get; set; }
        public short Position { get; set; }
        public string GroupFooterCaption { get; set; } = "Total";
        public bool GroupFooterVisible { get => footerVisible; set { footerVisible = value; Changed?.Invoke(); } }
        private bool footerVisible;
        internal Action Changed;
        public string NumberFormat { get; set; } = "";
        public AggregateFunctions AggregateFunc { get; set; }
        public bool Calculated { get; set; }
        public bool Visible { get; set; } = true;
        public SortOrderConstants SortOrder { get; set; }

        public void set_GroupFooterType(object dataVarName, GroupFooterTypes type) { footerTypes[dataVarName.ToString()] = type; }
        public void set_GroupFooterExpression(object dataVarName, string expression) { footerExpressions[dataVarName.ToString()] = expression; }

        internal string FooterExpression(string dataVarName) =>
            footerTypes.TryGetValue(dataVarName, out var t) && t == GroupFooterTypes.xlGroupFooterExpression
            && footerExpressions.TryGetValue(dataVarName, out var e) ? e : null;
    }

    public class Fields
    {
        internal readonly List<Field> list = new List<Field>();
        internal Action changed;
        internal Fields() { }
        internal Fields(IEnumerable<Field> fields) { list.AddRange(fields); }

        public Field Add(string name, string caption, OrientationConstants orientation)
        {
            var f = new Field(name, caption, orientation);
            f.Position = (short)list.Count(x => x.Orientation == orientation);
            f.index = list.Count;
            f.Changed = changed;
            list.Add(f);
            return f;
        }
        public void DeleteAll() { list.Clear(); }
        public int Count() => list.Count;
        public Field Item(int index) => list[index];
        public Field ItemByVarName(string varName) => list.FirstOrDefault(f => f.VarName == varName);
    }
}
