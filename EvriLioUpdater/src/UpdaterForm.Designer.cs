namespace EvriLioUpdater
{
    partial class UpdaterForm
    {
        /// <summary>
        ///  Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Panel? panelMain;
        private System.Windows.Forms.Label? labelIcon;
        private System.Windows.Forms.Label? labelHeading;
        private System.Windows.Forms.Label? labelStatus;
        private System.Windows.Forms.ProgressBar? progressBarUpdate;
        private System.Windows.Forms.Label? labelProgress;

        /// <summary>
        ///  Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                components?.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        ///  Required method for Designer support - do not modify
        ///  the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();

            panelMain = new System.Windows.Forms.Panel();
            labelIcon = new System.Windows.Forms.Label();
            labelHeading = new System.Windows.Forms.Label();
            labelStatus = new System.Windows.Forms.Label();
            progressBarUpdate = new System.Windows.Forms.ProgressBar();
            labelProgress = new System.Windows.Forms.Label();

            panelMain.SuspendLayout();
            SuspendLayout();

            // panelMain
            panelMain.Controls.Add(labelIcon);
            panelMain.Controls.Add(labelHeading);
            panelMain.Controls.Add(labelStatus);
            panelMain.Controls.Add(progressBarUpdate);
            panelMain.Controls.Add(labelProgress);
            panelMain.Location = new System.Drawing.Point(0, 0);
            panelMain.Name = "panelMain";
            panelMain.Size = new System.Drawing.Size(472, 177);
            panelMain.TabIndex = 0;

            // labelIcon
            labelIcon.Font = new System.Drawing.Font("Segoe UI Symbol", 30F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            labelIcon.Location = new System.Drawing.Point(20, 22);
            labelIcon.Name = "labelIcon";
            labelIcon.Size = new System.Drawing.Size(54, 54);
            labelIcon.TabIndex = 0;
            labelIcon.Text = "↻";
            labelIcon.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;

            // labelHeading
            labelHeading.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            labelHeading.Location = new System.Drawing.Point(86, 34);
            labelHeading.Name = "labelHeading";
            labelHeading.Size = new System.Drawing.Size(355, 24);
            labelHeading.TabIndex = 1;
            labelHeading.Text = "Updating EvriLio";
            labelHeading.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            // labelStatus
            labelStatus.Location = new System.Drawing.Point(86, 70);
            labelStatus.Name = "labelStatus";
            labelStatus.Size = new System.Drawing.Size(355, 36);
            labelStatus.TabIndex = 2;
            labelStatus.Text = "Preparing update...";
            labelStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            // progressBarUpdate
            progressBarUpdate.Location = new System.Drawing.Point(40, 113);
            progressBarUpdate.Name = "progressBarUpdate";
            progressBarUpdate.Size = new System.Drawing.Size(392, 22);
            progressBarUpdate.TabIndex = 3;

            // labelProgress
            labelProgress.Location = new System.Drawing.Point(40, 144);
            labelProgress.Name = "labelProgress";
            labelProgress.Size = new System.Drawing.Size(392, 22);
            labelProgress.TabIndex = 4;
            labelProgress.Text = "0%";
            labelProgress.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            // UpdaterForm
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(472, 177);
            Controls.Add(panelMain);
            Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "UpdaterForm";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "EvriLio Updater";

            panelMain.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
