namespace Garranix.Tools
{
    partial class Form1
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.pbLogoRight = new System.Windows.Forms.PictureBox();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.lblDescription = new System.Windows.Forms.Label();
            this.lblNotificationText1 = new System.Windows.Forms.Label();
            this.lblNotificationText2 = new System.Windows.Forms.Label();
            this.pnlNotification = new System.Windows.Forms.Panel();
            this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
            this.btnAbort = new System.Windows.Forms.Button();
            this.btnMinimize = new System.Windows.Forms.Button();
            this.btnStart = new System.Windows.Forms.Button();
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.pbLogoRight)).BeginInit();
            this.pnlNotification.SuspendLayout();
            this.flowLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // pbLogoRight
            // 
            this.pbLogoRight.BackColor = System.Drawing.Color.Transparent;
            this.pbLogoRight.Image = ((System.Drawing.Image)(resources.GetObject("pbLogoRight.Image")));
            this.pbLogoRight.Location = new System.Drawing.Point(374, 7);
            this.pbLogoRight.Name = "pbLogoRight";
            this.pbLogoRight.Size = new System.Drawing.Size(123, 35);
            this.pbLogoRight.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pbLogoRight.TabIndex = 2;
            this.pbLogoRight.TabStop = false;
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(10, 116);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(480, 23);
            this.progressBar1.TabIndex = 4;
            // 
            // lblDescription
            // 
            this.lblDescription.Location = new System.Drawing.Point(21, 52);
            this.lblDescription.Name = "lblDescription";
            this.lblDescription.Size = new System.Drawing.Size(459, 53);
            this.lblDescription.TabIndex = 7;
            this.lblDescription.Text = "Met de tool werk je LORROLIO software bij naar de nieuwste versie.";
            this.lblDescription.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lblNotificationText1
            // 
            this.lblNotificationText1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblNotificationText1.Location = new System.Drawing.Point(0, 32);
            this.lblNotificationText1.Name = "lblNotificationText1";
            this.lblNotificationText1.Size = new System.Drawing.Size(491, 13);
            this.lblNotificationText1.TabIndex = 0;
            this.lblNotificationText1.Text = "De installatie begint zodra alle kassa's zijn afgesloten, nog actief:";
            this.lblNotificationText1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lblNotificationText2
            // 
            this.lblNotificationText2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblNotificationText2.Location = new System.Drawing.Point(0, 52);
            this.lblNotificationText2.Name = "lblNotificationText2";
            this.lblNotificationText2.Size = new System.Drawing.Size(491, 40);
            this.lblNotificationText2.TabIndex = 1;
            this.lblNotificationText2.Text = "Kassa 1, Kassa 2, Kassa 3, Kassa 4";
            this.lblNotificationText2.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // pnlNotification
            // 
            this.pnlNotification.Controls.Add(this.lblNotificationText2);
            this.pnlNotification.Controls.Add(this.lblNotificationText1);
            this.pnlNotification.Location = new System.Drawing.Point(7, 45);
            this.pnlNotification.Name = "pnlNotification";
            this.pnlNotification.Size = new System.Drawing.Size(491, 100);
            this.pnlNotification.TabIndex = 9;
            this.pnlNotification.Visible = false;
            // 
            // flowLayoutPanel1
            // 
            this.flowLayoutPanel1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.flowLayoutPanel1.Controls.Add(this.btnAbort);
            this.flowLayoutPanel1.Controls.Add(this.btnMinimize);
            this.flowLayoutPanel1.Controls.Add(this.btnStart);
            this.flowLayoutPanel1.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.flowLayoutPanel1.Location = new System.Drawing.Point(10, 151);
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            this.flowLayoutPanel1.Size = new System.Drawing.Size(487, 35);
            this.flowLayoutPanel1.TabIndex = 10;
            // 
            // btnAbort
            // 
            this.btnAbort.AutoSize = true;
            this.btnAbort.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.btnAbort.BackColor = System.Drawing.Color.DarkGray;
            this.btnAbort.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnAbort.Location = new System.Drawing.Point(412, 3);
            this.btnAbort.Name = "btnAbort";
            this.btnAbort.Padding = new System.Windows.Forms.Padding(15, 1, 15, 1);
            this.btnAbort.Size = new System.Drawing.Size(72, 25);
            this.btnAbort.TabIndex = 8;
            this.btnAbort.Text = "&Abort";
            this.btnAbort.UseVisualStyleBackColor = false;
            this.btnAbort.Click += new System.EventHandler(this.btnAbort_Click_1);
            // 
            // btnMinimize
            // 
            this.btnMinimize.AutoSize = true;
            this.btnMinimize.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.btnMinimize.BackColor = System.Drawing.Color.DarkGray;
            this.btnMinimize.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnMinimize.Location = new System.Drawing.Point(319, 3);
            this.btnMinimize.Name = "btnMinimize";
            this.btnMinimize.Padding = new System.Windows.Forms.Padding(15, 1, 15, 1);
            this.btnMinimize.Size = new System.Drawing.Size(87, 25);
            this.btnMinimize.TabIndex = 9;
            this.btnMinimize.Text = "&Minimize";
            this.btnMinimize.UseVisualStyleBackColor = false;
            this.btnMinimize.Click += new System.EventHandler(this.btnMinimize_Click);
            // 
            // btnStart
            // 
            this.btnStart.AutoSize = true;
            this.btnStart.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.btnStart.BackColor = System.Drawing.Color.DarkGray;
            this.btnStart.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnStart.Location = new System.Drawing.Point(244, 3);
            this.btnStart.Name = "btnStart";
            this.btnStart.Padding = new System.Windows.Forms.Padding(15, 1, 15, 1);
            this.btnStart.Size = new System.Drawing.Size(69, 25);
            this.btnStart.TabIndex = 7;
            this.btnStart.Text = "&Start";
            this.btnStart.UseVisualStyleBackColor = false;
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.BalloonTipText = "AutoUpdate is still running";
            this.notifyIcon1.BalloonTipTitle = "AutoUpdate";
            this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
            this.notifyIcon1.Text = "AutoUpdate";
            this.notifyIcon1.Visible = true;
            this.notifyIcon1.Click += new System.EventHandler(this.notifyIcon1_Click);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(504, 191);
            this.Controls.Add(this.flowLayoutPanel1);
            this.Controls.Add(this.pnlNotification);
            this.Controls.Add(this.lblDescription);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.pbLogoRight);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "LORROLIO Auto Update";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.Resize += new System.EventHandler(this.Form1_Resize);
            ((System.ComponentModel.ISupportInitialize)(this.pbLogoRight)).EndInit();
            this.pnlNotification.ResumeLayout(false);
            this.flowLayoutPanel1.ResumeLayout(false);
            this.flowLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.PictureBox pbLogoRight;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Label lblDescription;
        private System.Windows.Forms.Label lblNotificationText1;
        private System.Windows.Forms.Label lblNotificationText2;
        private System.Windows.Forms.Panel pnlNotification;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel1;
        private System.Windows.Forms.Button btnAbort;
        private System.Windows.Forms.Button btnStart;
        private System.Windows.Forms.NotifyIcon notifyIcon1;
        private System.Windows.Forms.Button btnMinimize;
    }
}
