/*
 * Starts the app's Main through Ui.Run and steps through its window: opening the local index, an
 * error when it is missing, a refused second copy, links that leave the app and a download's save
 * dialog. Opened matches the label the WebView2 stub builds from the page title, a dash and the
 * address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class MainWindowTests
{
    /// <summary>
    /// Loaded by assembly-qualified name, so Type.GetType gives null if StavebnikApp cannot be
    /// found.
    /// </summary>
    static readonly Type App = Type.GetType("Program, StavebnikApp");
    static readonly Func<bool> NoBox = () => Ui.Form("MessageBoxForm") == null;
    static readonly Func<bool> Opened = () => Ui.Shows("MainWindow", "STAVEBNÍK – https://stavebnik.example/index.html");

    [Fact]
    public void OpensTheLocalAppAndSaysWhenItIsMissing()
    {
        Assert.True(Ui.Run(App, Opened));
        string error = null;
        // With the index deleted, the error box is answered OK and the window must still show the
        // failure text.
        Ui.WithIndex(null, () => Assert.True(Ui.Run(App,
            Ui.Answer(DialogResult.OK, text => error = text),
            () => Ui.Shows("MainWindow", "STAVEBNÍK sa nepodarilo spustiť."))));
        Assert.Contains("Chýba priečinok aplikacia.", error);
    }

    [Fact]
    public void RefusesASecondCopy()
    {
        string seen = null;
        // Created owned on the test thread, so Main, on its own thread, finds it taken.
        // ReleaseMutex must run on this owning thread, hence the finally here.
        using (var held = new Mutex(true, @"Local\VELRIVIK.STAVEBNIK.PC"))
        {
            try { Assert.True(Ui.Run(App, Ui.Answer(DialogResult.OK, text => seen = text))); }
            finally { held.ReleaseMutex(); }
        }
        Assert.Equal("STAVEBNÍK je už otvorený. Nájdeš ho na spodnej lište.", seen);
    }

    [Fact]
    public void HandsLinksAndNewWindowsThatLeaveTheAppToTheShell()
    {
        var seen = new List<string>();
        // The mailto link must open no box. Each of the two other.example links yields one failure
        // box. After the _blank one, the app page must still be shown.
        Ui.WithIndex(Ui.Page("<a href=\"mailto:info@stavebnik.example\">pošta</a><a href=\"https://other.example/\">von</a>" +
                "<a href=\"https://other.example/okno\" target=\"_blank\">okno</a>"),
            () => Assert.True(Ui.Run(App, Opened,
                Click("pošta"), NoBox,
                Click("von"), Ui.Answer(DialogResult.OK, seen.Add),
                Click("okno"), Ui.Answer(DialogResult.OK, seen.Add), () => NoBox() && Opened())));
        Assert.Equal(2, seen.Count(text => text.StartsWith("Odkaz sa nepodarilo otvoriť: ")));
    }

    [Fact]
    public void AsksWhereToSaveADownload()
    {
        // The file sits beside the index, so the relative href resolves to it. The stub offers
        // ~/Downloads plus the file name as the save path.
        string name = Guid.NewGuid().ToString("N") + ".txt";
        string file = Path.Combine(Path.GetDirectoryName(Ui.Index), name);
        string chosen = Path.Combine(Path.GetTempPath(), name);
        string offered = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", name);
        Directory.CreateDirectory(Path.GetDirectoryName(offered));
        File.WriteAllText(file, "plán");
        try
        {
            Ui.WithIndex(Ui.Page("<a href=\"" + name + "\" download>plán</a>"), () => Assert.True(Ui.Run(App, Opened,
                Click("plán"), Save(name, null), Click("plán"), Save(name, chosen), () => File.Exists(chosen))));
        }
        finally { File.Delete(file); }
        // Nothing may be written to the offered default path.
        Assert.False(File.Exists(offered));
        Assert.Equal("plán", File.ReadAllText(chosen));
        File.Delete(chosen);
    }

    static Func<bool> Click(string text)
    {
        return () =>
        {
            var link = Ui.All(Ui.Form("MainWindow")).OfType<LinkLabel>().First(l => l.Text == text);
            // Posted like a real click, so that the tick returns before any box opens.
            link.BeginInvoke(new Action(() => typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) })));
            // Returns at once; the click itself runs on a later turn of the message loop.
            return true;
        };
    }

    /// <summary>A step that waits for the save dialog offering name, then cancels it (path null) or saves to path.</summary>
    static Func<bool> Save(string name, string path)
    {
        return () =>
        {
            var dialog = Ui.Form("DialogForm");
            var field = dialog == null ? null : Ui.All(dialog).OfType<ComboBox>().FirstOrDefault(c => c.Text == name);
            // The dialog must be titled as the app's save dialog and offer the file name in a
            // ComboBox.
            if (field == null || dialog.Text != "Uložiť zo STAVEBNÍKA") return false;
            if (path == null) dialog.Close();
            else { field.Text = path; dialog.Controls.OfType<Button>().First(b => b.Text == "Save").PerformClick(); }
            return true;
        };
    }
}
