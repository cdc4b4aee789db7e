/*
 * Covers start-up and basic use of Form1. It checks the tab count and chart axis, and network
 * fields kept from one opened form to the next. It also checks vital signs over TCP, including a
 * frame split across writes and a sensor reconnect, then the admin panel and a hover help label.
 */
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Xunit;
using Cmd = PrineVan.Telrevex_message_tcp_func_e;

namespace PrineVan.Tests
{
    public class StartTests
    {
        [Fact]
        public void WindowOpensWithSixTabsAndChartAxesAndRestoresTheNetworkFields()
        {
            var form = Sensor.Open();
            Assert.Equal(6, form.Get<TabControl>("tabControl1").TabPages.Count);
            var axis = form.Get<Chart>("chart1").ChartAreas[0].AxisX;
            Assert.Equal(0, axis.Minimum);
            // The range 0 to 512 matches the 512 points the chart keeps.
            Assert.Equal(512, axis.Maximum);
            form.Type("comboBoxIp", "127.0.0.1");
            form.Type("textBoxStaticDns2", "10.0.0.2");
            // An emptied field must come back empty rather than keep an older value.
            form.Type("textBoxStaticMask", "");
            form.Close();

            // A second form shows the values the first one held when it closed.
            form = Sensor.Open();
            Assert.Equal("127.0.0.1", form.Get<ComboBox>("comboBoxIp").Text);
            Assert.Equal("10.0.0.2", form.Get<TextBox>("textBoxStaticDns2").Text);
            Assert.Equal("", form.Get<TextBox>("textBoxStaticMask").Text);
            form.Close();
        }

        [Fact]
        public void TcpSensorVitalSignsShowTheRates()
        {
            using (var sensor = new TcpSensor())
            {
                Assert.Equal("Connected", sensor.Form.Get<Label>("lbStatus").Text);
                sensor.Send(Sensor.VitalSign(15, 72, 80));
                Assert.True(Sensor.WaitFor(() => sensor.Form.Get<Label>("labelHeartBeatingBPM").Text == "72"));
                Assert.Equal("15", sensor.Form.Get<Label>("labelBreathingBPM").Text);

                // A frame with no body-move range (32-byte payload) that arrives in three segments, split in its header and its body.
                var frame = Sensor.Frame(Cmd.Telrevex_Msg_Tcp_Fuc_Vital_Sign, 12f, 0.5f, 64f, 0.25f, 1.2f, 0.1f, 80, 0f);
                // Cutting at 7 splits the 14-byte header, and cutting at 20 splits the body just
                // after the first float; the pauses let each piece arrive alone, so the program
                // must join them.
                sensor.Send(frame.Take(7).ToArray());
                Thread.Sleep(300);
                sensor.Send(frame.Skip(7).Take(13).ToArray());
                Thread.Sleep(300);
                sensor.Send(frame.Skip(20).ToArray());
                Assert.True(Sensor.WaitFor(() => sensor.Form.Get<Label>("labelHeartBeatingBPM").Text == "64"));
                Assert.Equal("12", sensor.Form.Get<Label>("labelBreathingBPM").Text);

                // After the sensor reconnects, frames show again and the status returns to
                // Connected.
                sensor.Reconnect();
                sensor.Send(Sensor.VitalSign(18, 75, 80));
                Assert.True(Sensor.WaitFor(() => sensor.Form.Get<Label>("labelHeartBeatingBPM").Text == "75"));
                Assert.Equal("Connected", sensor.Form.Get<Label>("lbStatus").Text);
            }
        }

        [Fact]
        public void AdminCodeShowsThePanelAndHelpShowsWhileHovering()
        {
            var form = Sensor.Open();
            var tabs = form.Get<TabControl>("tabControl1");
            // Visible reads false while a control's tab page isn't shown, so each check first
            // selects the page in question.
            tabs.SelectedTab = form.Get<TabPage>("tabPage6");
            form.Type("textBoxShowAdmin", "12312");
            Assert.False(form.Get<Panel>("panelAdmin").Visible);
            // Only the full six characters show the panel; the first five leave it hidden.
            form.Type("textBoxShowAdmin", "123123");
            Assert.True(form.Get<Panel>("panelAdmin").Visible);

            tabs.SelectedTab = form.Get<TabPage>("tabPage2");
            var help = form.Get<Label>("labelBoxBreathStopTimer_Help");
            Assert.False(help.Visible);
            // Hovering shows the help label, and leaving hides it again.
            form.Fire("labelBoxBreathStopTimer_MouseHover");
            Assert.True(help.Visible);
            form.Fire("labelBoxBreathStopTimer_MouseLeave");
            Assert.False(help.Visible);
            form.Close();
        }
    }
}
