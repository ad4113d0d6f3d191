using System.Windows.Forms;
using WindowsFormsApp1;
using Xunit;

namespace Tests
{
    public class RuleTests
    {
        [Fact]
        public void SpeedFieldsSkipOneTo999BothWays()
        {
            using (var app = new App())
            {
                app.Mode(1);
                string seen = app.On(() =>
                {
                    string s = "";
                    foreach (var field in new[] { app.Get<NumericUpDown[]>("rpmTblUpDown")[1], app.Get<NumericUpDown>("rpmSetUpDown") })
                    {
                        field.Value = 1000;
                        // From 1000, one step down lands on 0 and one step up from 0 returns to
                        // 1000, for a table row and for the manual field alike.
                        field.DownButton(); s += field.Value + " ";
                        field.UpButton(); s += field.Value + " ";
                    }
                    return s;
                });
                Assert.Equal("0 1000 0 1000 ", seen);
            }
        }

        [Fact]
        public void SetRpmRampsBy100StartsRotationOnceAndStopsOnlyWhileTurning()
        {
            using (var line = new Line())
            {
                var port = new CommPort();
                Assert.True(port.Open_Port(Line.Port));
                // Traced: 0 while stopped sends nothing. 1250 sends SPD 011, ROT 001, SPD 012 and
                // SPD 012, with its hundreds cut to 12. 1000 sends SPD 011, SPD 010 and SPD 010,
                // as steps of 100 down from 1250 would. The first 0 sends only ROT 000, and the
                // second sends nothing.
                Assert.Equal(0, port.Set_RPM(0));
                Assert.Equal(0, port.Set_RPM(1250));
                Assert.Equal(0, port.Set_RPM(1000));
                Assert.Equal(0, port.Set_RPM(0));
                Assert.Equal(0, port.Set_RPM(0));
                port.Close();
                App.WaitFor(() => line.Told.Length == 8);
                Assert.Equal(new[] { "SPD 011", "ROT 001", "SPD 012", "SPD 012", "SPD 011", "SPD 010", "SPD 010", "ROT 000" }, line.Told);
            }
        }

        [Fact]
        public void WriteReturnsAckNakNoAnswerAndFailureCodesAndRetryWriteTriesTwice()
        {
            using (var line = new Line())
            {
                var port = new CommPort();
                // The codes seen are 1 before the port is open, 0 on ACK, 21 on NAK and 255 when
                // the paused line never answers. The refused ROT 002 from Retry_Write reaches the
                // device twice, and SPD 013 is never reported.
                Assert.Equal(1, port.Write("SPD", "012"));
                Assert.True(port.Open_Port(Line.Port));
                Assert.Equal(0, port.Write("SPD", "012"));
                Assert.Equal(21, port.Write("SPX", "012"));
                Assert.Equal(21, port.Retry_Write("ROT", "002"));
                line.Pause();
                Assert.Equal(255, port.Retry_Write("SPD", "013"));
                port.Close();
                App.WaitFor(() => line.Told.Length == 4);
                Assert.Equal(new[] { "SPD 012", "SPX 012", "ROT 002", "ROT 002" }, line.Told);
            }
        }

        [Theory]
        [InlineData("1200,0,3\r\n0,0,2\r\n2500,59,5\r\n1000,1,0\r\n12\r\n", "1200,0,3 0,0,2 2500,59,5 1000,1,0 12")]
        [InlineData("1200,0,3,\r\n2000,1\r\n", "1200,0,3 2000,0,0 1500,0,0 1500,0,0 1")]
        [InlineData("1200,0,3,\r\nend\r\n7,\r\n", "1200,0,3 1500,0,0 1500,0,0 1500,0,0 7")]
        public void LoadTakesRowsWithoutTrailingCommasAndStopsAtALineMissingItsComma(string content, string table)
        {
            Assert.Equal(table, JobTests.Load(content));
        }
    }
}
