using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Xunit;

namespace PrineVan.Tests
{
    public class StartTests
    {
        [Fact]
        public void WindowOpensWithSixTabsAndChartAxes()
        {
            var form = Sensor.Open();
            Assert.Equal(6, form.Get<TabControl>("tabControl1").TabPages.Count);
            var axis = form.Get<Chart>("chart1").ChartAreas[0].AxisX;
            Assert.Equal(0, axis.Minimum);
            Assert.Equal(512, axis.Maximum);
            form.Close();
        }

        [Fact]
        public void TcpSensorVitalSignsShowTheRates()
        {
            var form = Sensor.Open();
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            form.Type("textBoxServerPort", port.ToString());
            form.Fire("buttonStartServer_Click");
            using (var sensor = new TcpClient())
            {
                Assert.True(Sensor.WaitFor(() => { try { sensor.Connect(IPAddress.Loopback, port); return true; } catch (SocketException) { return false; } }));
                Assert.True(Sensor.WaitFor(() => form.Get<TextBox>("textBox_tcpClientIp").Text != ""));
                Assert.Equal("Connected", form.Get<Label>("lbStatus").Text);
                sensor.GetStream().Write(Sensor.VitalSign(15, 72, 80), 0, Sensor.VitalSign(15, 72, 80).Length);
                Assert.True(Sensor.WaitFor(() => form.Get<Label>("labelHeartBeatingBPM").Text == "72"));
                Assert.Equal("15", form.Get<Label>("labelBreathingBPM").Text);
            }
            form.Close();
        }
    }
}
