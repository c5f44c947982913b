#pragma warning disable WFO5001

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace TdmsLite
{
    public class AboutForm : Form
    {
        private const string ThirdPartyNoticesFileName = "THIRD-PARTY-NOTICES.txt";

        private IContainer? components;
        private Panel pnlInformationCard = null!;
        private Label lblProductName = null!;
        private Label lblDescription = null!;
        private Label lblVersion = null!;
        private TextBox txtVersion = null!;
        private Label lblBuild = null!;
        private TextBox txtBuild = null!;
        private Label lblCopyright = null!;
        private Label lblThirdPartyInfo = null!;
        private Button btnThirdPartyNotices = null!;
        private Button btnOk = null!;

        public AboutForm()
        {
            InitializeComponent();

            // Must run after InitializeComponent, because the button field is null until that
            // method creates it.
            btnThirdPartyNotices.Click += btnThirdPartyNotices_Click;

            LoadApplicationInfo();

            ActiveControl = btnOk;
        }

        private void LoadApplicationInfo()
        {
            // GetEntryAssembly can return null, for example when hosted from unmanaged code, so
            // the assembly holding this form is the fallback.
            Assembly applicationAssembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();

            string? assemblyVersion = applicationAssembly.GetName().Version?.ToString();

            string? informationalVersion = applicationAssembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;

            string? copyright = applicationAssembly
                .GetCustomAttribute<AssemblyCopyrightAttribute>()
                ?.Copyright;

            // A missing or whitespace-only value shows "Unknown" rather than an empty box.
            txtVersion.Text = string.IsNullOrWhiteSpace(assemblyVersion)
                ? "Unknown"
                : assemblyVersion;

            txtBuild.Text = string.IsNullOrWhiteSpace(informationalVersion)
                ? "Unknown"
                : informationalVersion;

            lblCopyright.Text = string.IsNullOrWhiteSpace(copyright)
                ? "Copyright information is not set for this build."
                : copyright;
        }

        private void btnThirdPartyNotices_Click(object? sender, EventArgs e)
        {
            // The file is looked up in the application's base directory, not the current working
            // directory.
            string noticesPath = Path.Combine(
                AppContext.BaseDirectory,
                ThirdPartyNoticesFileName);

            if (!File.Exists(noticesPath))
            {
                MessageBox.Show(
                    "The third-party notices file could not be found.",
                    "Third-Party Notices",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                return;
            }

            try
            {
                // UseShellExecute lets the shell open the text file with its associated program;
                // without it the file would be started as an executable and fail.
                Process.Start(new ProcessStartInfo
                {
                    FileName = noticesPath,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "The third-party notices file could not be opened.\r\n\r\n" + ex.Message,
                    "Third-Party Notices Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The components field is never assigned here, so it stays null and only the base
            // disposal runs.
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            pnlInformationCard = new Panel();
            lblProductName = new Label();
            lblDescription = new Label();
            lblVersion = new Label();
            txtVersion = new TextBox();
            lblBuild = new Label();
            txtBuild = new TextBox();
            lblCopyright = new Label();
            lblThirdPartyInfo = new Label();
            btnThirdPartyNotices = new Button();
            btnOk = new Button();
            pnlInformationCard.SuspendLayout();
            SuspendLayout();
            //
            // pnlInformationCard
            //
            pnlInformationCard.BackColor = Color.White;
            pnlInformationCard.BorderStyle = BorderStyle.FixedSingle;
            pnlInformationCard.Controls.Add(lblProductName);
            pnlInformationCard.Controls.Add(lblDescription);
            pnlInformationCard.Controls.Add(lblVersion);
            pnlInformationCard.Controls.Add(txtVersion);
            pnlInformationCard.Controls.Add(lblBuild);
            pnlInformationCard.Controls.Add(txtBuild);
            pnlInformationCard.Controls.Add(lblCopyright);
            pnlInformationCard.Controls.Add(lblThirdPartyInfo);
            pnlInformationCard.Location = new Point(16, 16);
            pnlInformationCard.Name = "pnlInformationCard";
            pnlInformationCard.Size = new Size(528, 206);
            pnlInformationCard.TabIndex = 0;
            //
            // lblProductName
            //
            lblProductName.AutoSize = true;
            lblProductName.Font = new Font("Segoe UI", 16F, FontStyle.Bold);
            lblProductName.ForeColor = Color.FromArgb(37, 53, 65);
            lblProductName.Location = new Point(20, 16);
            lblProductName.Name = "lblProductName";
            lblProductName.Size = new Size(119, 30);
            lblProductName.TabIndex = 0;
            lblProductName.Text = "TdmsSlice";
            //
            // lblDescription
            //
            lblDescription.AutoSize = true;
            lblDescription.Font = new Font("Segoe UI", 10F, FontStyle.Regular);
            lblDescription.ForeColor = Color.FromArgb(92, 108, 120);
            lblDescription.Location = new Point(22, 48);
            lblDescription.Name = "lblDescription";
            lblDescription.Size = new Size(218, 19);
            lblDescription.TabIndex = 1;
            lblDescription.Text = "Lightweight TDMS Preview / Slicer";
            //
            // lblVersion
            //
            lblVersion.AutoSize = true;
            lblVersion.ForeColor = Color.FromArgb(37, 53, 65);
            lblVersion.Location = new Point(22, 91);
            lblVersion.Name = "lblVersion";
            lblVersion.Size = new Size(49, 17);
            lblVersion.TabIndex = 2;
            lblVersion.Text = "Version";
            //
            // txtVersion
            //
            txtVersion.BackColor = Color.FromArgb(250, 252, 253);
            txtVersion.BorderStyle = BorderStyle.FixedSingle;
            txtVersion.ForeColor = Color.FromArgb(37, 53, 65);
            txtVersion.Location = new Point(104, 87);
            txtVersion.Name = "txtVersion";
            txtVersion.ReadOnly = true;
            txtVersion.Size = new Size(398, 24);
            txtVersion.TabIndex = 3;
            txtVersion.TabStop = false;
            //
            // lblBuild
            //
            lblBuild.AutoSize = true;
            lblBuild.ForeColor = Color.FromArgb(37, 53, 65);
            lblBuild.Location = new Point(22, 123);
            lblBuild.Name = "lblBuild";
            lblBuild.Size = new Size(34, 17);
            lblBuild.TabIndex = 4;
            lblBuild.Text = "Build";
            //
            // txtBuild
            //
            txtBuild.BackColor = Color.FromArgb(250, 252, 253);
            txtBuild.BorderStyle = BorderStyle.FixedSingle;
            txtBuild.ForeColor = Color.FromArgb(37, 53, 65);
            txtBuild.Location = new Point(104, 119);
            txtBuild.Name = "txtBuild";
            txtBuild.ReadOnly = true;
            txtBuild.Size = new Size(398, 24);
            txtBuild.TabIndex = 5;
            txtBuild.TabStop = false;
            //
            // lblCopyright
            //
            lblCopyright.AutoSize = true;
            lblCopyright.ForeColor = Color.FromArgb(92, 108, 120);
            lblCopyright.Location = new Point(22, 158);
            lblCopyright.Name = "lblCopyright";
            lblCopyright.Size = new Size(83, 17);
            lblCopyright.TabIndex = 6;
            lblCopyright.Text = "Copyright ...";
            //
            // lblThirdPartyInfo
            //
            lblThirdPartyInfo.AutoSize = true;
            lblThirdPartyInfo.ForeColor = Color.FromArgb(92, 108, 120);
            lblThirdPartyInfo.Location = new Point(22, 179);
            lblThirdPartyInfo.Name = "lblThirdPartyInfo";
            lblThirdPartyInfo.Size = new Size(345, 17);
            lblThirdPartyInfo.TabIndex = 7;
            lblThirdPartyInfo.Text = "Third-party license information is available in the notices file.";
            //
            // btnThirdPartyNotices
            //
            btnThirdPartyNotices.BackColor = Color.White;
            btnThirdPartyNotices.Cursor = Cursors.Hand;
            btnThirdPartyNotices.FlatAppearance.BorderColor = Color.FromArgb(196, 209, 219);
            btnThirdPartyNotices.FlatStyle = FlatStyle.Flat;
            btnThirdPartyNotices.ForeColor = Color.FromArgb(39, 101, 138);
            btnThirdPartyNotices.Location = new Point(16, 238);
            btnThirdPartyNotices.Name = "btnThirdPartyNotices";
            btnThirdPartyNotices.Size = new Size(174, 36);
            btnThirdPartyNotices.TabIndex = 1;
            btnThirdPartyNotices.Text = "Third-Party Notices...";
            btnThirdPartyNotices.UseVisualStyleBackColor = false;
            //
            // btnOk
            //
            btnOk.BackColor = Color.FromArgb(39, 101, 138);
            btnOk.Cursor = Cursors.Hand;
            btnOk.DialogResult = DialogResult.OK;
            btnOk.FlatAppearance.BorderColor = Color.FromArgb(39, 101, 138);
            btnOk.FlatStyle = FlatStyle.Flat;
            btnOk.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
            btnOk.ForeColor = Color.White;
            btnOk.Location = new Point(454, 238);
            btnOk.Name = "btnOk";
            btnOk.Size = new Size(90, 36);
            btnOk.TabIndex = 2;
            btnOk.Text = "OK";
            btnOk.UseVisualStyleBackColor = false;
            //
            // AboutForm
            //
            AcceptButton = btnOk;
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.FromArgb(232, 238, 243);
            CancelButton = btnOk;
            ClientSize = new Size(560, 290);
            Controls.Add(btnOk);
            Controls.Add(btnThirdPartyNotices);
            Controls.Add(pnlInformationCard);
            Font = new Font("Segoe UI", 9.5F, FontStyle.Regular);
            ForeColor = Color.FromArgb(37, 53, 65);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "AboutForm";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "About TdmsSlice";
            pnlInformationCard.ResumeLayout(false);
            pnlInformationCard.PerformLayout();
            ResumeLayout(false);
        }
    }
}
