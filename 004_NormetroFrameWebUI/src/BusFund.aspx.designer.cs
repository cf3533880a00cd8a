namespace Normetro.Frame.WebUI
{
    public partial class BusFund
    {
        protected global::System.Web.UI.WebControls.Literal litDetail;
    }
}
