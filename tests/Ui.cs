using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Runs a program's Main on a thread of its own. A timer made first ticks inside every message loop,
/// modal boxes and dialogs included, and runs the steps in turn; a step returns false while it
/// waits, and none may block, as a tick does not start while another runs. Once all are done, or
/// after 20 s, each tick closes the newest open form until Main returns.
/// </summary>
static class Ui
{
    public static readonly string Index = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "aplikacia", "index.html");

    public static bool Run(Type program, params Func<bool>[] steps)
    {
        int next = 0;
        var deadline = DateTime.Now.AddSeconds(20);
        Exception error = null;
        // The mutex that Main holds ends with its thread.
        var thread = new Thread(() =>
        {
            WindowsFormsSynchronizationContext.AutoInstall = false;
            SynchronizationContext.SetSynchronizationContext(new ThreadContext());
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    if (next < steps.Length && DateTime.Now < deadline) { if (steps[next]()) next++; }
                    else if (Application.OpenForms.Count > 0) Application.OpenForms[Application.OpenForms.Count - 1].Close();
                };
                timer.Start();
                try { program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null); }
                catch (Exception e) { error = e; }
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (error != null) throw error;
        return next == steps.Length;
    }

    public static Form Form(string typeName)
    {
        return Application.OpenForms.Cast<Form>().LastOrDefault(f => f.GetType().Name == typeName);
    }

    public static IEnumerable<Control> All(Control parent)
    {
        return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
    }

    /// <summary>True when the form shows the text in a visible control that nothing in front of it covers.</summary>
    public static bool Shows(string typeName, string text)
    {
        var form = Form(typeName);
        return form != null && All(form).Any(c => c.Visible && c.Text == text && Uncovered(c));
    }

    static bool Uncovered(Control control)
    {
        return control.Parent == null || control.Parent.Controls.Cast<Control>().TakeWhile(o => o != control)
            .All(o => !o.Visible || !o.Bounds.IntersectsWith(control.Bounds)) && Uncovered(control.Parent);
    }

    /// <summary>A step that waits for a message box, hands its text to seen and answers it.</summary>
    public static Func<bool> Answer(DialogResult answer, Action<string> seen)
    {
        return () =>
        {
            var box = Form("MessageBoxForm");
            if (box == null) return false;
            seen((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
            box.DialogResult = answer;
            return true;
        };
    }

    public static string Page(string body)
    {
        return "<!DOCTYPE html><html><head><title>STAVEBNÍK</title></head><body>" + body + "</body></html>";
    }

    /// <summary>Runs body with aplikacia/index.html holding html (none when null), then puts the shipped one back.</summary>
    public static void WithIndex(string html, Action body)
    {
        byte[] shipped = File.ReadAllBytes(Index);
        try
        {
            if (html == null) File.Delete(Index);
            else File.WriteAllText(Index, html);
            body();
        }
        finally { File.WriteAllBytes(Index, shipped); }
    }
}

/// <summary>
/// Posts awaits back to the thread that made it. Mono's WindowsFormsSynchronizationContext posts to
/// the first thread that used Windows Forms in the process, which has ended by the next run.
/// </summary>
sealed class ThreadContext : SynchronizationContext
{
    readonly Control target = new Control();

    public ThreadContext() { target.CreateControl(); }

    public override void Post(SendOrPostCallback callback, object state) { target.BeginInvoke(callback, state); }
}
