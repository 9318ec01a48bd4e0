// Test harness: one UI thread for the whole run that holds the program's real MainForm, answers
// the modal dialogs a job opens (rules given by the test, a plain "No / Cancel" otherwise), reads
// the state folder of the stand-ins, and reaches the form's private members by reflection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal sealed class Seen
{
    public string Type, Title, Text;
    public override string ToString() { return Type + " [" + Title + "] " + Text; }
}

internal static class App
{
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    static Control invoker;
    static MainForm shared;
    static readonly object gate = new object();
    static readonly List<KeyValuePair<Func<Seen, bool>, Func<Form, Seen, bool>>> rules = new List<KeyValuePair<Func<Seen, bool>, Func<Form, Seen, bool>>>();
    static readonly HashSet<Form> handled = new HashSet<Form>();
    static readonly List<Seen> seen = new List<Seen>();
    // A copy of the dialogs seen since the last Reset (the UI thread adds to the list).
    public static List<Seen> Dialogs { get { lock (rules) return seen.ToList(); } }

    public static string State { get { return Environment.GetEnvironmentVariable("SHAREMEDIC_STATE"); } }
    public static string StateFile(string name) { return Path.Combine(State, name); }
    public static string ReadState(string name) { string p = StateFile(name); return File.Exists(p) ? File.ReadAllText(p) : ""; }

    static void Start()
    {
        if (invoker != null) return;
        var ready = new ManualResetEvent(false);
        var t = new Thread(delegate()
        {
            invoker = new Control();
            invoker.CreateControl();
            var tm = new System.Windows.Forms.Timer { Interval = 150 };
            tm.Tick += delegate { AnswerDialogs(); };
            tm.Start();
            ready.Set();
            Application.Run();
        });
        t.SetApartmentState(ApartmentState.STA);
        t.IsBackground = true;
        t.Start();
        ready.WaitOne();
    }

    // Runs f on the UI thread and waits for it (modal dialogs inside are answered by the rules).
    public static T Ui<T>(Func<T> f, int timeoutMs = 120000)
    {
        Start();
        T result = default(T);
        Exception error = null;
        IAsyncResult ar = invoker.BeginInvoke((Action)delegate { try { result = f(); } catch (Exception e) { error = e; } });
        if (!ar.AsyncWaitHandle.WaitOne(timeoutMs)) throw new TimeoutException("UI call did not finish; dialogs seen: " + string.Join(" | ", Dialogs));
        if (error != null) throw new Exception("UI call failed: " + error.GetBaseException().Message, error);
        return result;
    }
    public static void Ui(Action a, int timeoutMs = 120000) { Ui<object>(delegate { a(); return null; }, timeoutMs); }

    // The shared window, shown once; its start-up diagnosis has finished when this returns.
    public static MainForm Form
    {
        get
        {
            lock (gate) { if (shared == null || shared.IsDisposed) shared = NewForm(); }
            return shared;
        }
    }

    public static MainForm NewForm()
    {
        MainForm f = Ui(delegate { var m = new MainForm(); m.Show(); return m; });
        WaitIdle(f);
        return f;
    }

    // Waits until no job runs (busy is false) and the UI queue has drained.
    public static void WaitIdle(MainForm f, int timeoutMs = 180000)
    {
        DateTime until = DateTime.Now.AddMilliseconds(timeoutMs);
        Thread.Sleep(300);
        while (true)
        {
            bool busy = Ui(() => (bool)Get(f, "busy"));
            if (!busy) { Ui(() => { }); if (!Ui(() => (bool)Get(f, "busy"))) return; }
            if (DateTime.Now > until) throw new TimeoutException("job still running; dialogs seen: " + string.Join(" | ", Dialogs));
            Thread.Sleep(200);
        }
    }

    // Answers dialogs whose title or text contains the given words (first matching rule wins).
    public static void On(string contains, DialogResult answer)
    {
        On(s => (s.Title + "\n" + s.Text).Contains(contains), (f, s) => { f.DialogResult = answer; return true; });
    }
    public static void On(Func<Seen, bool> match, Func<Form, Seen, bool> act)
    {
        lock (rules) rules.Add(new KeyValuePair<Func<Seen, bool>, Func<Form, Seen, bool>>(match, act));
    }
    public static void ClearDialogs() { lock (rules) seen.Clear(); }
    public static void Reset()
    {
        lock (rules) { rules.Clear(); seen.Clear(); }
    }

