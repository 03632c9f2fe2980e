/*
 * Shows the progress of a WiX Burn bootstrapper engine while it runs its packages, in a form
 * opened from a WelcomeDialog. The constructor subscribes four engine events, and the handlers
 * change controls through WelcomeDialog.Invoke. WelcomeDialog.Quitting is the shared flag: the
 * Cancel button or any error other than 1327 sets it, after which progress events answer Cancel
 * and no more UI updates are queued. When a package whose id starts with "MainPackage" completes
 * and a restart is pending, an interactive user is asked, and the answer is written back to
 * RestartRequied.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using DocuSign.BootstrapperApplication.Properties;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace DocuSign.BootstrapperApplication
{
    /// <summary>
    /// Keeps its controls in the same position as the WelcomeDialog that owns it, and reports only
    /// engine progress and package names.
    /// </summary>
    public class ProgressDialog : Form
    {
        private IContainer components;
        private System.Windows.Forms.Panel Panel;
        private System.Windows.Forms.Label WelcomeDescription;
        private Label WelcomeTitle;
        private System.Windows.Forms.Button ButtonCancel;
        private System.Windows.Forms.ProgressBar InstallProgressBar;
        private Label ProgressLabel;
        private Label label1;
        private Label BottomDivisor;
        private Dictionary<string, string> Languages = new Dictionary<string, string>();

        /// <summary>
        /// The controls must exist before the handlers are attached, because an early engine event
        /// would otherwise write to null fields. The bar's range is fixed at 1..100, and the
        /// Progress handler clamps to that range.
        /// </summary>
        public ProgressDialog(WelcomeDialog parent)
        {
            InitializeComponent();
            this.WelcomeDialog = parent;
            // Runs after InitializeComponent, so this ClientSize replaces the size taken from the
            // resources.
            this.InitializeLayout();
            parent.Bootstrapper.Progress += Bootstrapper_Progress;
            parent.Bootstrapper.ExecutePackageBegin += Bootstrapper_ExecutePackageBegin;
            parent.Bootstrapper.ExecutePackageComplete += Bootstrapper_ExecutePackageComplete;
            parent.Bootstrapper.Error += Bootstrapper_Error;
            InstallProgressBar.Maximum = 100;
            InstallProgressBar.Minimum = 1;
        }

        void Bootstrapper_Error(object sender, ErrorEventArgs e)
        {
            // Error code 1327 is only logged at verbose level, and e.Result keeps the value the
            // engine gave it. Every other code cancels the install.
            if (e.ErrorCode == 1327)
            {
                WelcomeDialog.Bootstrapper.Engine.Log(LogLevel.Verbose, "Minor Error: " + e.ErrorCode.ToString());
                WelcomeDialog.Bootstrapper.Engine.Log(LogLevel.Verbose, "Minor Error: " + e.ErrorMessage);
            }
            else
            {
                // Result.Cancel tells the engine to stop; WelcomeDialog.Quitting is set before
                // WelcomeDialog is closed, on the windows' thread.
                e.Result = Result.Cancel;
                if (!WelcomeDialog.Quitting)
                    WelcomeDialog.Invoke(new MethodInvoker(delegate
                    {
                        Close();
                        WelcomeDialog.Quitting = true;
                        WelcomeDialog.Close();
                    }));
            }
        }

        void Bootstrapper_ExecutePackageComplete(object sender, ExecutePackageCompleteEventArgs e)
        {
            // All three conditions must hold, so silent runs and the other packages never show the
            // dialog. Answering No clears a restart that the engine had flagged.
            if (e.PackageId.StartsWith("MainPackage") && (WelcomeDialog.Bootstrapper.RunningSilent == false) && WelcomeDialog.Bootstrapper.RestartRequied)
            {
                if (MessageBox.Show(Resources.WelcomeDialg_RestartText.Replace("[2]", Resources.FilesInUseTitle), Resources.FilesInUseTitle, MessageBoxButtons.YesNo) == DialogResult.Yes)
                    WelcomeDialog.Bootstrapper.RestartRequied = true;
                else
                    WelcomeDialog.Bootstrapper.RestartRequied = false;
            }
        }

        void Bootstrapper_ExecutePackageBegin(object sender, ExecutePackageBeginEventArgs e)
        {
            // The engine raises its events on its own thread, so the controls are changed on the
            // windows' thread, through WelcomeDialog, whose handle exists also when running silent.
            // Once the windows are closing there is nothing left to show.
            if (!WelcomeDialog.Quitting)
                WelcomeDialog.Invoke(new MethodInvoker(delegate
                {
                    // Package ids are compared exactly, except for the main package, which is
                    // matched by prefix.
                    if (e.PackageId == "NetFx47Redist")
                        this.ProgressLabel.Text = "Microsoft .NET Framework 4.7";
                    if (e.PackageId.StartsWith("MainPackage"))
                    {
                        // Restores the localized label text from this form's resources under the
                        // "ProgressLabel.Text" key. Setting Opacity to 0 then hides the form while
                        // it stays open.
                        System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(DocuSign.BootstrapperApplication.ProgressDialog));
                        ProgressLabel.Text = resources.GetObject("ProgressLabel.Text").ToString();
                        this.Opacity = 0;
                    }
                }));
        }

        void Bootstrapper_Progress(object sender, ProgressEventArgs e)
        {
            // Value outside Minimum..Maximum would throw, so the percentage is clamped first: 0
            // shows as 1, 105 shows as 100. Once the install is cancelled, the engine is told to
            // stop.
            if (!WelcomeDialog.Quitting)
                WelcomeDialog.Invoke(new MethodInvoker(delegate
                {
                    InstallProgressBar.Value = Math.Min(InstallProgressBar.Maximum, Math.Max(InstallProgressBar.Minimum, e.ProgressPercentage));
                }));
            else
                e.Result = Result.Cancel;
        }

        /// <summary>
        /// Supplies the engine (Bootstrapper), the Quitting flag and the UI thread for Invoke.
        /// Every handler depends on it, so the constructor sets it before subscribing.
        /// </summary>
        public DocuSign.BootstrapperApplication.WelcomeDialog WelcomeDialog
        {
            get;
            set;
        }

        protected override void OnLoad(EventArgs e)
        {
            // Moves to the WelcomeDialog's position before base.OnLoad raises Load, so the form
            // opens where the welcome window stood.
            this.Top = WelcomeDialog.Top;
            this.Left = WelcomeDialog.Left;
            base.OnLoad(e);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
        }

        private void InitializeLayout()
        {
            this.ClientSize = new Size(493, 356);
        }

        private void ButtonCancel_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(Resources.WelcomeDialog_CancelInstallText, Resources.WelcomeDialog_CancelInstallTitle, MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                // Quitting is set before either window closes, so a late progress event answers
                // Cancel and stops queuing Invoke calls on a closing dialog.
                WelcomeDialog.Quitting = true;
                Close();
                WelcomeDialog.Close();
            }
        }

        /// <summary>
        /// Applies the "$this" entries to the form, then walks every child control for the
        /// requested culture.
        /// </summary>
        private static void LocalizeForm(Form frm, System.Globalization.CultureInfo cultureInfo)
        {
            System.ComponentModel.ComponentResourceManager resources =
                new System.ComponentModel.ComponentResourceManager(frm.GetType());
            resources.ApplyResources(frm, "$this", cultureInfo);
            ApplyResources(resources, frm.Controls, cultureInfo);
        }

        /// <summary>
        /// Recurses depth first, and each control's Name is the resource key prefix, so renaming a
        /// control detaches it from its localized values.
        /// </summary>
        private static void ApplyResources(
            System.ComponentModel.ComponentResourceManager manager,
            Control.ControlCollection ctls,
            System.Globalization.CultureInfo cultureInfo)
        {
            foreach (Control c in ctls)
            {
                manager.ApplyResources(c, c.Name, cultureInfo);
                ApplyResources(manager, c.Controls, cultureInfo);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Only managed components are released here, and only on an explicit Dispose. The base
            // class then disposes the controls.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Each control reads its localized text, size and location from resources under its own
        /// Name, with layout suspended until all controls are added.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DocuSign.BootstrapperApplication.ProgressDialog));
            this.Panel = new System.Windows.Forms.Panel();
            this.WelcomeDescription = new System.Windows.Forms.Label();
            this.WelcomeTitle = new System.Windows.Forms.Label();
            this.ButtonCancel = new System.Windows.Forms.Button();
            this.InstallProgressBar = new System.Windows.Forms.ProgressBar();
            this.ProgressLabel = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.BottomDivisor = new System.Windows.Forms.Label();
            this.Panel.SuspendLayout();
            this.SuspendLayout();
            // 
            // Panel
            // 
            this.Panel.BackColor = System.Drawing.SystemColors.Window;
            this.Panel.BackgroundImage = global::DocuSign.BootstrapperApplication.Properties.Resources.banner;
            resources.ApplyResources(this.Panel, "Panel");
            this.Panel.Controls.Add(this.WelcomeDescription);
            this.Panel.Controls.Add(this.WelcomeTitle);
            this.Panel.Name = "Panel";
            // 
            // WelcomeDescription
            // 
            this.WelcomeDescription.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.WelcomeDescription, "WelcomeDescription");
            this.WelcomeDescription.ForeColor = System.Drawing.Color.White;
            this.WelcomeDescription.Name = "WelcomeDescription";
            // 
            // WelcomeTitle
            // 
            this.WelcomeTitle.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.WelcomeTitle, "WelcomeTitle");
            this.WelcomeTitle.ForeColor = System.Drawing.Color.White;
            this.WelcomeTitle.Name = "WelcomeTitle";
            // 
            // ButtonCancel
            // 
            resources.ApplyResources(this.ButtonCancel, "ButtonCancel");
            this.ButtonCancel.Name = "ButtonCancel";
            this.ButtonCancel.UseVisualStyleBackColor = true;
            this.ButtonCancel.Click += new System.EventHandler(this.ButtonCancel_Click);
            // 
            // InstallProgressBar
            // 
            this.InstallProgressBar.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(211)))), ((int)(((byte)(40)))));
            resources.ApplyResources(this.InstallProgressBar, "InstallProgressBar");
            this.InstallProgressBar.Name = "InstallProgressBar";
            // 
            // ProgressLabel
            // 
            resources.ApplyResources(this.ProgressLabel, "ProgressLabel");
            this.ProgressLabel.Name = "ProgressLabel";
            // 
            // label1
            // 
            this.label1.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // BottomDivisor
            // 
            this.BottomDivisor.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            resources.ApplyResources(this.BottomDivisor, "BottomDivisor");
            this.BottomDivisor.Name = "BottomDivisor";
            // 
            // ProgressDialog
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ControlBox = false;
            this.Controls.Add(this.BottomDivisor);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.Panel);
            this.Controls.Add(this.ProgressLabel);
            this.Controls.Add(this.InstallProgressBar);
            this.Controls.Add(this.ButtonCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "ProgressDialog";
            this.Panel.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
