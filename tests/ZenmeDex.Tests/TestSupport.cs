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
            timer.Start();
            action();
            timer.Stop();
            return seen;
        }

        static IEnumerable<string> AllText(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x.Text }.Concat(AllText(x)));
    }
}
