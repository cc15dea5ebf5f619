/*
 * Hosts a local web app in a WebView2 control, serving the aplikacia folder next to the executable
 * under a virtual https host. The constructor lays a loading label over the browser and waits
 * until the form is first shown before setting the browser up. The closing flag, set once the form
 * starts closing, lets the async setup and the failure handlers stop when the window is going
 * away. Navigations that leave the virtual host, and requests for new windows, go to the shell's
 * default handler for http and https addresses only, and downloads ask the user where to save.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class MainWindow : Form
{
    /// <summary>
    /// The host is mapped to the local folder in InitializeBrowser, so this page loads from disk
    /// and not from the network.
    /// </summary>
    private const string Home = "https://stavebnik.example/index.html";
    private readonly WebView2 browser = new WebView2();
    private readonly Label loading = new Label();
    /// <summary>
    /// Checked after each await and in the failure handlers, so nothing further runs against a form
    /// that is closing.
    /// </summary>
    private bool closing;

    public MainWindow()
    {
        Text = "STAVEBNÍK";
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Width = 1120; Height = 850; MinimumSize = new Size(440, 560);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(243, 247, 251);
        browser.Dock = DockStyle.Fill;
        loading.Dock = DockStyle.Fill; loading.TextAlign = ContentAlignment.MiddleCenter;
        loading.Text = "Načítavam STAVEBNÍK…"; loading.Font = new Font("Segoe UI", 16);
        // The label is added first, so it sits in front of the browser and covers it until a
        // navigation succeeds.
        Controls.Add(loading); Controls.Add(browser);
        // Setup runs on Shown, so the window and the loading text appear before the slow WebView2
        // start.
        Shown += (s, ev) => InitializeBrowser();
        FormClosing += (s, ev) => closing = true;
        FormClosed += (s, ev) => browser.Dispose();
    }

    /// <summary>
    /// Every exception is caught inside, so this async void method cannot throw into the message
    /// loop.
    /// </summary>
    private async void InitializeBrowser()
    {
        try
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "aplikacia");
            if (!File.Exists(Path.Combine(folder, "index.html")))
                throw new FileNotFoundException("Chýba priečinok aplikacia. Rozbaľ celý ZIP, nielen súbor STAVEBNIK.exe.");
            // The profile lives per user under local app data, outside the install folder, so
            // stored page data persists between runs.
            string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VELRIVIK", "STAVEBNIK", "WebView2");
            var environment = await CoreWebView2Environment.CreateAsync(null, data);
            // The user can close the window during the await, and continuing would use a control
            // that is already disposed.
            if (closing) return;
            await browser.EnsureCoreWebView2Async(environment);
            if (closing) return;
            var core = browser.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = true;
            core.Settings.IsZoomControlEnabled = true;
            // DenyCors stops pages from other origins from reading these files through
            // cross-origin requests.
            core.SetVirtualHostNameToFolderMapping("stavebnik.example", folder, CoreWebView2HostResourceAccessKind.DenyCors);
            core.NavigationStarting += (s, ev) =>
            {
                Uri uri;
                if (Uri.TryCreate(ev.Uri, UriKind.Absolute, out uri) && uri.Scheme == "https" && uri.Host == "stavebnik.example") return;
                ev.Cancel = true; OpenExternal(ev.Uri);
            };
            // Setting Handled stops WebView2 from opening its own popup window.
            core.NewWindowRequested += (s, ev) => { ev.Handled = true; OpenExternal(ev.Uri); };
            core.DownloadStarting += Download;
            // A successful load hides the label, and a failed load shows it again with an error
            // message.
            core.NavigationCompleted += (s, ev) => { loading.Visible = !ev.IsSuccess; if (!ev.IsSuccess) loading.Text = "Aplikácia sa nenačítala. Zavri ju a otvor znova."; };
            core.ProcessFailed += (s, ev) => { if (!closing) MessageBox.Show(this, "Zobrazenie aplikácie sa prerušilo. Zavri STAVEBNÍK a otvor ho znova. Uložené údaje zostávajú zachované.", "STAVEBNÍK"); };
            core.Navigate(Home);
        }
        catch (Exception e)
        {
            loading.Text = "STAVEBNÍK sa nepodarilo spustiť.";
            if (!closing) MessageBox.Show(this, "Na spustenie je potrebný Microsoft Edge WebView2 Runtime.\n\n" + e.Message, "STAVEBNÍK", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void Download(object sender, CoreWebView2DownloadStartingEventArgs e)
    {
        // The deferral keeps the download waiting until Complete is called, so the dialog can run
        // after this handler returns. The finally block completes it on save, cancel or error, so
        // a download never stays pending.
        var deferral = e.GetDeferral();
        BeginInvoke(new Action(() =>
        {
            try
            {
                using (var dialog = new SaveFileDialog())
                {
                    dialog.Title = "Uložiť zo STAVEBNÍKA";
                    dialog.FileName = Path.GetFileName(e.ResultFilePath);
                    dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    dialog.Filter = "Všetky súbory (*.*)|*.*";
                    dialog.OverwritePrompt = true;
                    if (dialog.ShowDialog(this) == DialogResult.OK) e.ResultFilePath = dialog.FileName;
                    else e.Cancel = true;
                }
            }
            catch (Exception ex)
            {
                e.Cancel = true;
                MessageBox.Show(this, "Súbor sa nepodarilo uložiť: " + ex.Message, "STAVEBNÍK");
            }
            finally { deferral.Complete(); }
        }));
    }

    private void OpenExternal(string address)
    {
        Uri uri;
        // Any address that is not absolute http or https, such as mailto, is dropped without a
        // message.
        if (!Uri.TryCreate(address, UriKind.Absolute, out uri) || (uri.Scheme != "https" && uri.Scheme != "http")) return;
        try { Process.Start(new ProcessStartInfo(address) { UseShellExecute = true }); }
        catch (Exception e) { MessageBox.Show(this, "Odkaz sa nepodarilo otvoriť: " + e.Message, "STAVEBNÍK"); }
    }
}
