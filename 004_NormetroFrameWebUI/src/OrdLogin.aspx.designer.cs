namespace Normetro.Frame.WebUI
{
    public partial class OrdLogin
    {
        protected global::FineUI.Label lbMsg;

        protected global::FineUI.TextBox txCid;

        protected global::FineUI.TextBox txUid;

        protected global::FineUI.TextBox txPwd;

        protected global::FineUI.Button btLogin;
    }
}
