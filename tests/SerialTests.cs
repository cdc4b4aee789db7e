/*
 * Runs the serial link over a socat pty pair: the program opens one end, and the test reads and
 * writes the other as the sensor. It checks that an empty or unopenable port leaves the start
 * button usable, that a request goes out, that a reply behind a bad header is dropped, and that a
 * clean reply and a Vital_Sign frame then show.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;
using Cmd = PrineVan.Telrevex_message_tcp_func_e;

namespace PrineVan.Tests
{
    public class SerialTests
    {
        // The cable is a socat pty pair; the test runs with stubs/bin/ptyioctl.so preloaded, so SerialPort opens a pty.
        [Fact]
        public void SerialLinkAnswersAndDropsABadHeader()
        {
            // A fresh temporary directory holds the two pty links and is removed in finally.
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            var socat = Process.Start("socat", $"pty,raw,echo=0,link={dir}/ttyUSB9 pty,raw,echo=0,link={dir}/sensor");
            try
            {
                // socat creates the links after it starts, so the test waits until both exist.
                Assert.True(Sensor.WaitFor(() => File.Exists(dir + "/ttyUSB9") && File.Exists(dir + "/sensor")));
                var form = Sensor.Open();
                form.Fire("buttonStartSerialPort_Click");
                Assert.True(form.Get<Button>("buttonStartSerialPort").Enabled, "an empty choice does nothing");
                form.Get<ComboBox>("comboBoxSerialPort").Text = dir + "/missing";
                form.Fire("buttonStartSerialPort_Click");
                Assert.True(form.Get<Button>("buttonStartSerialPort").Enabled, "a port that fails to open can be tried again");
                Assert.Equal("Disconnected", form.Get<Label>("lbStatus").Text);
                form.Get<ComboBox>("comboBoxSerialPort").Text = dir + "/ttyUSB9";
                form.Fire("buttonStartSerialPort_Click");
                // A buffer size of 1 leaves the FileStream unbuffered, so each Write reaches the
                // pty at once.
                using (var cable = new FileStream(dir + "/sensor", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1))
                {
                    form.Fire("buttonGetBreathBpmLow_Click");
                    Assert.Equal(Cmd.Telrevex_Msg_Tcp_Fuc_Get_Breath_Bpm_Low_Thresh, Sensor.Read(cable).command);

                    var reply = Sensor.Frame(Cmd.Telrevex_Msg_Tcp_Fuc_Get_Breath_Bpm_Low_Thresh, 9);
                    // The write holds 14 zero bytes followed by a valid reply; the valid frame is
                    // dropped along with the bad header, so the box stays empty for the whole
                    // second.
                    var badThenReply = new byte[14 + reply.Length];
                    reply.CopyTo(badThenReply, 14);
                    cable.Write(badThenReply, 0, badThenReply.Length);
                    var box = form.Get<ComboBox>("comboBoxGetBreathLowValue");
                    Assert.False(Sensor.WaitFor(() => box.Text != "", 1000), "a bad header discards the input");

                    // The same reply sent on its own is accepted.
                    cable.Write(reply, 0, reply.Length);
                    Assert.True(Sensor.WaitFor(() => box.Text == "9"));
                    var vital = Sensor.VitalSign(14, 60, 50);
                    cable.Write(vital, 0, vital.Length);
                    Assert.True(Sensor.WaitFor(() => form.Get<Label>("labelBreathingBPM").Text == "14"));
                }
                form.Close();
            }
            finally
            {
                // socat is stopped and the links removed even when an assertion fails.
                socat.Kill();
                Directory.Delete(dir, true);
            }
        }
    }
}
