using System;
using System.Drawing;
using System.Windows.Forms;
using Normetro.Frame.Common;

namespace Normetro.Frame.WinUI
{
    /// <summary>
    /// The POS payment-card dialog: the cashier types or scans a code, checks it (btChk), and OK
    /// (btOK) posts the payment through GetVerify(amount, code) to the POS's payment panel. On a
    /// refund (amount due below zero) OK reverses with the negative amount. A plain card takes the
    /// amount due; a card of a platform overrides the check and the verify, and one that implements IPosCard
    /// also gets the POS's submit hooks for the payments it posted.
    /// </summary>
    public class PosCard : FormBase
    {
        protected Label lbDocNo;
        protected TextBox txDocNo;
        protected Button btChk;
        protected Label lbPrice;
        protected NumericUpDown nPrice;
        protected Button btOK;
        protected Label lbRst;

        /// <summary>The POS's payment panel of the current sale.</summary>
        protected PosPay posPay;
        /// <summary>The amount still due when the card was opened.</summary>
        protected decimal needPay;
        /// <summary>The most the card may pay (the least, negative, on a refund).</summary>
        protected decimal maxPrice;

        public PosCard()
        {
            lbDocNo = new Label { Text = "券号：", Location = new Point(12, 15), AutoSize = true };
            txDocNo = new TextBox { Location = new Point(80, 12), Width = 300, CharacterCasing = CharacterCasing.Upper };
            btChk = new Button { Text = "校验", Location = new Point(390, 10), Width = 80 };
            lbPrice = new Label { Text = "金额：", Location = new Point(12, 50), AutoSize = true };
            nPrice = new NumericUpDown { Location = new Point(80, 47), Width = 120, DecimalPlaces = 2, Minimum = -9999999, Maximum = 9999999 };
            btOK = new Button { Text = "确定", Location = new Point(390, 45), Width = 80, Visible = false };
            lbRst = new Label { Location = new Point(12, 85), Size = new Size(460, 40), ForeColor = Color.Red };
            Controls.AddRange(new Control[] { lbDocNo, txDocNo, btChk, lbPrice, nPrice, btOK, lbRst });
            btChk.Click += (s, e) => Try(() => btChk_Click(s, e));
            btOK.Click += (s, e) => Try(() => btOK_Click(s, e));
        }

        /// <summary>Takes the payment panel and the amount due from the running POS.</summary>
        public override void OnLoad()
        {
            base.OnLoad();
            posPay = PosMain.Instance.Pay;
            needPay = posPay.NeedPay;
            if (needPay < 0)
            {
                maxPrice = needPay;
                nPrice.Value = needPay;
                btOK.Visible = true;
                AcceptButton = btOK;
            }
            else
                AcceptButton = btChk;
        }

        /// <summary>Checks the code; a plain card accepts it for the amount due.</summary>
        protected virtual void btChk_Click(object sender, EventArgs e)
        {
            if (txDocNo.Text.Trim().Length == 0)
            {
                ShowMessage("请输入券号");
                return;
            }
            maxPrice = needPay;
            nPrice.Value = needPay;
            btOK.Visible = true;
            AcceptButton = btOK;
            lbRst.Text = "可以使用";
            lbRst.ForeColor = Color.Black;
        }

        /// <summary>Posts the payment (or on a refund its reversal) and closes on success.</summary>
        protected virtual void btOK_Click(object sender, EventArgs e)
        {
            decimal amt = needPay < 0 ? Math.Max(nPrice.Value, maxPrice) : Math.Min(nPrice.Value, maxPrice);
            string docNo = txDocNo.Text;
            if (!GetVerify(amt, docNo))
                return;
            posPay.AddPayed(amt, docNo, this as IPosCard);
            DialogResult = DialogResult.OK;
            if (Visible && !Modal)
                Close();
        }

        /// <summary>Verifies the payment of amt with the code docNo; a negative amt reverses it.</summary>
        public virtual bool GetVerify(decimal amt, string docNo) => true;

        private void Try(Action act)
        {
            try
            {
                act();
            }
            catch (Exception ex)
            {
                ShowWarning(ex);
            }
        }
    }
}
