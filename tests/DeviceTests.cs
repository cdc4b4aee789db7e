/*
 * Drives Form1 over a loopback TCP link, with the test acting as the sensor. Each button click is
 * checked against the command frame the program sends; a reply frame is then sent back, and the
 * test pumps messages until the result shows. The first test covers the ID, calibration,
 * reflection SNR, internal sample data saved to a file under the received UUID, and the RID
 * version. The second covers alert and event frames that add to the history box until it is
 * cleared.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;
using Cmd = PrineVan.Telrevex_message_tcp_func_e;

namespace PrineVan.Tests
{
    public class DeviceTests
    {
        [Fact]
        public void IdCalibrationSnrAndInternalData()
        {
            using (var sensor = new TcpSensor())
            {
                var form = sensor.Form;
                // The UUID reply later names the directory that internal data is saved in, so a
                // random suffix keeps separate runs apart.
                var uuid = "UUID" + System.Guid.NewGuid().ToString("N").Substring(0, 16);
                form.Fire("buttonGetID_Click");
                Assert.Equal(Cmd.Telrevex_Msg_Tcp_Fuc_Get_CylaVel_ID, sensor.Read().command);
                // Byte arrays go into the frame unreversed, so the box must show the ASCII text
                // exactly as sent.
                sensor.Send(Cmd.Telrevex_Msg_Tcp_Fuc_Get_CylaVel_ID, Encoding.ASCII.GetBytes(uuid));
                Assert.True(Sensor.WaitFor(() => form.Get<TextBox>("textBoxlbUUID2").Text == uuid));

                form.Fire("buttonCalibrate_Click");
                Assert.Equal(Cmd.Telrevex_Msg_Tcp_Fuc_Start_Sample, sensor.Read().command);
                sensor.Send(Cmd.Telrevex_Msg_Tcp_Fuc_Start_Sample, 12.5f);
                Assert.True(Sensor.WaitFor(() => sensor.History.Contains("Calibration Succeeded   Signal:12.50 dB")));
                // The same command with a zero signal must add a failure line instead.
                sensor.Send(Cmd.Telrevex_Msg_Tcp_Fuc_Start_Sample, 0f);
                Assert.True(Sensor.WaitFor(() => sensor.History.Contains("Calibration Failed")));

                form.Fire("buttonMeasureSnr_Click");
                Assert.Equal(Cmd.Telrevex_Msg_Tcp_Fuc_Get_Reflection_SNR, sensor.Read().command);
                sensor.Send(Cmd.Telrevex_Msg_Tcp_Fuc_Get_Reflection_SNR, 1000f, 10f);
                // The expected labels equal 10·log10 of each sent value (30 for 1000 and 10 for
                // 10), and the SNR is their difference, 20.
                Assert.True(Sensor.WaitFor(() => form.Get<Label>("labelReflectionSNR").Text == "20.00"));
                Assert.Equal("30.00", form.Get<Label>("labelReflectionSignal").Text);
                Assert.Equal("10.00", form.Get<Label>("labelReflectionNoise").Text);

                // 128 Int16 samples; each 4-byte group goes reversed, as the program reverses 4-byte values.
                var samples = Enumerable.Range(0, 128).SelectMany(i => System.BitConverter.GetBytes((short)(i - 64))).ToArray();
                for (int i = 0; i < samples.Length; i += 4)
                {
                    System.Array.Reverse(samples, i, 4);
                }
                sensor.Send(Cmd.Telrevex_Msg_Tcp_Fuc_Get_Internal_Data, samples);
                Assert.True(Sensor.WaitFor(() => form.Get<Label>("label_Sample_Cnt").Text == "1"));
                // The file lands in a directory named after the UUID that the ID reply put in
                // textBoxlbUUID2.
                Assert.True(Sensor.WaitFor(() => Directory.Exists(uuid) && Directory.GetFiles(uuid).Length == 1));
                var row = File.ReadAllLines(Directory.GetFiles(uuid)[0]).Single();
                // Seven leading fields read 0, then the 128 samples follow in their original order
                // from -64 to 63, which shows the per-group reversal is undone; every field, the
                // last one included, ends with a comma.
                Assert.StartsWith("0,0,0,0,0,0,0,-64,-63,-62,", row);
                Assert.EndsWith(",63,", row);
                Directory.Delete(uuid, true);

                // The first of the five bytes doesn't appear in the version text; the remaining
                // four become 1.2.3.4.
                sensor.Send(Cmd.Telrevex_Msg_Tcp_Fuc_RID_Version, new byte[] { 0, 1, 2, 3, 4 });
                Assert.True(Sensor.WaitFor(() => form.Get<Label>("labelRidVersion").Text == "1.2.3.4"));
                // The program is expected to answer the version frame with a RID_Version frame of
                // its own.
                Assert.Equal(Cmd.Telrevex_Msg_Tcp_Fuc_RID_Version, sensor.Read().command);
            }
        }

        [Fact]
        public void AlertsAndEventsGoToTheHistoryUntilCleared()
        {
            using (var sensor = new TcpSensor())
            {
                var form = sensor.Form;
                sensor.Send(Cmd.Telrevex_Msg_Tcp_Fuc_Breath_Stop_Alarming, 0);
                Assert.True(Sensor.WaitFor(() => sensor.History.Contains("No\u00A0Breath\u00A0Alert")));
                sensor.Send(Cmd.Telrevex_Msg_Tcp_Fuc_Target_Move_Alarming, 1);
                sensor.Send(Cmd.Telrevex_Msg_Tcp_Fuc_Target_Move_Alarming, 0);
                // Showing 9000 as 2.50 hours means the value is taken in seconds: 9000 / 3600 =
                // 2.5.
                sensor.Send(Cmd.Telrevex_Msg_Tcp_Fuc_Sleep_Wake_Up, 9000);
                Assert.True(Sensor.WaitFor(() => sensor.History.Contains("Total sleep time: 2.50hour.")));
                // Of the two move frames sent above, only one adds a Turn-Over Alert line.
                Assert.Single(sensor.History.Split('\n').Where(line => line.StartsWith("Turn-Over Alert")));
                sensor.Send(Cmd.Telrevex_Msg_Tcp_Fuc_Runtime_Body_Move, 1.25f);
                sensor.Send(Cmd.Telrevex_Msg_Tcp_Fuc_WiFi_Signal, -61);
                Assert.True(Sensor.WaitFor(() => form.Get<TextBox>("textBoxWiFiRssi").Text == "-61"));
                // No wait is needed here, because frames are handled in order and the later WiFi
                // frame has already shown; 1.25 appears with one decimal as 1.3.
                Assert.Equal("1.3", form.Get<TextBox>("textBoxDynamicBodyMoveEn").Text);
                form.Fire("buttonClearHistory_Click");
                // Clearing happens inside the click handler, so the history is empty as soon as
                // Fire returns.
                Assert.Equal("", sensor.History);
            }
        }
    }
}
