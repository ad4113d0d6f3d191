using System;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using WindowsFormsApp1;
using Xunit;

namespace Tests
{
    public class JobTests
    {
        [Fact]
        public void Job1_StartListsPortsInManualWithRunEnabledAndLabelsDrawn()
        {
            using (new Line())
            using (var app = new App())
            {
                var ports = app.On(() => app.Get<ComboBox[]>("myComb")[0].Items.Cast<string>().ToArray());
                Assert.Equal(SerialPort.GetPortNames(), ports);
                Assert.Contains(Line.Port, ports);
                Assert.Equal("Manual", app.On(() => app.Get<ComboBox[]>("myComb")[1].Text));
                Assert.True(app.On(() => app.Get<Button>("RunStopBtn").Enabled));
                // Each label shows its text in darker pixels than its background, greyed where disabled.
                var labels = app.On(() => app.Controls(app.Form).OfType<Label>().Where(l => l.Text != "").ToArray());
                Assert.Equal(new[] { "回転速度(RPM):", "実施回数:", "通信:", "モード:" }, labels.Select(l => l.Text));
                foreach (var label in labels)
                {
                    var bmp = app.On(() => { var b = new Bitmap(label.Width, label.Height); label.DrawToBitmap(b, label.ClientRectangle); return b; });
                    // A label counts as drawn when more than 20 of its pixels have a brightness
                    // under 0.75; i walks the bitmap row by row, with x = i % Width and y = i /
                    // Width.
                    int dark = Enumerable.Range(0, bmp.Width * bmp.Height).Count(i => bmp.GetPixel(i % bmp.Width, i / bmp.Width).GetBrightness() < 0.75);
                    Assert.True(dark > 20, label.Text + " is not drawn");
                }
            }
        }

        [Fact]
        public void Job2_ManualRunRampsCountsFollowsNewSpeedAndStops()
        {
            using (var line = new Line())
            using (var app = new App())
            {
                // With no speed set, the run sends ROT 001 after SPD 011 and then ramps up to SPD
                // 015, one hundred per command. Lowering the speed to 1300 adds SPD 014 and SPD
                // 013, which makes 8 commands, and Stop adds ROT 000 as the ninth.
                app.Run();
                App.WaitFor(() => app.Text("CounterTB") == "00:02");
                var port = app.Get<CommPort>("myPort");
                Assert.Equal(new object[] { 9600, 8, Parity.Even, StopBits.One }, new object[] { port.BaudRate, port.DataBits, port.Parity, port.StopBits });
                Assert.Equal("Stop", app.Text("RunStopBtn"));
                app.On(() => app.Get<NumericUpDown>("rpmSetUpDown").Value = 1300);
                App.WaitFor(() => line.Told.Length == 8);
                app.Click("RunStopBtn");
                App.WaitFor(() => line.Told.Length == 9);
                Assert.Equal(new[] { "SPD 011", "ROT 001", "SPD 012", "SPD 013", "SPD 014", "SPD 015", "SPD 014", "SPD 013", "ROT 000" }, line.Told);
                Assert.Equal("Run", app.Text("RunStopBtn"));
                Assert.True(app.On(() => app.Get<GroupBox[]>("myGroupBoxes")[2].Enabled));
            }
        }

        /// <summary>
        /// Columns 0 and 1 of timeTblUpDown hold a row's minutes and seconds.
        /// </summary>
        static void SetRow(App app, int row, int rpm, int min, int sec) => app.On(() =>
        {
            app.Get<NumericUpDown[]>("rpmTblUpDown")[row].Value = rpm;
            app.Get<NumericUpDown[,]>("timeTblUpDown")[row, 0].Value = min;
            app.Get<NumericUpDown[,]>("timeTblUpDown")[row, 1].Value = sec;
        });

        static bool Lit(App app, int row) => app.On(() => app.Get<TextBox[]>("stepName")[row].BackColor == Color.Salmon);

        [Fact]
        public void Job3_StepTimerRunSkipsZeroRowsRepeatsCountTimesAndStops()
        {
            using (var line = new Line())
            using (var app = new App())
            {
                // Mode 1 is the step timer. Rows 1 and 3 keep 0:00 and are skipped, so each of the
                // 2 passes runs row 0 at 1200 RPM for 2 s and then row 2 at 1000 RPM for 1 s: SPD
                // 012 first, then SPD 011 and SPD 010, then back up through SPD 011 and SPD 012.
                app.Mode(1);
                SetRow(app, 0, 1200, 0, 2);
                SetRow(app, 2, 1000, 0, 1);
                app.On(() => app.Get<NumericUpDown>("cntUpDown").Value = 2);
                app.Run();
                App.WaitFor(() => app.Text("CounterTB") == "00:01" && Lit(app, 0));
                App.WaitFor(() => Lit(app, 2));
                Assert.False(Lit(app, 0));
                App.WaitFor(() => app.Text("InfoTB").Contains("Count: 2"));
                // Two passes take about 6 s plus the ramps, so this wait gets 15 s instead of the
                // default 10.
                App.WaitFor(() => app.Text("RunStopBtn") == "Run" && line.Told.Length == 10, 15);
                Assert.Equal(new[] { "SPD 011", "ROT 001", "SPD 012", "SPD 011", "SPD 010",
                    "SPD 011", "SPD 012", "SPD 011", "SPD 010", "ROT 000" }, line.Told);
                Assert.Equal("00:00", app.Text("CounterTB"));
                Assert.DoesNotContain(Enumerable.Range(0, 4), row => Lit(app, row));

                // All rows at 0:00: nothing starts.
                SetRow(app, 0, 1200, 0, 0);
                SetRow(app, 2, 1000, 0, 0);
                app.Run();
                // With every row at 0:00 nothing is sent, so the count stays at the earlier run's
                // 10 commands.
                Thread.Sleep(1500);
                Assert.Equal(10, line.Told.Length);
                Assert.Equal("Run", app.Text("RunStopBtn"));
            }
        }

