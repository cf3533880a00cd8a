namespace Normetro.Frame.WinUI
{
    /// <summary>
    /// A payment card the POS opens for a pay type: the POS posts the payment through GetVerify
    /// (a negative amount reverses it, as on a refund) and calls one of the submit hooks once it has
    /// tried to save the sale.
    /// </summary>
    public interface IPosCard
    {
        bool GetVerify(decimal amt, string docNo);
        bool GetSubmitSuccessVerify(decimal amt, string docNo);
        bool GetSubmitFailedVerify(decimal amt, string docNo);
    }
}
