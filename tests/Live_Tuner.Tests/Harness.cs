/*
 * Drives the real main window in-process for the xunit tests. The static constructor points the
 * registry at a temporary store and snapshots the user's LiveTuna settings so they can be restored
 * on unload. Each Harness builds a fresh temp folder, a sample ROM from a Python script, registry
 * keys and ECU environment variables before it shows the form. Tests reach private fields,
 * properties and event handlers by reflection, and run the message loop with Pump or Pump_Until.
 * Replies are queued with Answer before the action that raises a box or dialog; a 30 ms timer
 * hands each new modal form one reply, or No when the queue is empty, and records message box
 * texts in Boxes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuavaRex.Tests
{
    // Starts the real main window as a user would, with the EcuFlash stand-in, a fresh sample ROM flashed into the
    // OpenPort stand-in's ECU, and HKCU\SOFTWARE\LiveTuna set afresh; answers the modal boxes and dialogs it raises.
    public sealed class Harness : IDisposable
    {
        /// <summary>
        /// Used for every reflection lookup, so private and static members of the form and of
        /// library controls can be reached.
        /// </summary>
        public const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// Computed once, when the class is first used; scripts and fixture folders are found
        /// relative to it.
        /// </summary>
        public static readonly string Repo = Find_Repo();
        public readonly string Dir;
        public readonly string Rom;
        public readonly Live_Tuner Form;
        public readonly List<string> Boxes = new List<string>(); // the texts of the message boxes shown
        /// <summary>
        /// Filled by Answer and consumed in order by Answer_Tick, one reply per modal form.
        /// </summary>
        private readonly Queue<Action<Form>> answers = new Queue<Action<Form>>();
        /// <summary>
        /// Holds forms whose reply has been posted but has not yet run, so later ticks do not
        /// answer the same form twice.
        /// </summary>
        private readonly HashSet<Form> answered = new HashSet<Form>();
        /// <summary>
        /// A WinForms timer ticks on the UI thread only while messages are pumped, so replies are
        /// given during Pump, DoEvents or a modal loop.
        /// </summary>
        private readonly System.Windows.Forms.Timer answer_timer = new System.Windows.Forms.Timer { Interval = 30 };

        static Harness()
        {
            // Set before any Registry call below, so every registry read and write goes to a store
            // under the temp folder.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "live_tuner_tests_registry"));

            // the user's own settings are put back when the tests end
            RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\LiveTuna");
            // Each value is copied by name, so the unload handler can write the same names and
            // values back.
            Dictionary<string, object> user_settings = key.GetValueNames().ToDictionary(name => name, name => key.GetValue(name));
            key.Close();
            AppDomain.CurrentDomain.DomainUnload += (sender, e) =>
            {
                // Values the tests added are dropped; only the snapshot is written back.
                Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\LiveTuna", false);
                RegistryKey restored = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\LiveTuna");
                foreach (KeyValuePair<string, object> setting in user_settings)
                    restored.SetValue(setting.Key, setting.Value);
                restored.Close();
            };
        }

        public Harness(Action<RegistryKey> settings = null, string ecuflash = null, byte[] ram = null)
        {
            // A new GUID per harness keeps ROM, logs (Log_Directory points here) and RAM file
            // apart from other tests.
            Dir = Path.Combine(Path.GetTempPath(), "live_tuner_test_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            Rom = Path.Combine(Dir, "90550001.bin");
            // WaitForExit blocks until the script has written the ROM, so the file exists before
            // the form starts.
            Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Repo, "stubs", "make_sample_rom.py") + "\" \"" + Rom + "\"") { UseShellExecute = false }).WaitForExit();

            RegistryKey ecuflash_key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Ecuflash");
            // The caller can give a different definition folder, as the malformed-definition test
            // does.
            ecuflash_key.SetValue("Path", ecuflash ?? Path.Combine(Repo, "stubs", "EcuFlash"));
            ecuflash_key.Close();
            // Deleting first means no setting from an earlier harness survives; the caller's
            // callback runs last and can override the two defaults.
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\LiveTuna", false);
            RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\LiveTuna");
            key.SetValue("Dont_Show_Help", "True");
            key.SetValue("Log_Directory", Dir);
            settings?.Invoke(key);
            key.Close();

            // a new file name plugs the cable into a freshly flashed ECU
            string ram_file = null;
            if (ram != null)
            {
                ram_file = Path.Combine(Dir, "ram.bin");
                File.WriteAllBytes(ram_file, ram);
            }
            // Setting null removes the variable, so without a ram argument no RAM file from an
            // earlier harness is used.
            Environment.SetEnvironmentVariable("OP20_ECU_RAM", ram_file);
            Environment.SetEnvironmentVariable("OP20_ECU_ROM", Rom);
            Environment.SetEnvironmentVariable("OP20_ECU_IGNITION", null);

            // Started before the form is built so that boxes raised during start-up are answered
            // too.
            answer_timer.Tick += Answer_Tick;
            answer_timer.Start();
            Form = new Live_Tuner();
            Form.Show();
            // Lets start-up work queued on the message loop finish before the test begins.
            Pump(400);
        }

        public static string Find_Repo()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Live_Tuner.csproj")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }

        /// <summary>
        /// Runs timers and BeginInvoke callbacks, the reply timer included, for a fixed time; the
        /// short sleep keeps the loop from spinning.
        /// </summary>
        public static void Pump(int milliseconds)
        {
            DateTime until = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < until)
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// done is checked once more after the loop, so a condition met on the last pass still
        /// returns true; returns false on timeout.
        /// </summary>
        public static bool Pump_Until(Func<bool> done, int milliseconds = 10000)
        {
            DateTime until = DateTime.Now.AddMilliseconds(milliseconds);
            while (!done() && DateTime.Now < until)
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
            return done();
        }

        // reflection into the main window and its controls
        public T Get<T>(string name) { return Get<T>(Form, name); }
        /// <summary>
        /// Fields are searched through the base types first; otherwise a property of that name is
        /// read. The cast means a value type must match T exactly.
        /// </summary>
        public static T Get<T>(object target, string name)
        {
            FieldInfo field = Field(target, name);
            if (field != null)
                return (T)field.GetValue(target);
            return (T)target.GetType().GetProperty(name, All).GetValue(target);
        }
        public void Set(string name, object value) { Set(Form, name, value); }
        /// <summary>
        /// Only fields can be set; a property name finds no field.
        /// </summary>
        public static void Set(object target, string name, object value) { Field(target, name).SetValue(target, value); }
        /// <summary>
        /// GetField does not return private fields declared in a base class, so each type in the
        /// chain is asked in turn.
        /// </summary>
        private static FieldInfo Field(object target, string name)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
                if (t.GetField(name, All) != null)
                    return t.GetField(name, All);
            return null;
        }
        public object Call(string name, params object[] args) { return Call(Form, name, args); }
        public static object Call(object target, string name, params object[] args)
        {
            try
            {
                // The first method with that name and parameter count is taken; argument types are
                // not compared, and static methods are invoked with a null target.
                MethodInfo method = target.GetType().GetMethods(All).First(m => m.Name == name && m.GetParameters().Length == args.Length);
                return method.Invoke(method.IsStatic ? null : target, args);
            }
            catch (TargetInvocationException e)
            {
                // Rethrows the handler's own exception with its stack trace, so a failing test
                // shows it rather than TargetInvocationException.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }
        /// <summary>
        /// Calls the "&lt;name&gt;_Click" handler directly with the button as sender.
        /// </summary>
        public void Click(string button) { Call(button + "_Click", Get<object>(button), EventArgs.Empty); }
        /// <summary>
        /// A full key press is the form's KeyDown handler followed by its KeyUp handler, both with
        /// the main form as sender.
        /// </summary>
        public void Key(Keys key) { Key_Down(key); Call("Live_Tuner_KeyUp", Form, new KeyEventArgs(key)); }
        public void Key_Down(Keys key) { Call("Live_Tuner_KeyDown", Form, new KeyEventArgs(key)); }
        // a key's release as X hands it to another window, e.g. a dialog that the key opened: through the message queue
        public static void Key_Up(Form window, Keys key)
        {
            // The internal XplatUI PostMessage is found by reflection; 0x0101 is the Win32
            // WM_KEYUP message, converted to that parameter's enum type, and DoEvents delivers it
            // at once.
            MethodInfo post = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUI").GetMethods(All).First(m => m.Name == "PostMessage" && m.GetParameters().Length == 4);
            post.Invoke(null, new object[] { window.Handle, Enum.ToObject(post.GetParameters()[1].ParameterType, 0x0101), (IntPtr)(int)key, IntPtr.Zero });
            Application.DoEvents();
        }
        public DataGridView Grid { get { return Get<DataGridView>("dataGridView1"); } }
        public void Grid_Key(char key) { Call("dataGridView1_KeyPress", Grid, new KeyPressEventArgs(key)); }
        public void Grid_Ctrl(Keys key) { Call("dataGridView1_KeyUp", Grid, new KeyEventArgs(Keys.Control | key)); }
        /// <summary>
        /// Reads the Value field of the object in the cell's Tag, not the displayed text.
        /// </summary>
        public float Cell(int x, int y) { return Get<float>(Grid[x, y].Tag, "Value"); }
        public void Select(params int[] x_y)
        {
            // Pairs are x then y: Select(0, 0, 1, 0) selects cells (0,0) and (1,0) and nothing
            // else.
            Grid.ClearSelection();
            for (int i = 0; i < x_y.Length; i += 2)
                Grid[x_y[i], x_y[i + 1]].Selected = true;
        }
        public byte[] Rom_Bytes(int address, int length)
        {
            // FileShare.ReadWrite allows the read while the application has the ROM open.
            using (FileStream f = new FileStream(Rom, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                byte[] data = new byte[length];
                f.Seek(address, SeekOrigin.Begin);
                f.Read(data, 0, length);
                return data;
            }
        }

        // the answers to the next modal boxes and dialogs, in turn; one that isn't expected is answered No
        public void Answer(params Action<Form>[] next)
        {
            // Replies must be queued before the action that opens the box; a reply left over is
            // used by the next box that opens.
            foreach (Action<Form> a in next)
                answers.Enqueue(a);
        }
        /// <summary>
        /// Setting DialogResult on a modal form closes it and makes ShowDialog return that value.
        /// </summary>
        public static Action<Form> Reply(DialogResult result) { return f => f.DialogResult = result; }
        public static Action<Form> Type(string text)
        {
            return f =>
            {
                // Only the first TextBox is filled, and the form's AcceptButton is clicked, as a
                // user would confirm a one-field input box.
                f.Controls.OfType<TextBox>().First().Text = text;
                ((Button)f.AcceptButton).PerformClick();
            };
        }
        public Action<Form> Choose_File(string dialog, string file)
        {
            return f =>
            {
                // The dialog is the main form's field of that name; fileNameComboBox and
                // openSaveButton are private controls of the dialog, filled and clicked as a user
                // would.
                FileDialog d = Get<FileDialog>(dialog);
                Get<ComboBox>(d, "fileNameComboBox").Text = file;
                Get<Button>(d, "openSaveButton").PerformClick();
            };
        }
        public void Open_Rom()
        {
            Answer(Choose_File("openROMFileDialog", Rom));
            Click("b_Open_ROM_File");
            // Lets the ROM load and the grid fill before the test reads it.
            Pump(50);
        }

        private void Answer_Tick(object sender, EventArgs e)
        {
            // the last modal form opened is the one in front
            foreach (Form f in Application.OpenForms.Cast<Form>().Reverse().ToList())
            {
                // Skips the main window, non-modal, hidden or disposed forms, and any form whose
                // reply is still pending.
                if (f == Form || !f.Modal || !f.Visible || f.IsDisposed || answered.Contains(f))
                    continue;
                answered.Add(f);
                // Message boxes keep their text in a private msgbox_text field; other dialogs add
                // nothing to Boxes.
                FieldInfo text = f.GetType().GetField("msgbox_text", All);
                if (text != null)
                    Boxes.Add((string)text.GetValue(f));
                // answered from the message queue, so that this timer can answer a box that the answer opens
                Action<Form> answer = answers.Count > 0 ? answers.Dequeue() : Reply(DialogResult.No);
                // Posted through the message queue so this tick returns first; a box opened by the
                // reply then runs its own modal loop, in which the timer can answer it.
                Form.BeginInvoke((Action)(() =>
                {
                    try
                    {
                        answer(f);
                    }
                    finally
                    {
                        // Removed even if the reply throws, so a form still open afterwards can be
                        // answered on a later tick.
                        answered.Remove(f);
                    }
                }));
                // At most one form is answered per tick.
                return;
            }
        }

        public void Dispose()
        {
            if (!Form.IsDisposed)
            {
                // Two Yes replies for the prompts closing can raise, such as discarding changes to
                // a loaded ROM.
                Answer(Reply(DialogResult.Yes), Reply(DialogResult.Yes));
                try
                {
                    Form.Close();
                }
                finally
                {
                    // Stopped by name in finally so their ticks cannot reach a disposed form while
                    // a later harness pumps messages; ?. skips a timer that is null.
                    foreach (string timer in new[] { "GUI_update_timer", "refresh_graphs_timer", "Simulate_Logging_timer" })
                        Get<System.Windows.Forms.Timer>(timer)?.Stop();
                    Form.Dispose();
                }
            }
            // ToList takes a copy because disposing a form removes it from OpenForms; this closes
            // dialogs and detached log windows left open.
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                f.Dispose();
            answer_timer.Stop();
            answer_timer.Dispose();
            // Clears the ROM path so the next harness starts from its own setting only.
            Environment.SetEnvironmentVariable("OP20_ECU_ROM", null);
            // Lets callbacks already queued run before the next test.
            Pump(20);
        }
    }
}
