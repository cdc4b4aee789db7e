using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using Cmd = PrineVan.Telrevex_message_tcp_func_e;

namespace PrineVan.Tests
{
    /// <summary>The sensor on the Bluetooth stand-in's link: each message is a 4-byte big-endian length and its bytes.</summary>
    class BleSensor
    {
        public readonly Form1 Form = Sensor.Open();
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        NetworkStream link;

        public BleSensor()
        {
            listener.Start();
            Environment.SetEnvironmentVariable("PRINEVAN_BLE_SENSORS",
                $"Other-Device=127.0.0.1:1,CylaVel-Test=127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
            Form.Get<TabControl>("tabControl1").SelectedTab = Form.Get<TabPage>("tabPage5");
            Form.Fire("buttonBluetoothScan_Click");
            var devices = Form.Get<ComboBox>("comboBoxScanBluetooth");
            Assert.True(Sensor.WaitFor(() => devices.Items.Count > 0));
            Assert.False(Sensor.WaitFor(() => devices.Items.Count > 1, 1200));
            Assert.Equal("CylaVel-Test", devices.Items[0]);
            Form.Fire("buttonBluetoothScan_Click");
            Assert.Equal("Scan", Form.Get<Button>("buttonBluetoothScan").Text);
            devices.SelectedIndex = 0;
            Connect();
        }

        public void Connect()
        {
            Form.Fire("ButtonBluetoothConnect_Click");
            // The listener's backlog holds the form's connection attempt, so the accept can begin
            // after the click and still pick it up.
            var accepting = listener.AcceptTcpClientAsync();
            Assert.True(Sensor.WaitFor(() => accepting.IsCompleted));
            link = accepting.Result.GetStream();
            Assert.True(Sensor.WaitFor(() => State == "Connected"));
            Assert.Equal(100, Form.Get<ProgressBar>("progressBarConnectBle").Value);
        }

        public string State => Form.Get<Label>("labelBluetoothState").Text;

        public void Send(byte[] message)
        {
            link.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(message.Length)), 0, 4);
            link.Write(message, 0, message.Length);
        }

        /// <summary>The next message that the program writes, or null when none comes within the time.</summary>
        public byte[] Read(int milliseconds = 5000)
        {
            // Reads a 4-byte length, then that many bytes, on a pool thread, so a message that
            // never comes gives null after the wait instead of blocking the test.
            var reading = Task.Run(() => Sensor.ReadFully(link, Sensor.BigEndian(Sensor.ReadFully(link, 4))));
            return Sensor.WaitFor(() => reading.IsCompleted, milliseconds) ? reading.Result : null;
        }

        public bool LinkClosed()
        {
            var reading = Task.Run(() => link.Read(new byte[1], 0, 1));
            // A read that returns 0 bytes means that the form closed its end; while the link stays
            // open with nothing to read, the task stays pending and the wait fails.
            return Sensor.WaitFor(() => reading.IsCompleted) && reading.Result == 0;
        }

