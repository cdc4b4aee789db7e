/*
 * Checks the settings tabs over the TCP link. A Set click sends the typed value as a big-endian
 * int or float, and the sensor's answer of 1 or 0 adds a success or failure line. Get replies fill
 * their boxes, the upload interval is reduced to 50 ms steps, and the move timer ignores values
 * other than 0 and 1.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;
using Cmd = PrineVan.Telrevex_message_tcp_func_e;

namespace PrineVan.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SetSendsTheValueAndItsReplyGoesToTheHistory()
        {
            using (var sensor = new TcpSensor())
            {
                sensor.Form.Type("textBoxBreathStopTimer", "60");
                sensor.Form.Fire("buttonSetBreathStopTimer_Click");
                var (command, payload) = sensor.Read();
                Assert.Equal(Cmd.Telrevex_Msg_Tcp_Fuc_Set_Breath_Stop_Alarm_Timer, command);
                Assert.Equal(60, Sensor.BigEndian(payload));
                // The reply reuses the request's command; 1 adds a success line and 0 a failure
                // line.
                sensor.Send(command, 1);
                Assert.True(Sensor.WaitFor(() => sensor.History.Contains("Set Succeed")));
                sensor.Send(command, 0);
                Assert.True(Sensor.WaitFor(() => sensor.History.Contains("Set Failed")));

                sensor.Form.Type("textBoxWorkRange", "2.5");
                sensor.Form.Fire("buttonSetWorkRange_Click");
                payload = sensor.Read().payload;
                // The float arrives big-endian, so the payload is reversed back before ToSingle.
                Assert.Equal(2.5f, System.BitConverter.ToSingle(payload.Reverse().ToArray(), 0));
            }
        }

        [Fact]
        public void GetRepliesFillTheirBoxes()
        {
            using (var sensor = new TcpSensor())
            {
                var form = sensor.Form;
                form.Fire("buttonGetBreathStopTimer_Click");
                Assert.Equal(Cmd.Telrevex_Msg_Tcp_Fuc_Get_Breath_Stop_Alarm_Timer, sensor.Read().command);
                sensor.Send(Cmd.Telrevex_Msg_Tcp_Fuc_Get_Breath_Stop_Alarm_Timer, 120);
                // 120 selects the fourth item, and 7200 below does the same in its own list.
                Assert.True(Sensor.WaitFor(() => form.Get<ComboBox>("comboBoxGetNoBreathAlarmTime").SelectedIndex == 3));
                sensor.Send(Cmd.Telrevex_Msg_Tcp_Fuc_Get_Heartbeat_Bpm_High_Thresh, 110);
                Assert.True(Sensor.WaitFor(() => form.Get<ComboBox>("comboBoxGetHeartHighValue").Text == "110"));
                sensor.Send(Cmd.Telrevex_Msg_Tcp_Fuc_Get_In_Bed_Signal_Thresh, 3.5f);
                // Float values show with two decimals.
                Assert.True(Sensor.WaitFor(() => form.Get<TextBox>("textBoxInbedThresh").Text == "3.50"));
                sensor.Send(Cmd.Telrevex_Msg_Tcp_Fuc_Get_Scan_Range, 1);
                Assert.True(Sensor.WaitFor(() => form.Get<RadioButton>("radioButtonOpenScanRange").Checked));
                sensor.Send(Cmd.Telrevex_Msg_Tcp_Fuc_Get_Target_Not_Move_Alarm_Timer, 7200);
                Assert.True(Sensor.WaitFor(() => form.Get<ComboBox>("comboBoxGetNoMoveAlarmTime").SelectedIndex == 3));
            }
        }

        [Fact]
        public void UploadIntervalRoundsDownTo50MsStepsAndItsReplyPicksTheList()
        {
            using (var sensor = new TcpSensor())
            {
                var form = sensor.Form;
                var box = form.Get<TextBox>("textBoxUploadInterval");
                // 1234 ms rounds down to 24 steps of 50 and shows as 1200; 30 is below one step,
                // so it is raised to 50 and sent as 1.
                foreach (var (typed, shown) in new[] { ("1234", "1200"), ("30", "50") })
                {
                    box.Text = typed;
                    form.Fire("buttonSetUploadInterval_Click");
                    // The click handler rewrites the box, so it is checked without waiting.
                    Assert.Equal(shown, box.Text);
                    Assert.Equal(int.Parse(shown) / 50, Sensor.BigEndian(sensor.Read().payload));
                }
                var list = form.Get<ComboBox>("comboBoxUploadData");
                // Step counts map to list indexes: 39 steps (1950 ms) still picks index 5, and 40
                // steps (2000 ms) moves to 6.
                foreach (var (steps, index) in new[] { (0, 0), (1, 1), (2, 2), (4, 3), (10, 4), (20, 5), (39, 5), (40, 6) })
                {
                    sensor.Send(Cmd.Telrevex_Msg_Tcp_Fuc_Get_Upload_Interval, steps);
                    Assert.True(Sensor.WaitFor(() => list.SelectedIndex == index), $"{steps * 50} ms");
                }
            }
        }

        [Fact]
        public void MoveTimerTakesOnlyZeroOrOne()
        {
            using (var sensor = new TcpSensor())
            {
                sensor.Form.Type("textBoxTargetMoveTimer", "2");
                sensor.Form.Fire("buttonSetTargetMoveTimer_Click");
                sensor.Form.Type("textBoxTargetMoveTimer", "1");
                sensor.Form.Fire("buttonSetTargetMoveTimer_Click");
                // The first frame read carries 1, which shows that typing 2 sent nothing.
                var (command, payload) = sensor.Read();
                Assert.Equal(Cmd.Telrevex_Msg_Tcp_Fuc_Set_Target_Move_Alarm_Timer, command);
                Assert.Equal(1, Sensor.BigEndian(payload));
            }
        }
    }
}
