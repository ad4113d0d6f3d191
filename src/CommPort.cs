/*
 * Drives a device over a serial port with a framed command protocol, and turns a target speed into
 * a stepped series of speed commands. Write frames one three-character command and one
 * three-character value, reads the reply up to ETX and maps the result to a byte code. Retry_Write
 * repeats Write, and Set_RPM builds on Retry_Write. Nowrpm and rev carry the last speed sent and
 * the rotation state from one Set_RPM call to the next, and a mutex keeps one exchange on the wire
 * at a time.
 */
using System;
using System.Collections.Generic;

namespace WindowsFormsApp1
{
    class CommPort : System.IO.Ports.SerialPort
    {
        // 制御コード
        private const byte STX = 0x02; 	// 電文開始
        private const byte ETX = 0x03; 	// 電文終了
        private const byte ACK = 0x06; 	// 肯定応答
        public const byte NAK = 0x15; 	// 受信エラー
        private const byte SPC = 0x20; 	// スペース

        /// <summary>
        /// Held for the whole send-and-receive, so two callers' frames and replies cannot
        /// interleave; it is released in Write's finally block.
        /// </summary>
        System.Threading.Mutex mtx = new System.Threading.Mutex();
        /// <summary>
        /// Last speed sent with SPD. Set_RPM ramps from here, and it is reset to 1000 after a
        /// successful ROT 000.
        /// </summary>
        private int Nowrpm = 1000;	// 現在RPM

        /// <summary>
        /// Becomes true once ROT 001 succeeds. Set_RPM sends ROT 001 only while this is false, and
        /// ROT 000 only while it is true.
        /// </summary>
        private bool rev = false;

        public CommPort()
        {

        }

        // ポートのオープン・クローズ
        public bool Open_Port(String port_name)
        {
            // An already open port returns true without applying the settings below, so a
            // different port_name is ignored until the port is closed.
            if (this.IsOpen)
            {
                return true;
            }

            this.PortName = port_name;
            this.BaudRate = 9600;
            this.ReadTimeout = 100;
            this.DataBits = 8;
            this.StopBits = System.IO.Ports.StopBits.One;
            this.Handshake = System.IO.Ports.Handshake.None;
            this.Parity = System.IO.Ports.Parity.Even;

            try
            {
                this.Open();
                return true;
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message);
                return false;
            }

        }

        public bool Close_Port()
        {
            if (!this.IsOpen)
            {
                return true;
            }

            try
            {
                this.Close();
                return true;
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message);
                return false;
            }
        }

        // コマンド送信
        public byte Write(String cmd, String dat)
        {
            // The frame is 9 bytes: STX, 'W', three command characters, three data characters and
            // ETX. Only those 9 of the 14 bytes are sent. cmd and dat each need at least three
            // characters, or indexing throws before the mutex is taken.
            byte[] sndbuf = new byte[14];
            sndbuf[0] = STX;
            sndbuf[1] = (byte)'W';      // '(W'は固定パラメータ
            sndbuf[2] = (byte)cmd[0];   // 1Byte目
            sndbuf[3] = (byte)cmd[1];   // 2Byte目
            sndbuf[4] = (byte)cmd[2];   // 3Byte目
            sndbuf[5] = (byte)dat[0];   // データ1Byte目
            sndbuf[6] = (byte)dat[1];   // データ2Byte目
            sndbuf[7] = (byte)dat[2];   // データ3Byte目
            sndbuf[8] = ETX;

            mtx.WaitOne();

            try
            {
                this.Write(sndbuf, 0, 9);

                List<byte> rcvbuf = new List<byte>();
                int i = 0;
                while (true)
                {
                    // ReadByte waits up to ReadTimeout (100 ms) for each byte. A silent device
                    // raises TimeoutException, which becomes code 255.
                    rcvbuf.Add(System.Convert.ToByte(this.ReadByte()));
                    if (rcvbuf[i] == ETX)
                    {
                        break;   //ETXを受信したら探索を終了
                    }
                    i++;
                }

                // 2Byte目がACKのとき正常応答
                // それ以外は11バイト受信しても異常終了
                // NGの場合は2Byte目の値が0x15(=NAK)
                if (rcvbuf[1] != ACK)
                {
                    // Any second byte other than ACK, NAK included, gives NAK. A reply that is
                    // only ETX throws on rcvbuf[1] and gives 1 instead.
                    return NAK;  // 通信エラー
                }
            }
            catch (System.TimeoutException ex)
            {
                Console.WriteLine(ex.ToString());
                return 255; // 応答なし
            }
            catch
            {
                return 1; // 通信エラー
            }
            finally
            {
                // This runs on every outcome, so stale reply bytes never reach the next exchange
                // and the mutex is always released, even when the port is not open.
                if (this.IsOpen) { this.DiscardInBuffer(); } // データ受信バッファを破棄
                System.Threading.Thread.Sleep(5); // 5ms待機
                mtx.ReleaseMutex();
            }

            return 0;
        }

        // コマンド送信　リトライ付き
        public byte Retry_Write(String cmd, String dat)
        {
            // Makes at most two Write attempts. c becomes 1 after the first failure and 2 after
            // the second, which ends the loop, and the last code is returned.
            int c = 0;
            byte result = 0;

            do
            {
                result = Write(cmd, dat);
                if (result == 0)
                {
                    break;
                }
                c++;
            }
            while (c < 2);

            return result;
        }

        // 回転数設定
        public byte Set_RPM(int rpm)
        {
            byte rc = 0;

            // Below 1000 means stop. ROT 000 is sent only if rev is set, so stopping while already
            // stopped returns 0 without any traffic.
            if (rpm < 1000)
            {
                if (rev == true)
                {
                    rc = Retry_Write("ROT", "000");    // 通常回転
                    if (rc == 0) { rev = false; Nowrpm = 1000; }
                }
            }
            else
            {
                // 現在のRPMから目標は段階的に変化
                do
                {

                    // Moves 100 per pass until within 100 of the target, then jumps to it. Example
                    // from 1000 to 1550: 1100, 1200, 1300, 1400, 1500, 1550, which is six SPD
                    // commands.
                    if ((rpm - Nowrpm) >= 100) { Nowrpm += 100; }
                    else if ((rpm - Nowrpm) <= (-100)) { Nowrpm -= 100; }
                    else { Nowrpm = rpm; }

                    // SPD carries hundreds as three digits: 1550 / 100 = 15 sends "015", the same
                    // as 1500.
                    rc = Retry_Write("SPD", (Nowrpm / 100).ToString("000"));
                    if ((rc == 0) && (rev == false))
                    {
                        // ROT 001 follows the first successful SPD while rev is false; later
                        // passes skip it.
                        rc = Retry_Write("ROT", "001");    // 逆回転
                        if (rc == 0) { rev = true; }
                    }

                    // Each pass blocks the caller for 30 ms plus its exchanges, so going from 1000
                    // to 2500 takes 15 passes.
                    System.Threading.Thread.Sleep(30);    // 30ms待機

                }
                while (rpm != Nowrpm);  // 目標に変化し終わったら終了
            }

            // A failed step does not end the ramp loop; only the code of the last step is
            // returned.
            return rc;
        }
    }
}
