/*
 * A WinForms updater window checks a server for a newer copy of aplikacia/index.html and, if the
 * user agrees, downloads it and installs it through UpdateFiles.Apply. Check runs when the form is
 * first shown and again on each retry click. While it runs, the busy flag blocks closing the
 * window and both buttons stay disabled. Any failure is turned into status text rather than an
 * error dialog. OpenApp starts StavebnikApp.exe from the launcher's own folder and then closes the
 * launcher.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public sealed class Launcher : Form
{
    /// <summary>
    /// File names are appended directly to this base, so a value set in the environment variable
    /// must end with a slash.
    /// </summary>
    static readonly string Server = Environment.GetEnvironmentVariable("STAVEBNIK_SERVER") ?? "https://updates.example/pc/";
    readonly string folder;
    readonly Label status;
    readonly Button retry;
    readonly Button open;
    /// <summary>
    /// True only while Check runs; the FormClosing handler cancels any close attempt while it is
    /// set.
    /// </summary>
    bool busy;

    public Launcher()
    {
        folder = AppDomain.CurrentDomain.BaseDirectory;
        Text = "Stavebník – aktualizácia";
        ClientSize = new System.Drawing.Size(470, 175);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        Font = new System.Drawing.Font("Segoe UI", 10f);
        status = new Label { AutoSize = false, Left = 20, Top = 22, Width = 445, Height = 70 };
        retry = new Button { Text = "Skontrolovať znova", Left = 20, Top = 110, Width = 195, Height = 40, Enabled = false };
        open = new Button { Text = "Otvoriť Stavebník", Left = 240, Top = 110, Width = 205, Height = 40, Enabled = false };
        Controls.AddRange(new Control[] { status, retry, open });
        retry.Click += async (sender, args) => await Check();
        open.Click += (sender, args) => OpenApp();
        Shown += async (sender, args) => await Check();
        FormClosing += (sender, args) => { if (busy) args.Cancel = true; };
    }
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Launcher());
    }
    bool AppRunning()
    {
        // The current process is excluded from the STAVEBNIK match so that a launcher running
        // under that name does not block itself.
        return Process.GetProcessesByName("StavebnikApp").Length > 0 ||
               Process.GetProcessesByName("STAVEBNIK").Any(p => p.Id != Process.GetCurrentProcess().Id);
    }
    async Task Check()
    {
        busy = true;
        // Both buttons are disabled during the check; the finally block always re-enables them.
        retry.Enabled = open.Enabled = false;
        try
        {
            // The running-app check is done before any network traffic, so an open app stops the
            // update immediately.
            if (AppRunning()) throw new InvalidOperationException("Pred aktualizáciou zavri všetky ostatné okná Stavebníka.");
            status.Text = "Kontrolujem aktualizáciu na Cloudflare…";
            using (var http = new HttpClient())
            {
                http.Timeout = TimeSpan.FromSeconds(60);
                // The 20 MiB buffer cap equals the largest manifest size accepted below, so a
                // larger download fails instead of being buffered.
                http.MaxResponseContentBufferSize = 20 * 1024 * 1024;
                http.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
                string json;
                // This 10-second token limits only the manifest request, while the 60-second
                // client timeout also covers the index download. The tick-count query makes each
                // URL unique, which together with the no-cache header avoids a stale manifest.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                using (var response = await http.GetAsync(Server + "version.json?t=" + DateTime.UtcNow.Ticks, cts.Token))
                {
                    response.EnsureSuccessStatusCode();
                    json = await response.Content.ReadAsStringAsync();
                }
                UpdateManifest manifest = new JavaScriptSerializer().Deserialize<UpdateManifest>(json);
                // A 64-character hash is the hex length of a SHA-256 digest. The size bounds (100
                // bytes to 20 MiB) are checked again by Validate against the downloaded bytes.
                if (manifest == null || manifest.sha256 == null || manifest.sha256.Length != 64 || string.IsNullOrWhiteSpace(manifest.version) || manifest.size < 100 || manifest.size > 20 * 1024 * 1024)
                    throw new InvalidDataException("Na serveri chýba platný popis aktualizácie.");
                string target = Path.Combine(folder, "aplikacia", "index.html");
                // Hash returns lowercase hex, so the manifest hash must be lowercase for an
                // unchanged file to count as current.
                if (File.Exists(target) && UpdateFiles.Hash(File.ReadAllBytes(target)) == manifest.sha256)
                {
                    status.Text = "Stavebník je aktuálny. Verzia obsahu " + manifest.version + ".";
                    return;
                }
                if (MessageBox.Show(this, "Je dostupný nový index Stavebníka (" + manifest.version + ").\n\nStiahnuť a použiť aktualizáciu?", "Aktualizácia Stavebníka", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    status.Text = "Aktualizácia bola odložená. Môžeš otvoriť súčasnú verziu.";
                    return;
                }
                status.Text = "Sťahujem a kontrolujem nový index…";
                byte[] bytes = await http.GetByteArrayAsync(Server + "index.html?sha=" + manifest.sha256);
                // This check is repeated because the app may have been started during the prompt
                // or the download.
                if (AppRunning()) throw new InvalidOperationException("Zavri ostatné okná Stavebníka a skús aktualizáciu znova.");
                UpdateFiles.Apply(target, bytes, manifest);
                status.Text = "Aktualizácia na " + manifest.version + " je dokončená. Môžeš otvoriť Stavebník.";
            }
        }
        catch (Exception ex)
        {
            // A timeout surfaces as TaskCanceledException and gets the same generic network
            // message as HttpRequestException. Other errors, such as the validation failures, show
            // their own message.
            bool network = ex is HttpRequestException || ex is TaskCanceledException;
            status.Text = "Aktualizácia sa nedokončila. Súčasnú verziu môžeš otvoriť.\n" + (network ? "Skontroluj internet a dostupnosť aktualizácie na Cloudflare." : ex.Message);
        }
        finally { busy = false; retry.Enabled = open.Enabled = true; }
    }
    void OpenApp()
    {
        try
        {
            // The working directory is set to the launcher folder, so the app starts there no
            // matter where the launcher was run from.
            Process.Start(new ProcessStartInfo(Path.Combine(folder, "StavebnikApp.exe")) { WorkingDirectory = folder, WindowStyle = ProcessWindowStyle.Maximized });
            Close();
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Stavebník"); }
    }
}
