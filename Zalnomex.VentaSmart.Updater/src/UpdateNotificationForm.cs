/*
 * Shows a fixed-size, always-on-top dialog offering to move from the current version to the new
 * one. Accepting downloads the installer into the temp folder, starts it with fixed switches and
 * ends the updater's message loop. Declining records a dismissal with UpdateService, which then
 * holds back that version for a while. Progress and errors are logged locally and through the
 * service's RemoteLogger. On failure both buttons are enabled again so the user can retry or
 * postpone.
 */
using NLog;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Zalnomex.VentaSmart.Updater;

internal class UpdateNotificationForm : Form
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
    private readonly string _currentVersion;
    private readonly string _newVersion;
    /// <summary>
    /// An absolute URL chosen by UpdateService; its last path segment also names the downloaded
    /// file.
    /// </summary>
    private readonly string _installerUrl;
    /// <summary>
    /// The owning service receives dismissals, and its RemoteLogger is reused for progress
    /// messages.
    /// </summary>
    private readonly UpdateService _updateService;
    private Label _titleLabel;
    private Label _currentVersionLabel;
    private Label _newVersionLabel;
    private Label _descriptionLabel;
    private Button _updateButton;
    private Button _remindLaterButton;
    private ProgressBar _downloadProgressBar;
    private Label _statusLabel;

    public UpdateNotificationForm(string currentVersion, string newVersion, string installerUrl, UpdateService updateService)
    {
        _currentVersion = currentVersion;
        _newVersion = newVersion;
        _installerUrl = installerUrl;
        _updateService = updateService;
        InitializeComponents();
    }

    private void InitializeComponents()
    {
        Text = "VentaSmart - Actualizacion disponible";
        Width = 460;
        Height = 320;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9);

        _titleLabel = new Label
        {
            Text = "Nueva version disponible",
            Font = new Font("Segoe UI", 14, FontStyle.Bold),
            ForeColor = Color.FromArgb(0, 122, 204),
            Location = new Point(30, 25),
            AutoSize = true
        };

        _currentVersionLabel = new Label
        {
            Text = "Version actual: " + _currentVersion,
            Location = new Point(30, 70),
            AutoSize = true,
            ForeColor = Color.FromArgb(100, 100, 100)
        };

        _newVersionLabel = new Label
        {
            Text = "Nueva version: " + _newVersion,
            Location = new Point(30, 95),
            AutoSize = true,
            Font = new Font("Segoe UI", 9, FontStyle.Bold),
            ForeColor = Color.FromArgb(0, 150, 0)
        };

        _descriptionLabel = new Label
        {
            Text = "Hay una actualizacion disponible para VentaSmart.\nSe recomienda actualizar para obtener las ultimas\nmejoras y correcciones.",
            Location = new Point(30, 130),
            Size = new Size(400, 60),
            ForeColor = Color.FromArgb(60, 60, 60)
        };

        // The progress bar and the status label share one position and size. At most one of them
        // is shown: the bar during the download and the label afterwards.
        _downloadProgressBar = new ProgressBar
        {
            Location = new Point(30, 195),
            Size = new Size(390, 23),
            Visible = false,
            Style = ProgressBarStyle.Marquee
        };

        _statusLabel = new Label
        {
            Text = "",
            Location = new Point(30, 195),
            Size = new Size(390, 23),
            Visible = false,
            ForeColor = Color.FromArgb(100, 100, 100)
        };

        _updateButton = new Button
        {
            Text = "Actualizar ahora",
            Location = new Point(160, 235),
            Size = new Size(140, 35),
            BackColor = Color.FromArgb(0, 122, 204),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand,
            Font = new Font("Segoe UI", 9, FontStyle.Bold)
        };
        _updateButton.FlatAppearance.BorderSize = 0;
        _updateButton.Click += OnUpdateClick;

        _remindLaterButton = new Button
        {
            Text = "Recordar mas tarde",
            Location = new Point(310, 235),
            Size = new Size(130, 35),
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand,
            ForeColor = Color.FromArgb(100, 100, 100)
        };
        _remindLaterButton.FlatAppearance.BorderColor = Color.FromArgb(200, 200, 200);
        _remindLaterButton.Click += OnRemindLaterClick;

        // Layout uses absolute coordinates only, so moving or resizing a control means adjusting
        // its Location and Size by hand against the 460x320 window.
        Controls.AddRange(new Control[] {
            _titleLabel,
            _currentVersionLabel,
            _newVersionLabel,
            _descriptionLabel,
            _downloadProgressBar,
            _statusLabel,
            _updateButton,
            _remindLaterButton
        });
    }

    /// <summary>
    /// Declared async void because it is an event handler, so every exception must be caught
    /// inside, as the catch below does. After each await it resumes on the UI thread, so controls
    /// can be changed directly.
    /// </summary>
    private async void OnUpdateClick(object? sender, EventArgs e)
    {
        // Both buttons are disabled first so a second click cannot start a parallel download or
        // dismiss the dialog mid-download.
        _updateButton.Enabled = false;
        _remindLaterButton.Enabled = false;
        _downloadProgressBar.Visible = true;
        _statusLabel.Visible = false;

        try
        {
            _logger.Info("Usuario inicio la descarga del instalador: " + _installerUrl);
            _updateService._remoteLog.Info("Usuario acepto actualizar a v" + _newVersion + ". Descargando...");

            // Path.GetFileName keeps the last URL segment. For example, a URL ending in
            // /Setup-v1.2.3.exe gives %TEMP%\Setup-v1.2.3.exe, and FileMode.Create overwrites any
            // existing file with that name.
            string tempPath = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(),
                System.IO.Path.GetFileName(_installerUrl));

            // A separate client is used because the service's shared client times out after 30
            // seconds; this one allows 30 minutes for the download.
            using (var httpClient = new HttpClient())
            {
                httpClient.Timeout = TimeSpan.FromMinutes(30);
                // ResponseHeadersRead lets the body stream to disk without being buffered in
                // memory. A non-success status throws before the file is created.
                using var response = await httpClient.GetAsync(_installerUrl, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                using var fs = new System.IO.FileStream(tempPath, System.IO.FileMode.Create, System.IO.FileAccess.Write);
                // The using declarations close the response and the file stream at the end of this
                // block, before the installer is started.
                await response.Content.CopyToAsync(fs);
            }

            _logger.Info("Instalador descargado en: " + tempPath);

            _downloadProgressBar.Visible = false;
            _statusLabel.Text = "Descarga completada. Iniciando instalador...";
            _statusLabel.Visible = true;

            // UseShellExecute has the shell start the downloaded file, and the switch string is
            // passed through unchanged.
            Process.Start(new ProcessStartInfo
            {
                FileName = tempPath,
                Arguments = "/VERYSILENT /NOCHECKACCESSRIGHT /NOOVERWRITE_APP_CONFIG",
                UseShellExecute = true
            });

            _logger.Info("Instalador lanzado. Cerrando Updater.");
            _updateService._remoteLog.Info("Instalador v" + _newVersion + " descargado y lanzado OK");
            // After a half-second wait, ExitThread ends the message loop started in Main, so
            // Main's finally block runs and the process exits.
            await System.Threading.Tasks.Task.Delay(500);
            Application.ExitThread();
        }
        catch (Exception ex)
        {
            // The status label replaces the progress bar and shows the exception message, and both
            // buttons come back for another attempt.
            _logger.Error(ex, "Error al descargar/ejecutar el instalador.");
            _updateService._remoteLog.Error("Error descarga/instalacion v" + _newVersion + ": " + ex.Message);
            _downloadProgressBar.Visible = false;
            _statusLabel.Text = "Error: " + ex.Message;
            _statusLabel.Visible = true;
            _updateButton.Enabled = true;
            _remindLaterButton.Enabled = true;
        }
    }

    /// <summary>
    /// The dismissal is recorded before closing so later checks skip this version. Closing does not
    /// stop the updater, which keeps running in the background.
    /// </summary>
    private void OnRemindLaterClick(object? sender, EventArgs e)
    {
        _updateService.DismissVersion(_newVersion);
        Close();
    }
}
