/*
 * Shows a confirmation dialog for removing the game from a given install folder and runs the
 * removal on a BackgroundWorker so the window stays responsive. Clicking Uninstall disables both
 * buttons and starts the worker. The worker's DoWork calls Program.ExecuteUninstall and forwards
 * each (percent, text) callback through ReportProgress, and ProgressChanged applies it to the bar
 * and status label. RunWorkerCompleted either re-enables the buttons and reports the error, or
 * shows success and closes the form. Closing is refused while the worker is busy.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace BakuganUninstaller
{
    internal sealed class UninstallForm : Form
    {
        /// <summary>
        /// Passed unchanged to Program.ExecuteUninstall, which does its own validation; the same
        /// string is shown to the user in the message and completion box.
        /// </summary>
        private readonly string installDir;
        /// <summary>
        /// Full path of the running executable, passed through so the root-file pass never deletes
        /// it.
        /// </summary>
        private readonly string selfPath;
        private readonly Label status = new Label();
        private readonly ProgressBar bar = new ProgressBar();
        private readonly Button uninstallBtn = new Button();
        private readonly Button cancelBtn = new Button();
        private readonly BackgroundWorker worker = new BackgroundWorker();

        public UninstallForm(string installDir, string selfPath)
        {
            this.installDir = installDir;
            this.selfPath = selfPath;

            // Paired with ResumeLayout(false) and PerformLayout below, so the five controls added
            // later are laid out once instead of after each property change.
            this.SuspendLayout();
            this.Text = Loc.T("Desinstalar Bakugan: Battle Brawlers", "Uninstall Bakugan: Battle Brawlers");
            this.ClientSize = new Size(496, 224);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Font = new Font("Segoe UI", 9f);

            // The text embeds installDir so the user sees exactly which folder will be cleared;
            // the preserved save folder is the one OverlapsSaveDirectory refuses to treat as an
            // install folder.
            var message = new Label
            {
                Text = Loc.T(
                    "Se eliminarán los archivos del juego y los accesos directos de:\n" + installDir + "\n\nTus partidas y ajustes en %LOCALAPPDATA%\\BakuganRecomp se conservarán.",
                    "Game files and shortcuts will be removed from:\n" + installDir + "\n\nYour save data and settings in %LOCALAPPDATA%\\BakuganRecomp will be preserved."),
                Location = new Point(18, 18),
                Size = new Size(460, 74)
            };
            this.bar.Location = new Point(18, 108);
            this.bar.Size = new Size(460, 22);
            this.status.Location = new Point(18, 140);
            this.status.Size = new Size(460, 22);
            this.status.Text = Loc.T("Listo para desinstalar.", "Ready to uninstall.");

            this.uninstallBtn.Text = Loc.T("Desinstalar", "Uninstall");
            this.uninstallBtn.Location = new Point(268, 174);
            this.uninstallBtn.Size = new Size(102, 32);
            this.uninstallBtn.UseVisualStyleBackColor = true;
            this.uninstallBtn.Click += delegate
            {
                BeginUninstall();
            };

            this.cancelBtn.Text = Loc.T("Cancelar", "Cancel");
            this.cancelBtn.Location = new Point(376, 174);
            this.cancelBtn.Size = new Size(102, 32);
            this.cancelBtn.UseVisualStyleBackColor = true;
            this.cancelBtn.Click += delegate
            {
                Close();
            };

            this.Controls.AddRange(new Control[] { message, this.bar, this.status, this.uninstallBtn, this.cancelBtn });
            // All sizes and points above are in 96-DPI pixels and scale by the actual DPI ratio;
            // at 144 DPI the 496x224 client area becomes 744x336. This relies on Program calling
            // SetProcessDPIAware before the form is created.
            this.AutoScaleDimensions = new SizeF(96f, 96f);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.ResumeLayout(false);
            this.PerformLayout();

            this.worker.WorkerReportsProgress = true;
            // Runs on a thread-pool thread, so the callback only calls ReportProgress and never
            // touches controls. Exceptions from ExecuteUninstall are not caught here;
            // BackgroundWorker captures them into e.Error for RunWorkerCompleted.
            this.worker.DoWork += delegate(object sender, DoWorkEventArgs e)
            {
                Program.ExecuteUninstall(this.installDir, this.selfPath, delegate(int pct, string text)
                {
                    this.worker.ReportProgress(pct, text);
                });
            };
            this.worker.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e)
            {
                // ProgressBar.Value throws outside its default 0..100 range, so the reported
                // percent is clamped first; e.g. 120 becomes 100 and -5 becomes 0.
                this.bar.Value = Math.Max(0, Math.Min(100, e.ProgressPercentage));
                // A null state leaves the previous text in place; a non-string state becomes null
                // through the as cast.
                if (e.UserState != null)
                    this.status.Text = e.UserState as string;
            };
            this.worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
            {
                // On failure both buttons come back so the user can retry or leave. Anything
                // deleted before the exception stays deleted.
                if (e.Error != null)
                {
                    this.bar.Value = 0;
                    this.uninstallBtn.Enabled = true;
                    this.cancelBtn.Enabled = true;
                    this.status.Text = Loc.T("Error: ", "Error: ") + e.Error.Message;
                    MessageBox.Show(
                        this,
                        Loc.T("No se pudo completar la desinstalación: ", "Could not complete uninstallation: ") + e.Error.Message,
                        "Bakugan: Battle Brawlers",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    return;
                }

                // Also reached when ExecuteUninstall returned early because the validated folder
                // did not exist.
                this.bar.Value = 100;
                this.status.Text = Loc.T("Desinstalación completada.", "Uninstallation complete.");
                // Uninstall stays disabled, so the run cannot be started again from this window.
                this.cancelBtn.Text = Loc.T("Cerrar", "Close");
                this.cancelBtn.Enabled = true;
                MessageBox.Show(
                    this,
                    Loc.T(
                        "Desinstalación completada. Todos los archivos del juego y accesos directos fueron eliminados.\n\nPuedes borrar manualmente esta carpeta si deseas quitar también Uninstall.exe:\n" + this.installDir,
                        "Uninstallation complete. All game files and shortcuts have been removed.\n\nYou may delete this folder manually if you also want to remove Uninstall.exe:\n" + this.installDir),
                    "Bakugan: Battle Brawlers",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                // Succeeds because IsBusy is already false when RunWorkerCompleted is raised, so
                // the FormClosing handler lets it through.
                Close();
            };
            this.FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                // The worker has no cancellation, so the title-bar close box would end the
                // process mid-deletion. The window stays open until the run completes.
                if (this.worker.IsBusy)
                    e.Cancel = true;
            };
        }

        /// <summary>
        /// Disabling Uninstall first prevents a second RunWorkerAsync call while the worker is
        /// busy, which would throw InvalidOperationException.
        /// </summary>
        private void BeginUninstall()
        {
            this.uninstallBtn.Enabled = false;
            this.cancelBtn.Enabled = false;
            this.bar.Value = 0;
            this.worker.RunWorkerAsync();
        }
    }
}