    static void AnswerDialogs()
    {
        foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
        {
            if (f is MainForm || !f.Modal || handled.Contains(f) || !f.Visible) continue;
            object text = f.GetType().GetField("msgbox_text", Any) != null ? f.GetType().GetField("msgbox_text", Any).GetValue(f) : null;
            var s = new Seen { Type = f.GetType().Name, Title = f.Text, Text = text as string ?? AllText(f) };
            lock (rules) seen.Add(s);
            handled.Add(f);
            f.FormClosed += delegate { handled.Remove(f); };
            KeyValuePair<Func<Seen, bool>, Func<Form, Seen, bool>> rule;
            lock (rules) rule = rules.FirstOrDefault(r => r.Key(s));
            bool done = false;
            try { if (rule.Value != null) done = rule.Value(f, s); } catch { }
            if (!done) f.DialogResult = f.Controls.OfType<Button>().Any(b => b.Text == "No") ? DialogResult.No : DialogResult.Cancel;
        }
    }

    public static string AllText(Control c)
    {
        var parts = new List<string>();
        foreach (Control k in c.Controls)
        {
            if (k is Label || k is TextBoxBase) parts.Add(k.Text);
            if (k.HasChildren) parts.Add(AllText(k));
        }
        return string.Join("\n", parts.Where(p => p.Length > 0));
    }

    // Waits up to 5 s for text that a job writes late (after RunWork, or through a started program).
    public static string WaitFor(Func<string> read, string part)
    {
        for (int i = 0; i < 50 && !read().Contains(part); i++) Thread.Sleep(100);
        return read();
    }

    // The first dialog seen that matches, waiting up to 30 s for it.
    public static Seen WaitDialog(Func<Seen, bool> match)
    {
        for (int i = 0; i < 150; i++, Thread.Sleep(200))
        {
            Seen s = Dialogs.FirstOrDefault(match);
            if (s != null) return s;
        }
        throw new TimeoutException("no such dialog; seen: " + string.Join(" | ", Dialogs));
    }

    // Runs a program and waits for it; the answer is "rc=<exit code> <output>".
    public static string Run(string file, string args)
    {
        var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        string s = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        return "rc=" + p.ExitCode + " " + s;
    }

    // The network namespace of "the other PC" of this run (stubs/net names it after this PC's).
    public static string OtherPc
    {
        get { return Run("ip", "netns identify " + System.Diagnostics.Process.GetCurrentProcess().Id).Substring(5).Trim().Replace("sm-this", "sm-other"); }
    }

    // The window's log text.
    public static string Log(MainForm f) { return Ui(() => ((RichTextBox)Get(f, "logBox")).Text); }

    // Clicks the button with this exact text anywhere in the control tree (hidden pages included).
    public static void Click(Control root, string text)
    {
        Button b = Ui(() => Find<Button>(root, x => x.Text == text));
        Assert.True(b != null, "no button '" + text + "'");
        Ui(() => typeof(Button).GetMethod("OnClick", Any).Invoke(b, new object[] { EventArgs.Empty }));
    }

    public static T Find<T>(Control root, Func<T, bool> match) where T : Control
    {
        foreach (Control c in root.Controls)
        {
            T t = c as T;
            if (t != null && match(t)) return t;
            T inner = Find(c, match);
            if (inner != null) return inner;
        }
        return null;
    }

    // Reflection on the form's (or any object's) private members.
    public static object Get(object o, string name)
    {
        Type t = o as Type ?? o.GetType();
        object target = o is Type ? null : o;
        FieldInfo fi = t.GetField(name, Any);
        if (fi != null) return fi.GetValue(target);
        return t.GetProperty(name, Any).GetValue(target, null);
    }
    public static void Set(object o, string name, object value)
    {
        Type t = o as Type ?? o.GetType();
        t.GetField(name, Any).SetValue(o is Type ? null : o, value);
    }
    public static object Call(object o, string name, params object[] args)
    {
        Type t = o as Type ?? o.GetType();
        MethodInfo m = t.GetMethods(Any).First(x => x.Name == name && x.GetParameters().Length == args.Length);
        try { return m.Invoke(o is Type ? null : o, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }
}