        public string ReadText() => Encoding.ASCII.GetString(Read());
    }

    public class BleTests
    {
        [Fact]
        public void BluetoothVersionWiFiServerStaticIpDataAndSwitchToServer()
        {
            var sensor = new BleSensor();
            var form = sensor.Form;
            form.Fire("buttonGetBleVersion_Click");
            // The version request goes out as the text "v,", and the reply "VER:2.1.0" is expected
            // to show as "2.1.0".
            Assert.Equal("v,", sensor.ReadText());
            sensor.Send(Encoding.ASCII.GetBytes("VER:2.1.0"));
            Assert.True(Sensor.WaitFor(() => form.Get<Label>("labelBleVersion").Text == "2.1.0"));

            Environment.SetEnvironmentVariable("PRINEVAN_WIFI_NETWORKS", "HomeNet, Office");
            form.Type("comboBoxScanWifi", "");
            // The next message read is "(Office,pw1)", which also shows that this click with an
            // empty SSID wrote nothing before it.
            form.Fire("buttonBluetoothSetWiFi_Click"); // an empty SSID writes nothing
            form.Fire("buttonScanSSID_Click");
            var ssids = form.Get<ComboBox>("comboBoxScanWifi");
            Assert.Equal(new object[] { "HomeNet", "Office" }, ssids.Items.Cast<object>().ToArray());
            ssids.SelectedIndex = 1;
            form.Type("textBoxWiFiSecret", "pw1");
            form.Fire("buttonBluetoothSetWiFi_Click");
            Assert.Equal("(Office,pw1)", sensor.ReadText());
            // A single byte 1 is the sensor's acknowledgement, which the form is expected to log
            // as "Write Succeed".
            sensor.Send(new byte[] { 1 });
            Assert.True(Sensor.WaitFor(() => form.Get<TextBox>("textBoxAlarmingHistory").Text.Contains("Write Succeed")));

            form.Type("comboBoxIp", "127.0.0.1");
            form.Type("textBoxBluetoothSetServerPort", "8080");
            form.Fire("buttonBluetoothSetServer_Click");
            Assert.Equal("[127.0.0.1,8080]", sensor.ReadText());

            form.Get<CheckBox>("checkBoxShowStaticIp").Checked = true;
            Assert.True(form.Get<Panel>("panelStaticIp").Visible);
            foreach (var (box, text) in new[] { ("textBoxStaticIp", "10.0.0.9"), ("textBoxStaticGateway", "10.0.0.1"), ("textBoxStaticMask", "255.255.255.0"), ("textBoxStaticDns1", "10.0.0.1"), ("textBoxStaticDns2", "") })
            {
                form.Type(box, text);
            }
            form.Fire("buttonSetStaticIp_Click");
            // The empty fifth field still leaves the separator after the fourth, giving "s,"
            // followed by four values, each ended by ';'.
            Assert.Equal("s,10.0.0.9;10.0.0.1;255.255.255.0;10.0.0.1;", sensor.ReadText());

            sensor.Send(Sensor.VitalSign(13, 66, 90));
            Assert.True(Sensor.WaitFor(() => form.Get<Label>("labelHeartBeatingBPM").Text == "66"));

            // The typed 300 is expected to come back as 500 in the box, and the frame to carry 10,
            // that is, 500 counted in 50 ms steps.
            form.Type("textBoxUploadInterval", "300");
            form.Fire("buttonSetUploadInterval_Click");
            Assert.Equal("500", form.Get<TextBox>("textBoxUploadInterval").Text);
            var frame = sensor.Read();
            // Bytes 14 and 15, just past the 14-byte header, hold the command big-endian, and the
            // 4-byte value starts at byte 16.
            Assert.Equal((int)Cmd.Telrevex_Msg_Tcp_Fuc_Set_Upload_Interval, (frame[14] << 8) | frame[15]);
            Assert.Equal(10, Sensor.BigEndian(frame, 16));

            // After the "cb," text the form is expected to show the Bluetooth state as
            // "Disconnect".
            form.Fire("buttonStartConnectServer_Click");
            Assert.Equal("cb,", sensor.ReadText());
            Assert.Equal("Disconnect", sensor.State);

            // A second click on the connect button disconnects: its text returns to "Connect", and
            // the sensor sees its socket closed.
            form.Fire("ButtonBluetoothConnect_Click");
            Assert.Equal("Connect", form.Get<Button>("buttonBluetoothConnect").Text);
            Assert.True(sensor.LinkClosed());

            sensor.Connect();
            sensor.Send(new byte[] { 1 });
            // Two entries are expected: one from the Wi-Fi step and one from this reply after the
            // reconnect.
            Assert.True(Sensor.WaitFor(() => Regex.Matches(form.Get<TextBox>("textBoxAlarmingHistory").Text, "Write Succeed").Count == 2));
            // Waiting 500 ms for a third entry checks that reconnecting did not attach the
            // notification handler a second time.
            Assert.False(Sensor.WaitFor(() => Regex.Matches(form.Get<TextBox>("textBoxAlarmingHistory").Text, "Write Succeed").Count > 2, 500), "a reconnect handles each notification once");
            form.Close();
        }

        [Fact]
        public void AFailedConnectCanBeTriedAgain()
        {
            // The only sensor advertised points at port 1, where nothing listens, so the connect
            // attempt fails.
            Environment.SetEnvironmentVariable("PRINEVAN_BLE_SENSORS", "CylaVel-Off=127.0.0.1:1");
            var form = Sensor.Open();
            form.Fire("buttonBluetoothScan_Click");
            var devices = form.Get<ComboBox>("comboBoxScanBluetooth");
            Assert.True(Sensor.WaitFor(() => devices.Items.Count > 0));
            form.Fire("buttonBluetoothScan_Click");
            devices.SelectedIndex = 0;
            var connect = form.Get<Button>("buttonBluetoothConnect");
            form.Fire("ButtonBluetoothConnect_Click");
            // The button stays disabled while the attempt runs, then comes back enabled and
            // labelled "Connect" so that another attempt can be made.
            Assert.False(connect.Enabled);
            Assert.True(Sensor.WaitFor(() => connect.Enabled));
            Assert.Equal("Connect", connect.Text);
            form.Close();
        }

        [Fact]
        public void SwitchToServerIsNotSentWhileATcpLinkIsOpen()
        {
            var sensor = new BleSensor();
            // While the TcpSensor is open, the switch click must write nothing on the Bluetooth
            // link within a second, and the Bluetooth state stays "Connected".
            using (new TcpSensor(sensor.Form))
            {
                sensor.Form.Fire("buttonStartConnectServer_Click");
                Assert.Null(sensor.Read(1000));
                Assert.Equal("Connected", sensor.State);
            }
        }
    }
}
