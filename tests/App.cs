using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using WindowsFormsApp1;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A virtual serial line (stubs/line) with the device stand-in on its far side; Told lists the
    /// commands that the device reports, such as "SPD 011".
    /// </summary>
    sealed class Line : IDisposable
    {
        public const string Port = "/dev/ttyS10";
        static readonly string Stubs = Path.GetFullPath(Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
        readonly Process socat;
        readonly List<string> told = new List<string>();

        public Line(string deviceArgs = "")
        {
            socat = Process.Start(new ProcessStartInfo("bash", $"{Stubs}/line {Port} {deviceArgs}")
            { UseShellExecute = false, RedirectStandardError = true });
            socat.ErrorDataReceived += (s, e) => { if (e.Data != null && e.Data.Contains("->")) lock (told) told.Add(e.Data.Substring(0, 7)); };
            socat.BeginErrorReadLine();
            App.WaitFor(() => System.IO.Ports.SerialPort.GetPortNames().Contains(Port));
        }

        public string[] Told { get { lock (told) return told.ToArray(); } }

        /// <summary>Stops the line, so that nothing answers on its far side.</summary>
        public void Pause() => Signal("STOP");

        void Signal(string sig) => Process.Start("kill", $"-{sig} {socat.Id}").WaitForExit();

        public void Dispose()
        {
            Signal("CONT");
            Signal("TERM");
            socat.WaitForExit();
        }
    }

    /// <summary>
    /// The program as Program.Main starts it, on a UI thread of its own, and the user's hands.
    /// </summary>
    sealed class App : IDisposable
    {
        public readonly MainForm Form;

        public App()
        {
            var ui = new Thread(() => typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            Form = WaitFor(() => Application.OpenForms.OfType<MainForm>().FirstOrDefault(f => f.Visible));
        }

        public static T WaitFor<T>(Func<T> found, int seconds = 10)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (true)
            {
                T t = found();
                if (!Equals(t, default(T))) return t;
                if (DateTime.Now > until) throw new TimeoutException();
                Thread.Sleep(50);
            }
        }

        /// <summary>A control or other field of the form, by its name in MainForm.</summary>
        public T Get<T>(string name) => (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);

        public T On<T>(Func<T> f) => (T)Form.Invoke(f);
        public void On(Action a) => Form.Invoke(a);

        /// <summary>Clicks without waiting, since the click may open a modal dialog.</summary>
        public void Click(string name, int i = -1) => Form.BeginInvoke((Action)(i < 0 ? Get<Button>(name) : Get<Button[]>(name)[i]).PerformClick);

        public void Mode(int mode) => On(() => Get<ComboBox[]>("myComb")[1].SelectedIndex = mode);

        public void Run()
        {
            On(() => Get<ComboBox[]>("myComb")[0].SelectedItem = Line.Port);
            Click("RunStopBtn");
        }

        public string Text(string name) => On(() => Get<Control>(name).Text);

        /// <summary>The open dialog or message box, other than the main window.</summary>
        public Form Dialog() => WaitFor(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Form && f.Visible));

        /// <summary>Waits for a message box and closes it.</summary>
        public void CloseMessage()
        {
            var box = Dialog();
            box.Invoke((Action)box.Close);
            WaitFor(() => !box.Visible);
        }

        /// <summary>Types a file name into the open file dialog and presses its OK button.</summary>
        public void ChooseFile(string file)
        {
            var dialog = Dialog();
            dialog.Invoke((Action)(() =>
            {
                Controls(dialog).OfType<ComboBox>().First(c => c.Text == "Step_00").Text = file;
                dialog.AcceptButton.PerformClick();
            }));
            WaitFor(() => !dialog.Visible);
        }

        public IEnumerable<Control> Controls(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Controls(x)));

        public void Dispose()
        {
            while (Application.OpenForms.Cast<Form>().Any(f => f != Form && f.Visible)) CloseMessage();
            On(() => { Get<OneSecTimer>("myOneSec").Stop(); Get<CommPort>("myPort").Close(); Form.Close(); });
        }
    }
}
