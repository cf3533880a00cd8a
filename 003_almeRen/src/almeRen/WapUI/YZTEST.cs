/*
 * A console form where a date range and a comma-separated code box drive nine buttons that share
 * one click handler. The handler picks the YZHelper call by sender and reports completion or shows
 * the exception. OnLoad must run before any click, as it builds the helper from the form's CID and
 * DB.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Normetro.Frame.Common;
using Normetro.Frame.WinUI;

namespace almeRen.WapUI
{
    public class YZTest : FormBase
    {
        private Button btGetStyle;
        private Button btGetRetail;
        private DateTimePicker dtBeg;
        private Label label1;
        private Label label2;
        private TextBox txCode;
        private System.Windows.Forms.GroupBox gbMain;
        private DateTimePicker dtEnd;
        private Label label3;
        private System.Windows.Forms.Panel plChild;
        private Normetro.Frame.Common.UserWait userWait1;
        /// <summary>
        /// Set in OnLoad and null before it.
        /// </summary>
        private YZHelper helper;
        private Button btSetExp;
        private Button btGetVip;
        private Button btGetExp;
        private Button btGetMsg;
        private Button btSetCount;
        private Button btToken;
        private Button btSetStock;

        public YZTest()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.btGetStyle = new System.Windows.Forms.Button();
            this.btGetRetail = new System.Windows.Forms.Button();
            this.btSetStock = new System.Windows.Forms.Button();
            this.dtBeg = new System.Windows.Forms.DateTimePicker();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.txCode = new System.Windows.Forms.TextBox();
            this.gbMain = new System.Windows.Forms.GroupBox();
            this.dtEnd = new System.Windows.Forms.DateTimePicker();
            this.label3 = new System.Windows.Forms.Label();
            this.btSetExp = new System.Windows.Forms.Button();
            this.btGetMsg = new System.Windows.Forms.Button();
            this.btSetCount = new System.Windows.Forms.Button();
            this.btGetVip = new System.Windows.Forms.Button();
            this.btGetExp = new System.Windows.Forms.Button();
            this.plChild = new System.Windows.Forms.Panel();
            this.userWait1 = new Normetro.Frame.Common.UserWait();
            this.btToken = new System.Windows.Forms.Button();
            this.gbMain.SuspendLayout();
            this.SuspendLayout();
            // 
            // btGetStyle
            // 
            this.btGetStyle.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.btGetStyle.Location = new System.Drawing.Point(65, 185);
            this.btGetStyle.Name = "btGetStyle";
            this.btGetStyle.Size = new System.Drawing.Size(157, 45);
            this.btGetStyle.TabIndex = 0;
            this.btGetStyle.Text = "获取商品";
            this.btGetStyle.UseVisualStyleBackColor = true;
            this.btGetStyle.Click += new System.EventHandler(this.button1_Click);
            // 
            // btGetRetail
            // 
            this.btGetRetail.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.btGetRetail.Location = new System.Drawing.Point(65, 119);
            this.btGetRetail.Name = "btGetRetail";
            this.btGetRetail.Size = new System.Drawing.Size(157, 45);
            this.btGetRetail.TabIndex = 0;
            this.btGetRetail.Text = "获取时间内订单";
            this.btGetRetail.UseVisualStyleBackColor = true;
            this.btGetRetail.Click += new System.EventHandler(this.button1_Click);
            // 
            // btSetStock
            // 
            this.btSetStock.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.btSetStock.Location = new System.Drawing.Point(259, 119);
            this.btSetStock.Name = "btSetStock";
            this.btSetStock.Size = new System.Drawing.Size(179, 45);
            this.btSetStock.TabIndex = 0;
            this.btSetStock.Text = "上传时间内变动库存";
            this.btSetStock.UseVisualStyleBackColor = true;
            this.btSetStock.Click += new System.EventHandler(this.button1_Click);
            // 
            // dtBeg
            // 
            this.dtBeg.CustomFormat = "yyyy-MM-dd HH:mm:ss";
            this.dtBeg.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.dtBeg.Location = new System.Drawing.Point(146, 43);
            this.dtBeg.Name = "dtBeg";
            this.dtBeg.Size = new System.Drawing.Size(151, 21);
            this.dtBeg.TabIndex = 1;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.label1.Location = new System.Drawing.Point(43, 46);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(93, 16);
            this.label1.TabIndex = 2;
            this.label1.Text = "时间范围：";
            // 
            // label2
            // 
            this.label2.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.label2.Location = new System.Drawing.Point(24, 81);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(116, 27);
            this.label2.TabIndex = 3;
            this.label2.Text = "编号（逗号分隔）：";
            // 
            // txCode
            // 
            this.txCode.Location = new System.Drawing.Point(146, 78);
            this.txCode.Name = "txCode";
            this.txCode.Size = new System.Drawing.Size(325, 21);
            this.txCode.TabIndex = 4;
            // 
            // gbMain
            // 
            this.gbMain.Controls.Add(this.dtEnd);
            this.gbMain.Controls.Add(this.label3);
            this.gbMain.Controls.Add(this.label1);
            this.gbMain.Controls.Add(this.btSetExp);
            this.gbMain.Controls.Add(this.btSetStock);
            this.gbMain.Controls.Add(this.txCode);
            this.gbMain.Controls.Add(this.dtBeg);
            this.gbMain.Controls.Add(this.label2);
            this.gbMain.Controls.Add(this.btGetMsg);
            this.gbMain.Controls.Add(this.btSetCount);
            this.gbMain.Controls.Add(this.btGetVip);
            this.gbMain.Controls.Add(this.btGetRetail);
            this.gbMain.Controls.Add(this.btToken);
            this.gbMain.Controls.Add(this.btGetExp);
            this.gbMain.Controls.Add(this.btGetStyle);
            this.gbMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gbMain.Location = new System.Drawing.Point(3, 3);
            this.gbMain.Name = "gbMain";
            this.gbMain.Size = new System.Drawing.Size(720, 511);
            this.gbMain.TabIndex = 5;
            this.gbMain.TabStop = false;
            this.gbMain.Text = "有赞接口控制台";
            // 
            // dtEnd
            // 
            this.dtEnd.CustomFormat = "yyyy-MM-dd HH:mm:ss";
            this.dtEnd.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.dtEnd.Location = new System.Drawing.Point(326, 43);
            this.dtEnd.Name = "dtEnd";
            this.dtEnd.Size = new System.Drawing.Size(145, 21);
            this.dtEnd.TabIndex = 1;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.label3.Location = new System.Drawing.Point(300, 46);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(25, 16);
            this.label3.TabIndex = 2;
            this.label3.Text = "到";
            // 
            // btSetExp
            // 
            this.btSetExp.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.btSetExp.Location = new System.Drawing.Point(259, 185);
            this.btSetExp.Name = "btSetExp";
            this.btSetExp.Size = new System.Drawing.Size(212, 45);
            this.btSetExp.TabIndex = 0;
            this.btSetExp.Text = "上传时间内发货信息";
            this.btSetExp.UseVisualStyleBackColor = true;
            this.btSetExp.Click += new System.EventHandler(this.button1_Click);
            // 
            // btGetMsg
            // 
            this.btGetMsg.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.btGetMsg.Location = new System.Drawing.Point(259, 321);
            this.btGetMsg.Name = "btGetMsg";
            this.btGetMsg.Size = new System.Drawing.Size(157, 45);
            this.btGetMsg.TabIndex = 0;
            this.btGetMsg.Text = "处理推送消息";
            this.btGetMsg.UseVisualStyleBackColor = true;
            this.btGetMsg.Click += new System.EventHandler(this.button1_Click);
            // 
            // btSetCount
            // 
            this.btSetCount.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.btSetCount.Location = new System.Drawing.Point(259, 254);
            this.btSetCount.Name = "btSetCount";
            this.btSetCount.Size = new System.Drawing.Size(157, 45);
            this.btSetCount.TabIndex = 0;
            this.btSetCount.Text = "上传积分";
            this.btSetCount.UseVisualStyleBackColor = true;
            this.btSetCount.Click += new System.EventHandler(this.button1_Click);
            // 
            // btGetVip
            // 
            this.btGetVip.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.btGetVip.Location = new System.Drawing.Point(65, 254);
            this.btGetVip.Name = "btGetVip";
            this.btGetVip.Size = new System.Drawing.Size(157, 45);
            this.btGetVip.TabIndex = 0;
            this.btGetVip.Text = "获取时间内VIP";
            this.btGetVip.UseVisualStyleBackColor = true;
            this.btGetVip.Click += new System.EventHandler(this.button1_Click);
            // 
            // btGetExp
            // 
            this.btGetExp.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.btGetExp.Location = new System.Drawing.Point(65, 321);
            this.btGetExp.Name = "btGetExp";
            this.btGetExp.Size = new System.Drawing.Size(157, 45);
            this.btGetExp.TabIndex = 0;
            this.btGetExp.Text = "获取快递公司";
            this.btGetExp.UseVisualStyleBackColor = true;
            this.btGetExp.Click += new System.EventHandler(this.button1_Click);
            // 
            // plChild
            // 
            this.plChild.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.plChild.Location = new System.Drawing.Point(9, 23);
            this.plChild.Name = "plChild";
            this.plChild.Size = new System.Drawing.Size(708, 485);
            this.plChild.TabIndex = 12;
            // 
            // userWait1
            // 
            this.userWait1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.userWait1.BackColor = System.Drawing.Color.Transparent;
            this.userWait1.Location = new System.Drawing.Point(3, 3);
            this.userWait1.Name = "userWait1";
            this.userWait1.Padding = new System.Windows.Forms.Padding(25);
            this.userWait1.Size = new System.Drawing.Size(720, 511);
            this.userWait1.TabIndex = 13;
            this.userWait1.Visible = false;
            // 
            // btToken
            // 
            this.btToken.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.btToken.Location = new System.Drawing.Point(65, 394);
            this.btToken.Name = "btToken";
            this.btToken.Size = new System.Drawing.Size(157, 45);
            this.btToken.TabIndex = 0;
            this.btToken.Text = "授权商铺Code获取Token";
            this.btToken.UseVisualStyleBackColor = true;
            this.btToken.Click += new System.EventHandler(this.button1_Click);
            // 
            // YZTest
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(6, 14);
            this.BackColor = System.Drawing.SystemColors.Window;
            this.ClientSize = new System.Drawing.Size(726, 517);
            this.Controls.Add(this.gbMain);
            this.Controls.Add(this.userWait1);
            this.Controls.Add(this.plChild);
            this.Name = "YZTest";
            this.Padding = new System.Windows.Forms.Padding(3);
            this.Text = "FormBase";
            this.gbMain.ResumeLayout(false);
            this.gbMain.PerformLayout();
            this.ResumeLayout(false);

        }

        public override void OnLoad()
        {
            this.helper = new YZHelper(this.CID, this.DB);
            // End defaults to tomorrow's midnight so all of today falls in the range; the start
            // picker keeps its own default.
            this.dtEnd.Value = DateTime.Today.AddDays(1);
        }

        private void button1_Click(object sender, EventArgs e)
        {
            try
            {
                // Senders are compared by reference; SetStock ignores the code box and
                // GetTokenByCode uses only it.
                if (sender == btGetStyle)
                    helper.GetStyle(dtBeg.Value, dtEnd.Value, txCode.Text);
                else if (sender == btGetExp)
                    helper.GetExp(dtBeg.Value, dtEnd.Value, txCode.Text);
                else if (sender == btGetRetail)
                    helper.GetRetail(dtBeg.Value, dtEnd.Value, txCode.Text);
                else if (sender == btSetStock)
                    helper.SetStock(dtBeg.Value, dtEnd.Value);
                else if (sender == btSetExp)
                    helper.SetExp(dtBeg.Value, dtEnd.Value, txCode.Text);
                else if (sender == btGetVip)
                {
                    // When Func.IsNull reports the box empty, VIPs are fetched by date range;
                    // otherwise they are fetched by the entered codes alone.
                    if (Func.IsNull(txCode.Text))
                        helper.GetVip(dtBeg.Value, dtEnd.Value, txCode.Text);
                    else
                        helper.GetVip(txCode.Text);
                }
                else if (sender == btGetMsg)
                    helper.GetMsg(dtBeg.Value, dtEnd.Value, txCode.Text);
                else if (sender == btSetCount)
                    helper.SetCount(dtBeg.Value, dtEnd.Value, txCode.Text);
                else if (sender == btToken)
                    helper.GetTokenByCode(txCode.Text);

                // Reached only if the chosen call returned without throwing.
                this.ShowMessage("执行完成，请查看日志！");
            }
            catch (Exception x)
            {
                this.ShowWarning(x);
            }
        }
    }
}
