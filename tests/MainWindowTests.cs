using System;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class MainWindowTests
{
    static readonly Type App = Type.GetType("Program, StavebnikApp");
    const string Page = "STAVEBNÍK – https://stavebnik.example/index.html";

    [Fact]
    public void OpensTheLocalAppAndSaysWhenItIsMissing()
    {
        Assert.True(Ui.Run(App, () => Ui.Shows("MainWindow", Page) && !Ui.Shows("MainWindow", "Načítavam STAVEBNÍK…")));
        string error = null;
        Ui.WithIndex(null, () => Assert.True(Ui.Run(App,
            Ui.Answer(DialogResult.OK, text => error = text),
            () => Ui.Shows("MainWindow", "STAVEBNÍK sa nepodarilo spustiť."))));
        Assert.Contains("Chýba priečinok aplikacia.", error);
    }

    [Fact]
    public void RefusesASecondCopy()
    {
        string seen = null;
        using (new Mutex(true, @"Local\VELRIVIK.STAVEBNIK.PC"))
            Assert.True(Ui.Run(App, Ui.Answer(DialogResult.OK, text => seen = text)));
        Assert.Equal("STAVEBNÍK je už otvorený. Nájdeš ho na spodnej lište.", seen);
    }
}
