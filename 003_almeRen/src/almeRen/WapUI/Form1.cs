/*
 * Blank designer form on FormBase titled Form1; its only state is the components container,
 * released in Dispose.
 */
using System.Drawing;
using System.Windows.Forms;

using Normetro.Frame.Common;
using Normetro.Frame.WinUI;

namespace almeRen.WapUI
{
    public class Form1 : FormBase
    {
        /// <summary>
        /// Created in InitializeComponent and null until the constructor runs it.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public Form1()
        {
            //
            // Windows 窗体设计器支持所必需的
            //
            InitializeComponent();
        }


        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Only an explicit dispose releases the container; the base class is disposed in both
            // cases.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码
        /// <summary>
        /// 设计器支持所需的方法 - 不要使用代码编辑器修改
        /// 此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            // 
            // Form1
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Text = "Form1";

        }
        #endregion
    }
}
