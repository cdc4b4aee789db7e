using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Xunit;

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
            Assert.Equal(512, axis.Maximum);
            form.Type("comboBoxIp", "127.0.0.1");
            form.Type("textBoxStaticDns2", "10.0.0.2");
            form.Type("textBoxStaticMask", "");
            form.Close();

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
            }
        }

        [Fact]
        public void AdminCodeShowsThePanelAndHelpShowsWhileHovering()
        {
            var form = Sensor.Open();
            var tabs = form.Get<TabControl>("tabControl1");
            tabs.SelectedTab = form.Get<TabPage>("tabPage6");
            form.Type("textBoxShowAdmin", "12312");
            Assert.False(form.Get<Panel>("panelAdmin").Visible);
            form.Type("textBoxShowAdmin", "123123");
            Assert.True(form.Get<Panel>("panelAdmin").Visible);

            tabs.SelectedTab = form.Get<TabPage>("tabPage2");
            var help = form.Get<Label>("labelBoxBreathStopTimer_Help");
            Assert.False(help.Visible);
            form.Fire("labelBoxBreathStopTimer_MouseHover");
            Assert.True(help.Visible);
            form.Fire("labelBoxBreathStopTimer_MouseLeave");
            Assert.False(help.Visible);
            form.Close();
        }
    }
}
