// Stand-in for the motor device, not the device itself: it lets the program run here without one.
// It reads the program's frames (STX 'W' cmd[3] dat[3] ETX) from standard input, which socat links
// to a virtual serial line, and answers STX ACK ETX or STX NAK ETX on standard output. It keeps the
// speed and whether it turns, and prints each command with the state after it on standard error.
// An optional argument is the top speed in hundreds of RPM (default 025): a faster SPD is refused.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

class Device
{
    static void Main(string[] args)
    {
        int top = args.Length > 0 ? int.Parse(args[0]) : 25;
        int speed = 0;          // RPM/100
        bool turning = false;
        var line = Console.OpenStandardInput();
        var reply = Console.OpenStandardOutput();
        var frame = new List<byte>();
        int b;
        while ((b = line.ReadByte()) >= 0)
        {
            if (b != 0x03) { frame.Add((byte)b); continue; }
            string f = Encoding.ASCII.GetString(frame.ToArray());
            frame.Clear();
            string cmd = f.Length == 8 && f.StartsWith("\x02W") ? f.Substring(2, 3) : "?";
            string dat = cmd == "?" ? f : f.Substring(5);
            bool ack = false;
            if (cmd == "SPD" && dat.All(char.IsDigit) && int.Parse(dat) <= top)
            {
                speed = int.Parse(dat); ack = true;
            }
            else if (cmd == "ROT" && (dat == "000" || dat == "001"))
            {
                turning = dat == "001"; ack = true;
            }
            reply.Write(new byte[] { 0x02, (byte)(ack ? 0x06 : 0x15), 0x03 }, 0, 3);
            reply.Flush();
            Console.Error.WriteLine("{0} {1} -> {2}: {3} RPM, {4}", cmd, dat, ack ? "ACK" : "NAK",
                speed * 100, turning ? "turning" : "stopped");
        }
    }
}
