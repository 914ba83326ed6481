using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ZenmeDex;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenmeDex.Tests
{
    /// <summary>Each test run keeps its database in its own folder, never the user's.</summary>
    public static class TestDb
    {
        static TestDb()
        {
            var dir = Path.Combine(Path.GetTempPath(), "zenmedex-tests-" + Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(dir);
            System.Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        }

        /// <summary>Starts from an empty database, as the first start of the program does.</summary>
        public static void Fresh()
        {
            if (File.Exists(Db.DbPath)) File.Delete(Db.DbPath);
            Db.Init();
        }
    }

    /// <summary>Closes every modal window (MessageBox, ShowDialog) opened while an action runs, and returns their texts.</summary>
    public static class Modals
    {
        public static List<string> CloseWhile(System.Action action, System.Func<Form, bool> handle = null)
        {
            var seen = new List<string>();
            using var timer = new System.Windows.Forms.Timer { Interval = 150 };
            timer.Tick += (_, _) =>
            {
                foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                {
                    var message = f.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(f);
                    seen.Add(f.Text + "|" + message + "|" + string.Join("|", AllText(f)));
                    if (handle == null || !handle(f)) f.Close();
                }
            };
            // Click handlers that await continue on this thread, from the timer, whichever thread the
            // test runner put this test on (Mono's Windows Forms context is bound to its first thread).
            var previous = System.Threading.SynchronizationContext.Current;
            var pending = new System.Collections.Concurrent.ConcurrentQueue<(System.Threading.SendOrPostCallback, object)>();
            System.Threading.SynchronizationContext.SetSynchronizationContext(new QueueContext(pending));
            using var pump = new System.Windows.Forms.Timer { Interval = 50 };
            pump.Tick += (_, _) => { if (pending.TryDequeue(out var work)) work.Item1(work.Item2); };
            pump.Start();
            timer.Start();
            try { action(); }
            finally { timer.Stop(); pump.Stop(); System.Threading.SynchronizationContext.SetSynchronizationContext(previous); }
            return seen;
        }

        sealed class QueueContext(System.Collections.Concurrent.ConcurrentQueue<(System.Threading.SendOrPostCallback, object)> queue) : System.Threading.SynchronizationContext
        {
            public override void Post(System.Threading.SendOrPostCallback d, object state) => queue.Enqueue((d, state));
        }

        /// <summary>
        /// Opens a dialog titled title through open, and runs each step in it before clicking button; the next
        /// step waits until the message that the click gave is closed.
        /// </summary>
        public static List<string> Steps(System.Action open, string title, string button, params System.Action<Form>[] steps)
        {
            int next = 0; bool waiting = false;
            return CloseWhile(open, f =>
            {
                if (f.Text != title) { waiting = false; return false; }
                if (waiting) return true;
                if (next == steps.Length) return false;
                steps[next++](f); waiting = true;
                f.BeginInvoke(new System.Action(() => All(f).OfType<Button>().First(b => b.Text == button).PerformClick()));
                return true;
            });
        }

        static IEnumerable<string> AllText(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x.Text }.Concat(AllText(x)));
        static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
    }

    /// <summary>Runs an action under en-US, whose decimal mark is a dot, as on a machine set up that way.</summary>
    public static class DotDecimalCulture
    {
        public static void Run(System.Action action)
        {
            var previous = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
            try { action(); }
            finally { System.Threading.Thread.CurrentThread.CurrentCulture = previous; }
        }
    }
}
