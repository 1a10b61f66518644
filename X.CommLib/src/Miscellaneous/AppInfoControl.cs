using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace X.CommLib.Miscellaneous
{
    internal class AppInfoControl : UserControl
    {
        public AppInfoControl(ProductAppInfo appInfo = null)
        {
            _appInfo = appInfo;
            InitializeComponent();
        }

        /// <summary>
        /// Load replaces the designer's placeholder texts; each field reads empty when no info was
        /// given.
        /// </summary>
        private void AppInfoControl_Load(object sender, EventArgs e)
        {
            nameLabel.Text = _appInfo == null ? string.Empty : _appInfo.AssemblyTitle;
            verLabel.Text = _appInfo == null ? string.Empty : _appInfo.ProductVersion;
            companyLabel.Text = _appInfo == null ? string.Empty : _appInfo.AssemblyCompany;
            copyrightLabel.Text = _appInfo == null ? string.Empty : _appInfo.AssemblyCopyright;
            descriptionLabel.Text = _appInfo == null ? string.Empty : _appInfo.AssemblyDescription;
        }

        #region Fields

        private readonly ProductAppInfo _appInfo;

        #endregion

        /// <summary>
        /// Releases the designer's component container before the base control is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary> 
        /// 必需的设计器变量。
        /// </summary>
        private IContainer components;

        /// <summary>
        /// label1, label4, label6, label8 and label10 are fixed captions; the five named labels
        /// receive their values at Load.
        /// </summary>
        private Label label1;
        private Label nameLabel;
        private Label verLabel;
        private Label label4;
        private Label companyLabel;
        private Label label6;
        private Label copyrightLabel;
        private Label label8;
        /// <summary>
        /// The description label is the only one not auto-sized: it has a fixed 385 by 48 size and
        /// is anchored left and right, so long text wraps and the label widens with the control.
        /// </summary>
        private Label descriptionLabel;
        private Label label10;

        /// <summary> 
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.nameLabel = new System.Windows.Forms.Label();
            this.verLabel = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.companyLabel = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.copyrightLabel = new System.Windows.Forms.Label();
            this.label8 = new System.Windows.Forms.Label();
            this.descriptionLabel = new System.Windows.Forms.Label();
            this.label10 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(42, 28);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(65, 12);
            this.label1.TabIndex = 0;
            this.label1.Text = "程序名称：";
            // 
            // nameLabel
            // 
            this.nameLabel.AutoSize = true;
            this.nameLabel.Location = new System.Drawing.Point(119, 28);
            this.nameLabel.Name = "nameLabel";
            this.nameLabel.Size = new System.Drawing.Size(41, 12);
            this.nameLabel.TabIndex = 1;
            this.nameLabel.Text = "label2";
            // 
            // verLabel
            // 
            this.verLabel.AutoSize = true;
            this.verLabel.Location = new System.Drawing.Point(119, 62);
            this.verLabel.Name = "verLabel";
            this.verLabel.Size = new System.Drawing.Size(41, 12);
            this.verLabel.TabIndex = 3;
            this.verLabel.Text = "label3";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(42, 62);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(65, 12);
            this.label4.TabIndex = 2;
            this.label4.Text = "程序版本：";
            // 
            // companyLabel
            // 
            this.companyLabel.AutoSize = true;
            this.companyLabel.Location = new System.Drawing.Point(119, 96);
            this.companyLabel.Name = "companyLabel";
            this.companyLabel.Size = new System.Drawing.Size(41, 12);
            this.companyLabel.TabIndex = 5;
            this.companyLabel.Text = "label5";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(42, 96);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(41, 12);
            this.label6.TabIndex = 4;
            this.label6.Text = "公司：";
            // 
            // copyrightLabel
            // 
            this.copyrightLabel.AutoSize = true;
            this.copyrightLabel.Location = new System.Drawing.Point(119, 130);
            this.copyrightLabel.Name = "copyrightLabel";
            this.copyrightLabel.Size = new System.Drawing.Size(41, 12);
            this.copyrightLabel.TabIndex = 7;
            this.copyrightLabel.Text = "label7";
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(42, 130);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(41, 12);
            this.label8.TabIndex = 6;
            this.label8.Text = "版权：";
            // 
            // descriptionLabel
            // 
            this.descriptionLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.descriptionLabel.Location = new System.Drawing.Point(119, 164);
            this.descriptionLabel.Name = "descriptionLabel";
            this.descriptionLabel.Size = new System.Drawing.Size(385, 48);
            this.descriptionLabel.TabIndex = 9;
            this.descriptionLabel.Text = "label9";
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(42, 164);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(41, 12);
            this.label10.TabIndex = 8;
            this.label10.Text = "说明：";
            // 
            // AppInfoControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.descriptionLabel);
            this.Controls.Add(this.label10);
            this.Controls.Add(this.copyrightLabel);
            this.Controls.Add(this.label8);
            this.Controls.Add(this.companyLabel);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.verLabel);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.nameLabel);
            this.Controls.Add(this.label1);
            this.Name = "AppInfoControl";
            this.Size = new System.Drawing.Size(536, 377);
            this.Load += new System.EventHandler(this.AppInfoControl_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
