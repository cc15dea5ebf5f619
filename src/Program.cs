/*
 * Sets the process's taskbar identity and DPI awareness, then allows one instance per session
 * through a named mutex before it runs the main window. A second launch shows a message and exits,
 * and the mutex is held until the window closes.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

internal static class Program
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string id);
    [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();
    [STAThread]
    private static void Main()
    {
        SetCurrentProcessExplicitAppUserModelID("VELRIVIK.STAVEBNIK.PC");
        SetProcessDPIAware();
        bool created;
        // The Local\ prefix limits the name to the current session. The created value is false
        // when another process already holds it.
        using (var instance = new Mutex(true, @"Local\VELRIVIK.STAVEBNIK.PC", out created))
        {
            if (!created)
            {
                MessageBox.Show("STAVEBNÍK je už otvorený. Nájdeš ho na spodnej lište.", "STAVEBNÍK");
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainWindow());
        }
    }
}
