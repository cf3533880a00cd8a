namespace Normetro.Frame.Common
{
    /// <summary>
    /// Three values and a tag carried together, as the POS keeps its list entries: a paid line is
    /// (amount, document number, the card that posted it) tagged with its pay type.
    /// </summary>
    public class Triobject
    {
        public Triobject(object first, object second, object third, object tag)
        {
            First = first;
            Second = second;
            Third = third;
            Tag = tag;
        }

        public object First { get; set; }
        public object Second { get; set; }
        public object Third { get; set; }
        public object Tag { get; set; }
    }
}
