/*
 * Tests the CRC routine and firmware upload over TCP. A 500-byte file goes out as a start frame
 * carrying its length, then as 220-byte data frames, each with its CRC and each acknowledged by
 * the sensor, then as a finish frame. A second test checks that an upload fails when no
 * acknowledgement arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;
using Cmd = PrineVan.Telrevex_message_tcp_func_e;

namespace PrineVan.Tests
{
    public class UpgradeTests
    {
        [Fact]
        public void CrcIsModbus()
        {
            // 0x4B37 is the standard CRC-16/MODBUS check value for "123456789"; with a length of
            // 0, the starting value 0xFFFF comes back unchanged.
            Assert.Equal(0x4B37, CRC_Modbus16.CRC_GetModbus16(Encoding.ASCII.GetBytes("123456789"), 9));
            Assert.Equal(0xFFFF, CRC_Modbus16.CRC_GetModbus16(new byte[] { 1, 2 }, 0));
        }

        // The chosen file as btnSelectFile_WithOutStm32_Click loads it (its dialog can't be answered here).
        static void Choose(Form1 form, byte[] file)
        {
            // Fills the loaded-file list and empties the binary buffer by reflection.
            form.Set("g_File_Buffer_WithoutSTM32", file.ToList());
            form.Set("g_BinBuffer_WithoutSTM32", new List<byte>());
        }

        [Fact]
        public void UploadSendsFramesOf220BytesWithTheirCrcThenFinishes()
        {
            // The pattern i*7, wrapped to a byte, makes a lost or reordered chunk show up in the
            // final comparison.
            var file = Enumerable.Range(0, 500).Select(i => (byte)(i * 7)).ToArray();
            using (var sensor = new TcpSensor())
            {
                Choose(sensor.Form, file);
                sensor.Form.Fire("btnOTAUploadingBin_WithOutStm32_Click");
                var (command, payload) = sensor.Read();
                Assert.Equal(Cmd.Telrevex_Msg_Tcp_Fuc_Upgrade_Start, command);
                Assert.Equal(500, Sensor.BigEndian(payload));
                sensor.Send(command, 1);
                var image = new List<byte>();
                // 500 bytes split as 220 + 220 + 60.
                foreach (var size in new[] { 220, 220, 60 })
                {
                    (command, payload) = sensor.Read();
                    Assert.Equal(Cmd.Telrevex_Msg_Tcp_Fuc_Upgrade_Data, command);
                    Assert.Equal(size + 2, payload.Length);
                    var data = payload.Take(size).ToArray();
                    // The CRC follows the data as two bytes, low byte first on a little-endian
                    // host, unlike the big-endian 4-byte values.
                    Assert.Equal(CRC_Modbus16.CRC_GetModbus16(data, size), BitConverter.ToUInt16(payload, size));
                    image.AddRange(data);
                    // Each chunk is answered with 1 before the next one goes out.
                    sensor.Send(command, 1);
                }
                Assert.Equal(file, image);
                Assert.Equal(Cmd.Telrevex_Msg_Tcp_Fuc_Upgrade_Finished, sensor.Read().command);
                Assert.Equal("0 bytes", sensor.Form.Get<Label>("lbUploadingProgress_WithoutStm32").Text);
                sensor.Send(Cmd.Telrevex_Msg_Tcp_Fuc_Upgrade_Finished, 1);
                Assert.True(Sensor.WaitFor(() => sensor.Form.Get<Label>("labelOtaProceed").Text == "Upgrade Finished!"));
            }
        }

        [Fact]
        public void FiveSecondsWithoutAReplyFailsTheUpload()
        {
            using (var sensor = new TcpSensor())
            {
                Choose(sensor.Form, new byte[300]);
                var upload = sensor.Form.Get<Button>("btnOTAUploadingBin_WithOutStm32");
                sensor.Form.Fire("btnOTAUploadingBin_WithOutStm32_Click");
                sensor.Send(sensor.Read().command, 1);
                Assert.Equal(Cmd.Telrevex_Msg_Tcp_Fuc_Upgrade_Data, sensor.Read().command);
                // The first data frame gets no reply: the button stays disabled for 4 s and is
                // enabled again within the next 3 s, so the timeout falls between 4 and 7 s.
                Assert.False(Sensor.WaitFor(() => upload.Enabled, 4000));
                Assert.True(Sensor.WaitFor(() => upload.Enabled, 3000));
                Assert.Equal("Upgrade failed, click start button", sensor.Form.Get<Label>("lbUploadingProgress_WithoutStm32").Text);
            }
        }
    }
}
