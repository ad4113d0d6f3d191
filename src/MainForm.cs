/*
 * Builds a form that runs a device's speed either by hand or through a four-row timed table, and
 * connects the user's actions to CommPort and OneSecTimer. Pressing Run opens the chosen port,
 * sends the starting speed with Set_RPM and starts the one-second timer. Each OneSec_Cyclic call
 * then does one of two things: in Manual mode it counts up and forwards speed changes, and in
 * Step/Timer mode it counts down and moves through the table with Step_Next. myRunning, myCnt,
 * myStep, myLoop and myRev are shared by the click handlers and the timer callback, which all run
 * on the UI thread. Load and Save move the table and the repeat count to and from a
 * comma-separated text file.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace WindowsFormsApp1
{
    class MainForm : Form
    {
        OneSecTimer myOneSec;
        CommPort myPort;

        // OneSec Timer
        int myCnt = 0;
        /// <summary>
        /// Set by Start_Ctrl and cleared by Stop_Ctrl; the timer callback stops the timer when it
        /// finds this false. myCnt holds seconds elapsed in Manual mode and seconds left in the
        /// current row in Step/Timer mode.
        /// </summary>
        bool myRunning = false;
        /// <summary>
        /// Speed last handed to Set_RPM. In Manual mode it is compared with rpmSetUpDown each
        /// second to detect a change.
        /// </summary>
        int myRev = 0;
        /// <summary>
        /// Zero-based index of the current table row, 0 to 3.
        /// </summary>
        int myStep = 0;
        /// <summary>
        /// Number of completed passes over the four rows; the run ends when it reaches
        /// cntUpDown.Value.
        /// </summary>
        int myLoop = 0;

        // 通信
        String[] ports = System.IO.Ports.SerialPort.GetPortNames();  // 使用可能なポートを配列に入れる
        /// <summary>
        /// myComb[0] lists the names in ports, which are read once when the form is built, so its
        /// SelectedIndex indexes ports. myComb[1] is the mode: 0 is Manual and 1 is Step/Timer.
        /// </summary>
        ComboBox[] myComb = new ComboBox[2];

        // GroupBox
        GroupBox[] myGroupBoxes = new GroupBox[3];

        // 回転速度
        NumericUpDown rpmSetUpDown;
        /// <summary>
        /// Value before the latest change, used to tell whether the user stepped up or down.
        /// </summary>
        decimal previousValue;

        // Count down
        TextBox CounterTB;
        Button RunStopBtn;
        TextBox InfoTB;

        // Timer table
        TextBox[] stepName = new TextBox[4];
        /// <summary>
        /// Speed for each row: 0, or 1000 to 2500. A row speed of 0 makes Set_RPM stop rotation for
        /// that row.
        /// </summary>
        NumericUpDown[] rpmTblUpDown = new NumericUpDown[4];
        /// <summary>
        /// previousValues[i] plays the role of previousValue for row i.
        /// </summary>
        decimal[] previousValues = new decimal[4];
        /// <summary>
        /// [row, 0] is minutes and [row, 1] is seconds, each 0 to 59; a row lasts
        /// minutes*60+seconds seconds.
        /// </summary>
        NumericUpDown[,] timeTblUpDown = new NumericUpDown[4, 2];

        /// <summary>
        /// Number of passes through the four rows, 1 to 99.
        /// </summary>
        NumericUpDown cntUpDown;

        Button[] myBtn = new Button[3];

        /// <summary>
        /// Replaced with the step-name boxes' own colour when Step/Timer mode is chosen, and used
        /// to clear the Salmon highlight.
        /// </summary>
        Color myColor = Color.AliceBlue;

        /// <summary>
        /// Builds three group boxes: port and mode at the top (index 2), the Manual speed, counter
        /// and Run button (index 0), and the step table (index 1), then hooks up the timer. Each
        /// handler is attached when its control is created, so any later Value assignment in this
        /// constructor runs it.
        /// </summary>
        public MainForm()
        {
            this.Text = "MMP-1000";
            this.Size = new System.Drawing.Size(550, 440);

            myPort = new CommPort();

            Font myFont = new Font("Arial", 13);
            Label[] myLabel = new Label[5];

            // Manual
            myGroupBoxes[0] = new GroupBox();
            myGroupBoxes[0].Size = new System.Drawing.Size(490, 100);
            myGroupBoxes[0].Location = new Point(20, 70);
            myGroupBoxes[0].Font = new Font("Arial", 12, FontStyle.Bold);
            myGroupBoxes[0].Text = "Manual";
            this.Controls.Add(myGroupBoxes[0]);

            // 回転速度
            myLabel[0] = new Label();
            myLabel[0].Text = "回転速度(RPM):";
            myLabel[0].Font = myFont;
            myLabel[0].Location = new Point(20, 22);
            myLabel[0].Size = new System.Drawing.Size(140, 20);
            myGroupBoxes[0].Controls.Add(myLabel[0]);

            // PRM 設定値
            rpmSetUpDown = new NumericUpDown();
            rpmSetUpDown.TextAlign = HorizontalAlignment.Center;
            rpmSetUpDown.Font = new Font("Arial", 14);
            rpmSetUpDown.Size = new System.Drawing.Size(100, 25);
            rpmSetUpDown.Location = new Point(160, 20);
            rpmSetUpDown.Increment = 100;
            // The Manual speed range is 1000 to 2500 in steps of 100. Step/Timer mode lowers
            // Minimum to 0 so a row's 0 can be copied here.
            rpmSetUpDown.Maximum = 2500;
            rpmSetUpDown.Minimum = 1000;
            rpmSetUpDown.Value = 1500;
            // Seeded before the handler is attached, so the first change is compared with 1500.
            previousValue = rpmSetUpDown.Value;
            rpmSetUpDown.ValueChanged += new EventHandler(NumericUpDown1_ValueChanged);
            myGroupBoxes[0].Controls.Add(rpmSetUpDown);

            // Count Down
            CounterTB = new TextBox();
            CounterTB.Font = new Font("Arial", 14);
            CounterTB.Size = new System.Drawing.Size(110, 30);
            CounterTB.TextAlign = HorizontalAlignment.Center;
            CounterTB.Location = new Point(270, 21);
            CounterTB.ReadOnly = true;
            CounterTB.Text = Sec_to_MMSS(myCnt);
            myGroupBoxes[0].Controls.Add(CounterTB);

            // Run button
            RunStopBtn = new Button();
            RunStopBtn.TextAlign = ContentAlignment.MiddleCenter;
            RunStopBtn.Font = new Font("Arial", 13);
            RunStopBtn.Size = new System.Drawing.Size(100, 30);
            RunStopBtn.Location = new Point(40, 60);
            RunStopBtn.Text = "Run";
            RunStopBtn.Click += new System.EventHandler(RunStopBtn_Click);
            myGroupBoxes[0].Controls.Add(RunStopBtn);

            // Info text
            InfoTB = new TextBox();
            InfoTB.Font = new Font("Arial", 12);
            InfoTB.Size = new System.Drawing.Size(240, 20);
            InfoTB.Location = new Point(160, 62);
            InfoTB.ReadOnly = true;
            myGroupBoxes[0].Controls.Add(InfoTB);

            // Step / Timer /////////////////////////////////////////////////
            myGroupBoxes[1] = new GroupBox();
            myGroupBoxes[1].Size = new System.Drawing.Size(490, 210);
            myGroupBoxes[1].Location = new Point(20, 180);
            this.Controls.Add(myGroupBoxes[1]);

            // Title STEP / 回転速度 / 時間
            TextBox[] title = new TextBox[4];
            for (int i = 0; i < 4; i++)
            {
                title[i] = new TextBox();
                title[i].Font = new Font("Arial", 11);
                title[i].Size = new System.Drawing.Size(120, 20);
                title[i].TextAlign = HorizontalAlignment.Center;
                title[i].Location = new Point(4 + i * 121, 10);
                title[i].ReadOnly = true;
                myGroupBoxes[1].Controls.Add(title[i]);
            }
            title[0].Text = "STEP";
            title[1].Text = "回転速度(RPM)";
            title[2].Text = "時間(分)";
            title[3].Text = "時間(秒)";

            // 各ステップ名
            for (int i = 0; i < 4; i++)
            {
                stepName[i] = new TextBox();
                stepName[i].Font = new Font("Arial", 11);
                stepName[i].Size = new System.Drawing.Size(120, 20);
                stepName[i].TextAlign = HorizontalAlignment.Center;
                stepName[i].Location = new Point(4, 35 + i * 26);
                stepName[i].ReadOnly = true;
                myGroupBoxes[1].Controls.Add(stepName[i]);
            }
            stepName[0].Text = "1";
            stepName[1].Text = "2";
            stepName[2].Text = "3";
            stepName[3].Text = "4";

            // 設定回転数
            for (int i = 0; i < 4; i++)
            {
                rpmTblUpDown[i] = new NumericUpDown();
                rpmTblUpDown[i].TextAlign = HorizontalAlignment.Center;
                rpmTblUpDown[i].Font = new Font("Arial", 11);
                rpmTblUpDown[i].Size = new System.Drawing.Size(120, 20);
                rpmTblUpDown[i].Location = new Point(125, 35 + i * 26);
                rpmTblUpDown[i].Increment = 100;
                rpmTblUpDown[i].Maximum = 2500;
                // Minimum 0 lets a row be 0. NumericUpDown2_ValueChanged keeps out values from 1
                // to 999 by snapping them.
                rpmTblUpDown[i].Minimum = 0;
                rpmTblUpDown[i].Value = 1500;
                previousValues[i] = rpmTblUpDown[i].Value;
                rpmTblUpDown[i].ValueChanged += new EventHandler(NumericUpDown2_ValueChanged);
                myGroupBoxes[1].Controls.Add(rpmTblUpDown[i]);
            }

            // 時間(分・秒)
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 2; j++)
                {
                    timeTblUpDown[i, j] = new NumericUpDown();
                    timeTblUpDown[i, j].TextAlign = HorizontalAlignment.Center;
                    timeTblUpDown[i, j].Font = new Font("Arial", 11);
                    timeTblUpDown[i, j].Size = new System.Drawing.Size(120, 20);
                    // j = 0 goes in the third column (minutes) and j = 1 in the fourth (seconds).
                    timeTblUpDown[i, j].Location = new Point(125 + (j + 1) * 121, 35 + i * 26);
                    timeTblUpDown[i, j].Value = 0;
                    timeTblUpDown[i, j].Increment = 1;
                    timeTblUpDown[i, j].Maximum = 59;
                    timeTblUpDown[i, j].Minimum = 0;
                    timeTblUpDown[i, j].ValueChanged += new EventHandler(NumericUpDown3_ValueChanged);
                    myGroupBoxes[1].Controls.Add(timeTblUpDown[i, j]);
                }
            }
            // This runs NumericUpDown3_ValueChanged, which sets myCnt to 60 and shows 01:00. The
            // next line puts the display back to 00:00 for Manual mode, and Run resets myCnt to 0
            // in that mode.
            timeTblUpDown[0, 0].Value = 1;
            CounterTB.Text = Sec_to_MMSS(0);

            // cnt
            myLabel[1] = new Label();
            myLabel[1].Text = "実施回数:";
            myLabel[1].Font = myFont;
            myLabel[1].Location = new Point(30, 140);
            myLabel[1].Size = new System.Drawing.Size(90, 20);
            myGroupBoxes[1].Controls.Add(myLabel[1]);

            cntUpDown = new NumericUpDown();
            cntUpDown.TextAlign = HorizontalAlignment.Center;
            cntUpDown.Font = new Font("Arial", 11);
            cntUpDown.Size = new System.Drawing.Size(120, 20);
            cntUpDown.Location = new Point(125, 140);
            cntUpDown.Value = 1;
            cntUpDown.Increment = 1;
            cntUpDown.Maximum = 99;
            cntUpDown.Minimum = 1;
            myGroupBoxes[1].Controls.Add(cntUpDown);

            // Load/Saveボタン
            for (int i = 0; i < 2; i++)
            {
                myBtn[i] = new Button();
                myBtn[i].TextAlign = ContentAlignment.MiddleCenter;
                myBtn[i].Font = new Font("Arial", 12);
                myBtn[i].Size = new System.Drawing.Size(100, 30);
                myBtn[i].Location = new Point(120 + i * 140, 170);
                myGroupBoxes[1].Controls.Add(myBtn[i]);
            }
            myBtn[0].Text = "Load";
            myBtn[0].Click += new System.EventHandler(LoadBtn_Click);
            myBtn[1].Text = "Save";
            myBtn[1].Click += new System.EventHandler(SaveBtn_Click);

            // 通信ポート選択,　モード選択 ///////////////////////////////////////////////////////////
            myGroupBoxes[2] = new GroupBox();
            myGroupBoxes[2].Size = new System.Drawing.Size(490, 55);
            myGroupBoxes[2].Location = new Point(20, 10);
            this.Controls.Add(myGroupBoxes[2]);

            myLabel[2] = new Label();
            myLabel[2].Text = "通信:";
            myLabel[2].Font = myFont;
            myLabel[2].Location = new Point(20, 20);
            myLabel[2].Size = new System.Drawing.Size(60, 20);
            myGroupBoxes[2].Controls.Add(myLabel[2]);

            myComb[0] = new ComboBox();
            myComb[0].Location = new Point(80, 18);
            myComb[0].Size = new System.Drawing.Size(100, 20);
            myComb[0].Font = myFont;
            myGroupBoxes[2].Controls.Add(myComb[0]);
            myComb[0].Items.Clear();
            for (int i = 0; i < ports.Length; i++)
            {
                myComb[0].Items.Add(ports[i]);
            }
            // With no ports the box stays empty, and the check below disables Run.
            if (ports.Length != 0) myComb[0].SelectedIndex = 0;

            myLabel[3] = new Label();
            myLabel[3].Text = "モード:";
            myLabel[3].Font = myFont;
            myLabel[3].Location = new Point(220, 20);
            myLabel[3].Size = new System.Drawing.Size(60, 20);
            myGroupBoxes[2].Controls.Add(myLabel[3]);

            myComb[1] = new ComboBox();
            myComb[1].Location = new Point(280, 18);
            myComb[1].Size = new System.Drawing.Size(120, 20);
            myComb[1].Font = myFont;
            myGroupBoxes[2].Controls.Add(myComb[1]);
            myComb[1].Items.Clear();
            String[] tmp = { "Manual", "Step/Timer" };
            for (int i = 0; i < tmp.Length; i++)
            {
                myComb[1].Items.Add(tmp[i]);
            }
            // Selected before the handler is attached, so ComboBox1_SelectedIndexChanged does not
            // run here.
            myComb[1].SelectedIndex = 0;
            myComb[1].SelectedIndexChanged += new System.EventHandler(ComboBox1_SelectedIndexChanged);

            // Run then stays disabled for the life of the form, because ports is not read again.
            if (ports.Length < 1)
            {
                RunStopBtn.Enabled = false;
                InfoTB.Text = "仮想COMMがみつかりません。";
            }
            // The table can be edited only in Step/Timer mode and while stopped.
            myGroupBoxes[1].Enabled = false;

            // エラー問題解消用ラベル  これを消すと起動時にエラーが出る
            Label blank= new Label();
            this.Controls.Add(blank);
            this.ActiveControl = blank; 


            // OneSecTimer raises CyclicEvent from a Windows Forms timer tick, so OneSec_Cyclic
            // runs on the UI thread and can update controls directly.
            myOneSec = new OneSecTimer(new System.Windows.Forms.Timer());
            myOneSec.CyclicEvent += new OneSecTimer.CyclicEventHandler(OneSec_Cyclic);
        }

        // Counter
        public String Sec_to_MMSS(int cnt)
        {
            // Example: 125 gives 02:05. Minutes are not capped, so 6000 s gives 100:00.
            int min = cnt / 60;
            int sec = cnt % 60;

            return min.ToString("00") + ":" + sec.ToString("00");
        }

        public static bool Is_FileExists(String file_name)
        {
            // An empty name returns false before the file system is asked.
            if ((!file_name.Equals("")) && (System.IO.File.Exists(file_name)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Puts the form into the running state once the first Set_RPM has succeeded. myCnt
        /// restarts at 0 in Manual mode; in Step/Timer mode it is recomputed from the current row,
        /// which gives the value Run just showed. The port, mode and table boxes are disabled while
        /// running, leaving the Manual panel live.
        /// </summary>
        private void Start_Ctrl()
        {
            myRunning = true;
            String txt = " Run ";
            if (myComb[1].SelectedIndex == 0)
            {
                txt += " [ Manual ]";
                myCnt = 0;
            }
            else
            {
                txt += " [ Step/Time: " + (myStep + 1).ToString() + " ] ";
                txt += " [ Count: " + (myLoop + 1).ToString() + " ] ";
                myCnt = (((int)timeTblUpDown[myStep, 0].Value) * 60) + (int)timeTblUpDown[myStep, 1].Value;
            }
            InfoTB.Text = txt;
            // Taken from the Manual box, which in Step/Timer mode already holds the current row's
            // speed.
            myRev = (int)rpmSetUpDown.Value;
            CounterTB.Text = Sec_to_MMSS(myCnt);

            RunStopBtn.Text = "Stop";
            myGroupBoxes[1].Enabled = false;
            myGroupBoxes[2].Enabled = false;

            myOneSec.Start();
        }

        /// <summary>
        /// Undoes Start_Ctrl on the UI side only; the caller sends any stop command. The table is
        /// re-enabled and its highlights cleared only in Step/Timer mode, because Manual mode keeps
        /// the table disabled.
        /// </summary>
        private void Stop_Ctrl()
        {
            myRunning = false;

            InfoTB.Text = " Stop ";
            RunStopBtn.Text = "Run";
            if (myComb[1].SelectedIndex == 1)
            {
                myGroupBoxes[1].Enabled = true;
                for (int i = 0; i < 4; i++)
                {
                    stepName[i].BackColor = myColor;
                }
            }
            myGroupBoxes[2].Enabled = true;

            myOneSec.Stop();
        }

        // ステップ変更
        private bool Step_Next()
        {
            // Advances only while myCnt is 0, skipping rows whose time is 0, and returns false
            // once myLoop reaches cntUpDown.Value. Example with 2 passes and times 60, 0, 0, 30 s:
            // after step 1 it passes steps 2 and 3 and lands on step 4. After step 4 it wraps to
            // step 1 with myLoop 1. After the second step 4, myLoop becomes 2 and it returns
            // false.
            while (myCnt == 0)
            {
                myStep++;
                if (myStep >= 4)
                {
                    myStep = 0;
                    myLoop++;

                    if (myLoop >= cntUpDown.Value) { return false; }
                }

                myCnt = (((int)timeTblUpDown[myStep, 0].Value) * 60) + (int)timeTblUpDown[myStep, 1].Value;
            }

            return true;
        }

        private void Err_Msg()
        {
            // Shown for a failed Set_RPM. It tells the user to switch the device off and on again
            // after 5 seconds.
            MessageBox.Show("通信エラーが発生しました。\n\r" +
                "MMP-1000の電源を切り,5秒後に再度電源を投入してください。");
        }

        // イベント
        private void NumericUpDown1_ValueChanged(object sender, EventArgs e)
        {
            // Manual
            if ((rpmSetUpDown.Value > previousValue) && (rpmSetUpDown.Value < 1000))
            {
                // Stepping up from 0 lands on 100, which jumps to 1000; stepping down from 1000
                // lands on 900, which drops to 0. Setting Value re-enters this handler, which then
                // finds nothing more to change.
                rpmSetUpDown.Value = 1000;
            }
            if ((rpmSetUpDown.Value < previousValue) && (rpmSetUpDown.Value < 1000))
            {
                rpmSetUpDown.Value = 0;
            }
            previousValue = rpmSetUpDown.Value;
        }

        private void NumericUpDown2_ValueChanged(object sender, EventArgs e)
        {
            // STEP回転速度
            int index = -1;
            // Finds which row raised the event by comparing sender with each row's control.
            for (int i = 0; i < rpmTblUpDown.Length; i++)
            {
                if (sender.Equals(rpmTblUpDown[i])) { index = i; break; }
            }

            if (index < 0) { return; }  // エラー

            if ((rpmTblUpDown[index].Value > previousValues[index])
                && (rpmTblUpDown[index].Value < 1000))
            {
                // Same snapping rule as the Manual box, applied per row.
                rpmTblUpDown[index].Value = 1000;
            }
            if ((rpmTblUpDown[index].Value < previousValues[index])
                && (rpmTblUpDown[index].Value < 1000))
            {
                rpmTblUpDown[index].Value = 0;
            }
            previousValues[index] = rpmTblUpDown[index].Value;

            // Step1ならManualの値を合わせる
            if (index == 0)
            {
                // Row 1 is mirrored into the Manual box, so the panel shows the speed that Run
                // will start with.
                rpmSetUpDown.Value = rpmTblUpDown[0].Value;
                myRev = (int)rpmSetUpDown.Value;
            }
        }

        private void NumericUpDown3_ValueChanged(object sender, EventArgs e)
        {
            // Step1なら反映させる
            bool flg = false;
            // Only row 1's time is shown before a run, because Run starts at row 1.
            if (sender.Equals(timeTblUpDown[0, 0])) { flg = true; }
            if (sender.Equals(timeTblUpDown[0, 1])) { flg = true; }

            if (flg)
            {
                // Example: 2 min 30 s gives myCnt 150, shown as 02:30.
                myCnt = (((int)timeTblUpDown[0, 0].Value) * 60) + (int)timeTblUpDown[0, 1].Value;
                CounterTB.Text = Sec_to_MMSS(myCnt);
            }

        }

        private void ComboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            // モード変更
            if (myComb[1].SelectedIndex == 0)
            {   // Manual
                rpmSetUpDown.Enabled = true;
                myGroupBoxes[1].Enabled = false;
                // Value is set to 1500 before Minimum returns to 1000 below, so a row speed of 0
                // left in the box is replaced rather than clamped.
                rpmSetUpDown.Value = 1500; previousValue = 1500; myRev = 1500;
                myCnt = 0; CounterTB.Text = Sec_to_MMSS(myCnt);
                myGroupBoxes[0].Text = "Manual";
                rpmSetUpDown.Minimum = 1000;
            }
            else
            {  // Step/Timer
                rpmSetUpDown.Enabled = false;
                myGroupBoxes[1].Enabled = true;
                // Minimum must drop to 0 before row 1's value is copied, because assigning a Value
                // below Minimum throws ArgumentOutOfRangeException.
                rpmSetUpDown.Minimum = 0;
                rpmSetUpDown.Value = rpmTblUpDown[0].Value; myRev = (int)rpmSetUpDown.Value;
                myCnt = (((int)timeTblUpDown[0, 0].Value) * 60) + (int)timeTblUpDown[0, 1].Value;
                CounterTB.Text = Sec_to_MMSS(myCnt);
                myGroupBoxes[0].Text = "Step/Timer";
                // Captures the default colour while no row is highlighted, for Stop_Ctrl and the
                // timer to restore.
                myColor = stepName[0].BackColor;
            }


        }

        /// <summary>
        /// Run prepares the counter and speed for the mode, opens the port, sends the first speed
        /// and only then calls Start_Ctrl; a failure at any point leaves the form stopped. Stop
        /// updates the UI first and then sends Set_RPM(0). The port is left open, and the next Run
        /// reuses it.
        /// </summary>
        private void RunStopBtn_Click(object sender, EventArgs e)
        {
            if (myRunning == false)
            {   // 動作中はない


                if (myComb[1].SelectedIndex == 0)
                {   // Manual
                    myCnt = 0; myRev = (int)rpmSetUpDown.Value;
                }
                else
                {   // Step/Timer
                    myStep = 0; myLoop = 0;
                    myCnt = (((int)timeTblUpDown[0, 0].Value) * 60) + (int)timeTblUpDown[0, 1].Value;
                    // A row 1 time of 0 is skipped. If no row in any pass has a time, Run returns
                    // without touching the port.
                    if (myCnt <= 0)
                    { // ステップ時間が0ならスルー
                        if (!Step_Next()) { return; } // 次時間を調べる
                    }
                    CounterTB.Text = Sec_to_MMSS(myCnt);
                    rpmSetUpDown.Value = rpmTblUpDown[myStep].Value;
                    myRev = (int)rpmSetUpDown.Value;

                    stepName[myStep].BackColor = Color.Salmon;
                }

                // Open_Port shows its own message on failure.
                if (!myPort.Open_Port(ports[myComb[0].SelectedIndex])) { return; }

                if (myPort.Set_RPM(myRev) != 0)
                {   // 回転速度設定
                    // The port is closed, so the next Run opens it again with the selected name.
                    Err_Msg(); myPort.Close(); return;
                }

                Start_Ctrl();
            }
            else
            {
                Stop_Ctrl();

                // Set_RPM(0) sends ROT 000 only if rotation was started, and then resets the ramp
                // start to 1000.
                if (myPort.Set_RPM(0) != 0)
                {  // 回転速度停止
                    Err_Msg();
                }
            }
        }

        // Load,saveボタン
        private void LoadBtn_Click(object sender, EventArgs e)
        {
            //OpenFileDialogクラスのインスタンスを作成
            OpenFileDialog ofd = new OpenFileDialog();

            //はじめのファイル名を指定する
            ofd.FileName = "Step_00";
            //はじめに表示されるフォルダを指定する
            ofd.InitialDirectory = @"C:\";
            //[ファイルの種類]に表示される選択肢を指定する
            ofd.Filter = "CSV File(*.csv)|*.csv|All File(*.*)|*.*";
            //[ファイルの種類]ではじめに選択されるものを指定する
            ofd.FilterIndex = 0;
            //タイトルを設定する
            ofd.Title = "ファイル選択";
            //ダイアログボックスを閉じる前に現在のディレクトリを復元するようにする
            ofd.RestoreDirectory = true;
            //存在しないファイルの名前が指定されたとき警告を表示する
            ofd.CheckFileExists = true;
            //存在しないパスが指定されたとき警告を表示する
            ofd.CheckPathExists = true;

            //ダイアログを表示する
            if (ofd.ShowDialog() == DialogResult.OK)
            {
                String line = string.Empty;

                // Checked again after the dialog, which already requires an existing file.
                if (Is_FileExists(ofd.FileName))
                {
                    int cma;
                    int num;
                    int index;
                    String val;

                    // Expected file: four lines of "rpm,min,sec," followed by "count,". Each field
                    // goes through Int32.Parse into a NumericUpDown, so it must be an integer
                    // within that control's range; otherwise the error is shown, and rows read
                    // before it keep their new values.
                    System.IO.StreamReader sr = new System.IO.StreamReader(ofd.FileName, Encoding.GetEncoding("shift_jis"));
                    try
                    {
                        for (int i = 0; i < 4; i++)
                        {
                            // A break here or below leaves the later rows unchanged and goes
                            // straight to reading the count line.
                            if (sr.EndOfStream) { break; }
                            line = sr.ReadLine();
                            cma = line.IndexOf(",");
                            if (cma < 0) { break; }
                            // RPM
                            val = line.Substring(0, cma);
                            decimal rp = Int32.Parse(val);
                            rpmTblUpDown[i].Value = rp;
                            previousValues[i] = rp;
                            // min
                            index = line.IndexOf(",", cma + 1);
                            if (index < 0) { break; }
                            num = index - cma - 1;
                            val = line.Substring(cma + 1, num);
                            timeTblUpDown[i, 0].Value = Int32.Parse(val);
                            // sec
                            int len;
                            // Trace for "1500,2,30,": cma is 4 and index is 6, so minutes are "2".
                            // The next comma is at 9, so seconds are the 2 characters "30".
                            // Without the trailing comma, len is 9 - 6 - 1 = 2, the same.
                            cma = line.IndexOf(",", index + 1);
                            if (cma < 0) { len = line.Length - index - 1; }
                            else { len = cma - index - 1; }
                            val = line.Substring(index + 1, len);
                            timeTblUpDown[i, 1].Value = Int32.Parse(val);
                        }

                        // Count
                        if (!sr.EndOfStream)
                        {
                            // The count is the text before the first comma, or the whole line if
                            // there is no comma.
                            line = sr.ReadLine();
                            cma = line.IndexOf(",");
                            if (cma < 0) { num = line.Length; }
                            else { num = cma; }
                            val = line.Substring(0, num);
                            cntUpDown.Value = Int32.Parse(val);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                    finally
                    {
                        // Runs whether parsing finished or threw.
                        sr.Close();
                    }
                }
            }
        }

        private void SaveBtn_Click(object sender, EventArgs e)
        {
            //SaveFileDialogクラスのインスタンスを作成
            SaveFileDialog sfd = new SaveFileDialog();

            //はじめのファイル名を指定する
            sfd.FileName = "Step_00";
            //はじめに表示されるフォルダを指定する
            sfd.InitialDirectory = @"C:\";
            //[ファイルの種類]に表示される選択肢を指定する
            sfd.Filter = "CSV File(*.csv)|*.csv|All File(*.*)|*.*";
            //[ファイルの種類]ではじめに選択されるものを指定する
            sfd.FilterIndex = 0;
            //タイトルを設定する
            sfd.Title = "保存先";

            if (sfd.ShowDialog() == DialogResult.OK)
            {
                Encoding enc = Encoding.GetEncoding("shift_jis"); // 文字コード
                System.IO.StreamWriter sw;

                // An existing file is overwritten using Shift-JIS, while a new file is made by
                // File.CreateText, which writes UTF-8. The lines hold only digits and commas,
                // whose bytes are the same in both encodings.
                if (Is_FileExists(sfd.FileName))
                {
                    sw = new System.IO.StreamWriter(sfd.FileName, false, enc);
                }
                else
                {
                    try
                    {
                        sw = System.IO.File.CreateText(sfd.FileName);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                        return;
                    }
                }

                String line;
                // Writes four lines such as "1500,1,0," and then the count as "1,", the layout
                // LoadBtn_Click reads.
                for (int i = 0; i < 4; i++)
                {
                    line = rpmTblUpDown[i].Value.ToString() + ",";
                    line += timeTblUpDown[i, 0].Value.ToString() + ",";
                    line += timeTblUpDown[i, 1].Value.ToString() + ",";
                    sw.WriteLine(line);
                }

                sw.WriteLine(cntUpDown.Value.ToString() + ",");

                sw.Close();
            }
        }

        // 1秒ごと呼ばれるメイン
        private void OneSec_Cyclic(Object sender, EventArgs e)
        {
            // A tick that arrives after a stop turns the timer off and does nothing else.
            if (!myRunning)
            {
                myOneSec.Stop();
                return;
            }

            byte rc = 0;

            if (myComb[1].SelectedIndex == 0)
            {   // Manual
                // Manual mode counts elapsed seconds with no limit.
                myCnt++;
                CounterTB.Text = Sec_to_MMSS(myCnt);
                // 回転速度変更
                if (myRev != (int)rpmSetUpDown.Value)
                {
                    // The Manual box stays enabled while running, so a change is sent on the next
                    // tick. Set_RPM ramps in steps of 100 and blocks this tick until it finishes.
                    myRev = (int)rpmSetUpDown.Value;
                    rc = myPort.Set_RPM(myRev);
                }
            }
            else
            {   // Step/Timer
                // Example: a 1:00 row starts at 60 and reaches 0 on the 60th tick, where the next
                // row is chosen.
                myCnt--;

                if (myCnt <= 0)
                {   // ステップ更新
                    // Kept so the old row's highlight can be cleared after Step_Next moves myStep.
                    int prevStep = myStep;
                    if (!Step_Next())
                    { // 終了
                        Stop_Ctrl();

                        if (myPort.Set_RPM(0) != 0)
                        {  // 回転速度停止
                            Err_Msg();
                        }

                        // myCnt is 0 here, so the display ends at 00:00.
                        CounterTB.Text = Sec_to_MMSS(myCnt);
                        return;
                    }
                    // Setting the Manual box first keeps the panel showing the row that is now
                    // running.
                    rpmSetUpDown.Value = rpmTblUpDown[myStep].Value;
                    myRev = (int)rpmSetUpDown.Value;
                    rc = myPort.Set_RPM(myRev);

                    // On failure the highlight and info text stay on the previous row, and the
                    // error handling below stops the run.
                    if (rc == 0)
                    {
                        String txt = " Run  [ Step/Timer: " + (myStep + 1).ToString() + " ] ";
                        txt += " [ Count: " + (myLoop + 1).ToString() + " ] ";
                        InfoTB.Text = txt;
                        stepName[prevStep].BackColor = myColor;
                        stepName[myStep].BackColor = Color.Salmon;
                    }


                }

                /// カウンタ表示
                CounterTB.Text = Sec_to_MMSS(myCnt);
            }

            // 通信エラー処理
            if (rc != 0)
            {
                // Codes come from CommPort.Write: NAK and 255 (no reply) add a reason, while code 1
                // shows only the prefix. The port is closed before the UI stops, and no stop
                // command is sent.
                myPort.Close();
                Stop_Ctrl();
                Err_Msg();
                String msg = "通信異常 ; ";
                if (rc == CommPort.NAK) { msg += "データ不正"; }
                if (rc == 255) { msg += "応答なし"; }
                // Written after Stop_Ctrl, so this text replaces the " Stop " it sets.
                InfoTB.Text = msg;
            }

        }

    }
}
