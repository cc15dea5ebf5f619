/*
 * Drives the launcher against a local HTTP host that serves an index page and a JSON manifest,
 * then reads the status the launcher window settles on. The tests check the up-to-date, postponed,
 * applied, bad-manifest and app-running outcomes, and call UpdateFiles directly. Served is static
 * and shared by every test; each Check call overwrites its two entries before the launcher starts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class LauncherTests
{
    static readonly Dictionary<string, byte[]> Served = new Dictionary<string, byte[]>();
    static readonly byte[] Newer = Encoding.UTF8.GetBytes(Ui.Page("<h1>STAVEBNÍK</h1><p>Nová verzia obsahu.</p>"));

    /// <summary>The update host: answers with what Served holds for the path, whatever the query.</summary>
    static LauncherTests()
    {
        // Binding to port 0 makes the system pick a free port, which is read and released so
        // HttpListener can take it. The prefix is set in STAVEBNIK_SERVER before any test runs.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string server = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/pc/";
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(server);
        listener.Start();
        Environment.SetEnvironmentVariable("STAVEBNIK_SERVER", server);
        // Serves forever on a pool thread, and a path not in Served gets a 404.
        Task.Run(async () =>
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                byte[] body;
                if (Served.TryGetValue(context.Request.Url.AbsolutePath, out body)) context.Response.OutputStream.Write(body, 0, body.Length);
                else context.Response.StatusCode = 404;
                context.Response.Close();
            }
        });
    }

    /// <summary>Serves index and a manifest with sha256, runs the launcher, answers any question and returns its last status.</summary>
    static string Check(byte[] index, string sha256, DialogResult answer, List<string> asked)
    {
        Served["/pc/index.html"] = index;
        Served["/pc/version.json"] = Encoding.UTF8.GetBytes("{\"version\": \"2.0\", \"sha256\": \"" + sha256 + "\", \"size\": " + index.Length + "}");
        string status = null;
        Assert.True(Ui.Run(typeof(Launcher), () =>
        {
            Ui.Answer(answer, asked.Add)();
            var launcher = Ui.Form("Launcher");
            if (launcher == null || !launcher.Controls[1].Enabled) return false;
            status = launcher.Controls[0].Text;
            return true;
        }));
        return status;
    }

    [Fact]
    public void ReportsThatTheAppIsUpToDate()
    {
        byte[] local = File.ReadAllBytes(Ui.Index);
        var asked = new List<string>();
        // The local index is served with its own hash, so no question is asked and the file stays
        // byte for byte the same.
        Assert.Equal("Stavebník je aktuálny. Verzia obsahu 2.0.", Check(local, UpdateFiles.Hash(local), DialogResult.Yes, asked));
        Assert.Empty(asked);
        Assert.Equal(local, File.ReadAllBytes(Ui.Index));
    }

    [Fact]
    public void AppliesAnUpdateWithABackupOnlyWhenTheUserAgrees()
    {
        byte[] local = File.ReadAllBytes(Ui.Index);
        string folder = Path.GetDirectoryName(Ui.Index);
        var asked = new List<string>();
        // WithIndex puts the shipped index back afterwards. The backup is deleted so the
        // single-file check still holds on the next run.
        Ui.WithIndex(Encoding.UTF8.GetString(local), () =>
        {
            Assert.Equal("Aktualizácia bola odložená. Môžeš otvoriť súčasnú verziu.", Check(Newer, UpdateFiles.Hash(Newer), DialogResult.No, asked));
            Assert.Equal(local, File.ReadAllBytes(Ui.Index));
            Assert.Equal("Aktualizácia na 2.0 je dokončená. Môžeš otvoriť Stavebník.", Check(Newer, UpdateFiles.Hash(Newer), DialogResult.Yes, asked));
            Assert.Equal(Newer, File.ReadAllBytes(Ui.Index));
            string backup = Assert.Single(Directory.GetFiles(folder, "index.html.pred-aktualizaciou-*.bak"));
            Assert.Equal(local, File.ReadAllBytes(backup));
            File.Delete(backup);
        });
        // One question per Check: first the No, then the Yes.
        Assert.Equal(2, asked.Count);
    }

    [Fact]
    public void RefusesAnInvalidManifestAndWhileTheAppRuns()
    {
        var asked = new List<string>();
        // "abc" is not a usable hash, so the last line of the status reports a missing manifest.
        Assert.EndsWith("\nNa serveri chýba platný popis aktualizácie.", Check(Newer, "abc", DialogResult.Yes, asked));
        string app = Path.Combine(Path.GetTempPath(), "StavebnikApp");
        // A copy of sleep named StavebnikApp runs for 60 s during the second Check and is killed
        // in finally even if the assertion fails.
        File.Copy("/bin/sleep", app, true);
        using (var running = Process.Start(app, "60"))
        {
            try { Assert.EndsWith("\nPred aktualizáciou zavri všetky ostatné okná Stavebníka.", Check(Newer, UpdateFiles.Hash(Newer), DialogResult.Yes, asked)); }
            finally { running.Kill(); }
        }
        Assert.Empty(asked);
    }

    [Fact]
    public void ValidateRefusesAWrongSizeHashOrPageAndApplyWritesANewIndex()
    {
        // The page in other differs only in its title. Validate refuses a size one too large, a
        // hash of other bytes, and a correctly sized and hashed page without the STAVEBNÍK title.
        byte[] other = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Newer).Replace("<title>STAVEBNÍK</title>", "<title>Iný</title>"));
        Assert.Throws<InvalidDataException>(() => UpdateFiles.Validate(Newer, Manifest(Newer.Length + 1, UpdateFiles.Hash(Newer))));
        Assert.Throws<InvalidDataException>(() => UpdateFiles.Validate(Newer, Manifest(Newer.Length, UpdateFiles.Hash(other))));
        var refused = Assert.Throws<InvalidDataException>(() => UpdateFiles.Validate(other, Manifest(other.Length, UpdateFiles.Hash(other))));
        Assert.Equal("Server neposlal platný index Stavebníka.", refused.Message);
        string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        string target = Path.Combine(folder, "index.html");
        UpdateFiles.Apply(target, Newer, Manifest(Newer.Length, UpdateFiles.Hash(Newer)));
        // Writing into an empty folder leaves exactly index.html, with no backup or other file
        // beside it.
        Assert.Equal(new[] { target }, Directory.GetFiles(folder));
        Assert.Equal(Newer, File.ReadAllBytes(target));
        Directory.Delete(folder, true);
    }

    static UpdateManifest Manifest(int size, string sha256)
    {
        return new UpdateManifest { version = "2.0", sha256 = sha256, size = size };
    }
}
