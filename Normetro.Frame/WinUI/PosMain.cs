using System.Collections.Specialized;
using Normetro.Frame.Common;

namespace Normetro.Frame.WinUI
{
    /// <summary>
    /// The POS main window as its payment cards see it: the store, the current sale and its
    /// payment panel. The one instance of the running POS is PosMain.Instance.
    /// </summary>
    public class PosMain : FormBase
    {
        public static PosMain Instance { get; set; }

        public int StoreId { get; set; }

        /// <summary>The id of the current sale.</summary>
        public string MasterId { get; set; }

        public PosPay Pay { get; } = new PosPay();

        /// <summary>
        /// The POS of a config: store POS.StoreId, sale POS.MasterId of POS.Amount (negative for a
        /// refund), paid with pay type POS.PayType (named POS.PayName).
        /// </summary>
        public static PosMain FromConfig(NameValueCollection settings)
        {
            var pos = new PosMain { StoreId = settings["POS.StoreId"].ConvertInt(), MasterId = settings["POS.MasterId"] };
            pos.Pay.Amount = settings["POS.Amount"].ConvertMoney();
            pos.Pay.SelPayType = new Triobject(settings["POS.PayName"], null, null, settings["POS.PayType"].ConvertInt());
            return pos;
        }

        /// <summary>
        /// Runs the submit hooks of the cards that posted payment lines, after the sale was saved
        /// (or failed to save), as the POS does.
        /// </summary>
        public bool Submitted(bool saved)
        {
            bool ok = true;
            foreach (Triobject t in Pay.ArPayed)
            {
                if (t.Third is IPosCard card)
                    ok &= saved ? card.GetSubmitSuccessVerify(Func.ConvertMoney(t.First), t.Second.ConvertStr())
                                : card.GetSubmitFailedVerify(Func.ConvertMoney(t.First), t.Second.ConvertStr());
            }
            return ok;
        }
    }
}
