/*
 * Drives the installer's welcome window and the plan-then-apply sequence the engine runs. The
 * constructor subscribes to the bootstrapper's PlanComplete and ApplyComplete events. Install asks
 * the engine to plan; a successful plan moves Apply onto the window thread, where it swaps in the
 * ProgressDialog and starts the apply. A failed plan or a finished apply calls Quit, which closes
 * both windows and so ends the message loop in the bootstrapper's Run. The Quitting flag is the
 * shared state that lets a programmatic close skip the cancel prompt.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using DocuSign.BootstrapperApplication.Properties;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace DocuSign.BootstrapperApplication
{
    public class WelcomeDialog : Form
    {
        private System.Windows.Forms.Panel Panel;
        private System.Windows.Forms.Label WelcomeDescription;
        private Label WelcomeTitle;
        private System.Windows.Forms.Button ButtonInstall;
        private Label BottomDivisor;
        private ProgressDialog ProgressDialog;
        /// <summary>
        /// Taken from Handle in Install and passed to Engine.Apply as the apply's parent window.
        /// </summary>
        private IntPtr ParentWindow;

        public WelcomeDialog(DocuSign.BootstrapperApplication.Bootstrapper bootstrapper)
        {
            InitializeComponent();
            this.Bootstrapper = bootstrapper;
            // Subscribed here because Run calls Install right after construction when running
            // silent, so the handlers must exist before any plan starts.
            bootstrapper.PlanComplete += Bootstrapper_PlanComplete;
            bootstrapper.ApplyComplete += Bootstrapper_ApplyComplete;
        }

        public DocuSign.BootstrapperApplication.Bootstrapper Bootstrapper
        {
            get;
            set;
        }

        public bool Quitting
        {
            get;
            set;
        }

        /// <summary>
        /// Plans the install. The handle made here is the apply's parent window, and engine callbacks
        /// reach this window's thread through it (also when the window is never shown).
        /// </summary>
        public void Install()
        {
            ParentWindow = Handle;
            Bootstrapper.Engine.Plan(LaunchAction.Install);
        }

        private void ButtonInstall_Click(object sender, EventArgs e)
        {
            Install();
        }

        void Bootstrapper_PlanComplete(object sender, PlanCompleteEventArgs e)
        {
            // Status is an HRESULT, so any negative value is a failed plan. Invoke runs Apply on
            // the window thread and needs the handle created in Install.
            if (e.Status >= 0)
                Invoke(new MethodInvoker(Apply));
            else
                Quit();
        }

        /// <summary>
        /// The progress dialog takes this window's place (it stays hidden when running silent) before the
        /// apply starts, so that its handlers see every package.
        /// </summary>
        private void Apply()
        {
            ProgressDialog = new ProgressDialog(this);
            if (!Bootstrapper.RunningSilent)
            {
                ProgressDialog.Show();
                Hide();
            }
            // Started only once ProgressDialog exists.
            Bootstrapper.Engine.Apply(ParentWindow);
        }

        void Bootstrapper_ApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            // After an error or a cancel both windows are closed already.
            if (!Quitting)
                Quit();
        }

        private void Quit()
        {
            // Set before the close so OnFormClosing skips the confirmation prompt for both
            // windows.
            Quitting = true;
            Invoke(new MethodInvoker(delegate
            {
                // Still null when the plan failed before Apply ran.
                if (ProgressDialog != null)
                    ProgressDialog.Close();
                // Closing this form ends Application.Run in the bootstrapper, which then passes
                // the stored result to Engine.Quit.
                Close();
            }));
        }

        protected override void SetVisibleCore(bool value)
        {
            // Running silent, the window is never shown.
            base.SetVisibleCore(value && !Bootstrapper.RunningSilent);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!Quitting)
            {
                // Yes lets the close go ahead. No cancels it, which keeps the form and the message
                // loop running.
                if (MessageBox.Show(Resources.WelcomeDialog_CancelInstallText, Resources.WelcomeDialog_CancelInstallTitle, MessageBoxButtons.YesNo) == DialogResult.Yes)
                    Quitting = true;
                else
                    e.Cancel = true;
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Lays out a 493 by 356 dialog: a banner panel at the top with the title and description,
        /// a divider at y=310, and the install button at the bottom right. All text comes from
        /// Resources.
        /// </summary>
        private void InitializeComponent()
        {
            this.Panel = new System.Windows.Forms.Panel();
            this.WelcomeDescription = new System.Windows.Forms.Label();
            this.WelcomeTitle = new System.Windows.Forms.Label();
            this.ButtonInstall = new System.Windows.Forms.Button();
            this.BottomDivisor = new System.Windows.Forms.Label();
            this.Panel.SuspendLayout();
            this.SuspendLayout();
            // 
            // Panel
            // 
            this.Panel.BackColor = System.Drawing.SystemColors.Window;
            this.Panel.BackgroundImage = global::DocuSign.BootstrapperApplication.Properties.Resources.banner;
            this.Panel.Controls.Add(this.WelcomeDescription);
            this.Panel.Controls.Add(this.WelcomeTitle);
            this.Panel.Location = new System.Drawing.Point(0, 0);
            this.Panel.Name = "Panel";
            this.Panel.Size = new System.Drawing.Size(493, 70);
            this.Panel.TabIndex = 0;
            // 
            // WelcomeDescription
            // 
            this.WelcomeDescription.BackColor = System.Drawing.Color.Transparent;
            this.WelcomeDescription.ForeColor = System.Drawing.Color.White;
            this.WelcomeDescription.Location = new System.Drawing.Point(12, 38);
            this.WelcomeDescription.Name = "WelcomeDescription";
            this.WelcomeDescription.Size = new System.Drawing.Size(469, 26);
            this.WelcomeDescription.TabIndex = 1;
            this.WelcomeDescription.Text = Resources.WelcomeDialog_Description;
            // 
            // WelcomeTitle
            // 
            this.WelcomeTitle.BackColor = System.Drawing.Color.Transparent;
            this.WelcomeTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold);
            this.WelcomeTitle.ForeColor = System.Drawing.Color.White;
            this.WelcomeTitle.Location = new System.Drawing.Point(12, 9);
            this.WelcomeTitle.Name = "WelcomeTitle";
            this.WelcomeTitle.Size = new System.Drawing.Size(469, 25);
            this.WelcomeTitle.TabIndex = 0;
            this.WelcomeTitle.Text = Resources.WelcomeDialog_Title;
            // 
            // ButtonInstall
            // 
            this.ButtonInstall.Location = new System.Drawing.Point(406, 321);
            this.ButtonInstall.Name = "ButtonInstall";
            this.ButtonInstall.Size = new System.Drawing.Size(75, 23);
            this.ButtonInstall.TabIndex = 2;
            this.ButtonInstall.Text = Resources.WelcomeDialog_InstallButton;
            this.ButtonInstall.UseVisualStyleBackColor = true;
            this.ButtonInstall.Click += new System.EventHandler(this.ButtonInstall_Click);
            // 
            // BottomDivisor
            // 
            this.BottomDivisor.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.BottomDivisor.Location = new System.Drawing.Point(0, 310);
            this.BottomDivisor.Name = "BottomDivisor";
            this.BottomDivisor.Size = new System.Drawing.Size(493, 2);
            this.BottomDivisor.TabIndex = 1;
            // 
            // WelcomeDialog
            // 
            this.ClientSize = new System.Drawing.Size(493, 356);
            this.Controls.Add(this.BottomDivisor);
            this.Controls.Add(this.Panel);
            this.Controls.Add(this.ButtonInstall);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "WelcomeDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = Resources.WelcomeDialog_Caption;
            this.Panel.ResumeLayout(false);
            this.ResumeLayout(false);

        }
    }
}
