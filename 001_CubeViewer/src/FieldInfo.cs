namespace CubeViewer
{
    /// <summary>
    /// A dimension field of the open report: its VarName ("D" + id) and caption.
    /// </summary>
    public class FieldInfo
    {
        public string FieldID { get; set; }
        public string FieldName { get; set; }
    }
}
