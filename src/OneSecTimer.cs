using System;
using System.Windows.Forms;

namespace WindowsFormsApp1
{
    /// <summary>
    /// Raises CyclicEvent each time the wall-clock second changes, polling every 10 ms. The first
    /// change after Start is used only to sync, so the first event comes 1-2 s after Start.
    /// </summary>
    class OneSecTimer
    {
        public Timer myTimer;
        private Int32 Counter;               // カウンタ 起動日時からの秒数
        private Int32 mySecond;              // 前回時刻の記憶 秒
        private DateTime StartTime;          //   //   記憶

        public OneSecTimer(Timer timer)
        {
            myTimer = timer;
            myTimer.Enabled = false;
            myTimer.Interval = 10; // 10msec
            myTimer.Tick += new EventHandler(Timer_Tick);
            myTimer.Stop();
        }

        public void Start() // タイマスタート
        {
            if (myTimer.Enabled == false)
            {
                Counter = 0;
                // Only the Second field is compared. Each tick counts one second until mySecond
                // catches up, so seconds spent while the UI thread was busy are not missed.
                mySecond = DateTime.Now.Second; //  初期時刻（秒）を記憶　起動
                myTimer.Enabled = true;
                myTimer.Start();
            }
        }

        public void Stop() // タイマー停止
        {
            myTimer.Stop();
            myTimer.Enabled = false;
        }

        public delegate void CyclicEventHandler(Object sender, EventArgs e);
        public event CyclicEventHandler CyclicEvent;
        protected virtual void OnTime(EventArgs e)
        {
            // A handler must be attached before Start, since the event is raised directly.
            CyclicEvent(this, e);
        }

        private void Timer_Tick(object sender, EventArgs e) // タイマーイベント
        {
            if (mySecond != DateTime.Now.Second)
            {
                mySecond = (mySecond + 1) % 60;
                if (Counter <= 0)
                {   // 開始時刻記憶 
                    StartTime = DateTime.Now;
                }
                else
                {   // 1秒ごとに呼ばれる
                    this.OnTime(new EventArgs());
                }
                Counter++;
            }
        }

        public String Get_NowTime() // 現在の時刻
        {
            int m = Counter / 60;
            int s = Counter % 60;
            TimeSpan ts = new TimeSpan(0, 0, m, s);
            return (StartTime + ts).ToString("yyyy/MM/dd HH:mm:ss"); // チェック用
        }

        public String Get_Counter() // カウンタ表示用
        {
            TimeSpan ts = new TimeSpan(0, 0, Counter);
            // hh is the hours part, so the display wraps after 24 hours.
            return ts.ToString(@"hh\:mm\:ss");
        }
    }
}