        [Fact]
        public void Job4_SaveWritesTheTableAndCount()
        {
            // Appending .csv gives a path other than the empty file GetTempFileName created.
            string file = System.IO.Path.GetTempFileName() + ".csv";
            using (var app = new App())
            {
                app.Mode(1);
                SetRow(app, 0, 1200, 0, 3);
                SetRow(app, 3, 0, 59, 59);
                app.On(() => app.Get<NumericUpDown>("cntUpDown").Value = 7);
                app.Click("myBtn", 1);
                app.ChooseFile(file);
            }
            // Each row is written as speed, minutes and seconds with a trailing comma, rows 1 and
            // 2 keeping their defaults of 1500 RPM and 0:00, and the count comes last on its own
            // line.
            Assert.Equal(new[] { "1200,0,3,", "1500,0,0,", "1500,0,0,", "0,59,59,", "7," }, System.IO.File.ReadAllLines(file));
        }

        [Fact]
        public void Job5_LoadFillsTheTableAndCount()
        {
            Assert.Equal("1200,0,3 0,0,2 2500,59,5 1000,1,0 12", Load("1200,0,3,\r\n0,0,2,\r\n2500,59,5,\r\n1000,1,0,\r\n12,\r\n"));
        }

        /// <summary>Loads a file of this content and returns the table and count as the form shows them.</summary>
        internal static string Load(string content)
        {
            string file = System.IO.Path.GetTempFileName();
            System.IO.File.WriteAllText(file, content);
            using (var app = new App())
            {
                app.Mode(1);
                // Index 0 of myBtn loads, while index 1 saves in Job4.
                app.Click("myBtn", 0);
                app.ChooseFile(file);
                return app.On(() => string.Join(" ", Enumerable.Range(0, 4).Select(i =>
                $"{app.Get<NumericUpDown[]>("rpmTblUpDown")[i].Value},{app.Get<NumericUpDown[,]>("timeTblUpDown")[i, 0].Value},{app.Get<NumericUpDown[,]>("timeTblUpDown")[i, 1].Value}"))
                + " " + app.Get<NumericUpDown>("cntUpDown").Value);
            }
        }

        [Fact]
        public void Job6_RunThatTheDeviceRefusesShowsTheErrorAndStaysStopped()
        {
            using (new Line("12"))
            using (var app = new App())
            {
                // With a top of 1200 RPM, the device accepts SPD 011 and SPD 012 but refuses SPD
                // 013 on the ramp to the default 1500, so a message box opens.
                app.Run();
                app.CloseMessage();
                App.WaitFor(() => !app.On(() => app.Get<CommPort>("myPort").IsOpen));
                Assert.Equal("Run", app.Text("RunStopBtn"));
                Assert.True(app.On(() => app.Get<GroupBox[]>("myGroupBoxes")[2].Enabled));
            }
        }

        [Theory]
        [InlineData("12", "通信異常 ; データ不正")]
        [InlineData("", "通信異常 ; 応答なし")]
        public void Job6_ErrorDuringRunClosesThePortStopsAndTells(string deviceArgs, string info)
        {
            using (var line = new Line(deviceArgs))
            using (var app = new App())
            {
                app.On(() => app.Get<NumericUpDown>("rpmSetUpDown").Value = 1000);
                app.Run();
                App.WaitFor(() => app.Text("CounterTB") == "00:01");
                // Both cases fail on the change to 1500. With a top of 1200 the device refuses SPD
                // 013, and with no argument the paused line gives no answer; each case must end in
                // its own InfoTB text.
                if (deviceArgs == "") line.Pause();
                app.On(() => app.Get<NumericUpDown>("rpmSetUpDown").Value = 1500);
                app.CloseMessage();
                App.WaitFor(() => app.Text("InfoTB") == info);
                Assert.Equal("Run", app.Text("RunStopBtn"));
                Assert.False(app.On(() => app.Get<CommPort>("myPort").IsOpen));
            }
        }

        [Fact]
        public void StepTimerShowsStepOneSpeedZeroAfterManual()
        {
            using (var app = new App())
            {
                app.Mode(1);
                // Stepping down from 1000 skips 1 to 999 and gives 0, so after a switch to manual
                // and back, rpmSetUpDown must show step one's 0.
                app.On(() => { var rpm = app.Get<NumericUpDown[]>("rpmTblUpDown")[0]; rpm.Value = 1000; rpm.DownButton(); });
                app.Mode(0);
                app.Mode(1);
                Assert.Equal(0, app.On(() => app.Get<NumericUpDown>("rpmSetUpDown").Value));
            }
        }
    }
}
