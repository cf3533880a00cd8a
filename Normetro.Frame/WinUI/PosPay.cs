using System.Collections;
using Normetro.Frame.Common;

namespace Normetro.Frame.WinUI
{
    /// <summary>
    /// The POS payment panel of the current sale: the amount of the sale, the pay type the cashier
    /// selected and the payment lines posted so far.
    /// </summary>
    public class PosPay
    {
        /// <summary>The amount of the sale (negative for a refund).</summary>
        public decimal Amount { get; set; }

        /// <summary>The selected pay type; its Tag is the pay type id, First its name.</summary>
        public Triobject SelPayType { get; set; }

        /// <summary>The posted payment lines: Triobject(amount, document number, card, pay type id).</summary>
        public ArrayList ArPayed { get; } = new ArrayList();

        public decimal Payed
        {
            get
            {
                decimal sum = 0;
                foreach (Triobject t in ArPayed)
                    sum += Func.ConvertMoney(t.First);
                return sum;
            }
        }

        /// <summary>The amount still due.</summary>
        public decimal NeedPay => Amount - Payed;

        /// <summary>Posts a payment line of the selected pay type.</summary>
        public Triobject AddPayed(decimal amt, string docNo, IPosCard card)
        {
            var line = new Triobject(amt, docNo, card, SelPayType?.Tag);
            ArPayed.Add(line);
            return line;
        }
    }
}
