/*
 * Gives tests access to Form1 and plays the sensor's end of the link. Sensor opens the form,
 * reaches its private fields and handlers by reflection, pumps messages while waiting, and builds
 * and parses frames. TcpSensor picks a free loopback port, starts the program's server on it and
 * connects as the sensor, so each test sends with Send and reads the program's frames with Read.
 * Tests run one at a time, because each opens a window and pumps it from the test thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Forms;
using PrineVan;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrineVan.Tests
{
    /// <summary>Form1 as Program opens it, reached by reflection, and the sensor's side of the frames.</summary>
    static class Sensor
    {
        /// <summary>
        /// Form1's controls and handlers are private instance members; a name that doesn't match
        /// makes GetField or GetMethod return null, and the call then throws.
        /// </summary>
        const BindingFlags Flags = BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Show raises Load, and one DoEvents pass handles the messages it queues before a test
        /// reads any control.
        /// </summary>
        public static Form1 Open()
        {
            var form = new Form1();
            form.Show();
            Application.DoEvents();
            return form;
        }

        public static T Get<T>(this Form1 form, string field) => (T)typeof(Form1).GetField(field, Flags).GetValue(form);

        public static void Set(this Form1 form, string field, object value) => typeof(Form1).GetField(field, Flags).SetValue(form, value);

        /// <summary>
        /// Handlers get a null sender and EventArgs.Empty, so a handler fired this way sees no
        /// sender.
        /// </summary>
        public static void Fire(this Form1 form, string handler) =>
            typeof(Form1).GetMethod(handler, Flags).Invoke(form, new object[] { null, EventArgs.Empty });

        /// <summary>
        /// Setting Text raises TextChanged when the value changes, just as typing does.
        /// </summary>
        public static void Type(this Form1 form, string box, string text) => form.Get<Control>(box).Text = text;

        /// <summary>Pumps the window's messages until the condition holds, since the data thread uses Invoke.</summary>
        public static bool WaitFor(Func<bool> condition, int milliseconds = 5000)
        {
            // The condition is tested before any pumping, and a timeout returns false instead of
            // throwing, so a test can also assert that something doesn't happen.
            var end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        /// <summary>A frame as the sensor sends it: header, big-endian length and command, 4-byte values big-endian.</summary>
        public static byte[] Frame(Telrevex_message_tcp_func_e command, params object[] values)
        {
            var payload = new List<byte>();
            foreach (var value in values)
            {
                // A float or a boxed int gives 4 bytes and a byte array goes as is; any other
                // boxed type fails the unboxing cast.
                var bytes = value is float f ? BitConverter.GetBytes(f) : value is byte[] raw ? raw : BitConverter.GetBytes((int)value);
                // Numbers are reversed from the little-endian host order to big-endian, so the int
                // 9 becomes 00 00 00 09.
                payload.AddRange(value is byte[] ? bytes : bytes.Reverse());
            }
            // The first 10 bytes are the same fixed sequence in every frame built here; Read skips
            // these bytes of the program's frames without checking them.
            var frame = new List<byte> { 0x13, 0x01, 0x01, 0x01, 0x9B, 0x00, 0x00, 0x00, 0x10, 0x27 };
            // The length counts the 2 command bytes plus the payload and is written big-endian: a
            // Vital_Sign frame with 9 values has 36 payload bytes, giving length 38, or 00 00 00
            // 26.
            frame.AddRange(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(payload.Count + 2)));
            // The command goes as two bytes, high byte first; any bits above 16 are dropped.
            frame.Add((byte)((int)command >> 8));
            frame.Add((byte)command);
            frame.AddRange(payload);
            return frame.ToArray();
        }

        /// <summary>The next frame that the program sends: its command and its payload, 4-byte values still big-endian.</summary>
        public static (Telrevex_message_tcp_func_e command, byte[] payload) Read(Stream stream)
        {
            // Reading runs on a task so this thread can keep pumping the window's messages while
            // waiting; if nothing arrives within five seconds, the test fails.
            var reading = Task.Run(() =>
            {
                var header = ReadFully(stream, 14);
                // Bytes 10 to 13 give the body length, and the body starts with the two command
                // bytes.
                var body = ReadFully(stream, IPAddress.NetworkToHostOrder(BitConverter.ToInt32(header, 10)));
                return ((Telrevex_message_tcp_func_e)((body[0] << 8) | body[1]), body.Skip(2).ToArray());
            });
            Assert.True(WaitFor(() => reading.IsCompleted), "the program sent nothing");
            return reading.Result;
        }

        public static byte[] ReadFully(Stream stream, int length)
        {
            var buffer = new byte[length];
            // Stream.Read may return fewer bytes than asked, so this loops; a return of 0 means
            // the peer closed, and it throws.
            for (int done = 0; done < length;)
            {
                int n = stream.Read(buffer, done, length - done);
                if (n <= 0)
                {
                    throw new EndOfStreamException();
                }
                done += n;
            }
            return buffer;
        }

        public static int BigEndian(byte[] payload, int offset = 0) => IPAddress.NetworkToHostOrder(BitConverter.ToInt32(payload, offset));

        /// <summary>A Vital_Sign frame: breathing rate and energy, heart rate and energy, distance, moving energy, reliability, body move.</summary>
        public static byte[] VitalSign(float breath, float heart, int reliability) =>
            Frame(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Vital_Sign, breath, 0.5f, heart, 0.25f, 1.2f, 0.1f, reliability, 0f, 0f);
    }

    /// <summary>Form1 with its TCP server started and this test connected to it as the sensor.</summary>
    class TcpSensor : IDisposable
    {
        public readonly Form1 Form;
        /// <summary>
        /// Reconnect replaces this client, so the field is not readonly.
        /// </summary>
        TcpClient client = new TcpClient();
        readonly int port;

        public TcpSensor(Form1 form = null)
        {
            Form = form ?? Sensor.Open();
            // Binding to port 0 lets the system pick a free port, which is read and then released
            // for the program's server.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Form.Type("textBoxServerPort", port.ToString());
            Form.Fire("buttonStartServer_Click");
            // Connects are retried until the server listens, for up to five seconds.
            Assert.True(Sensor.WaitFor(() => { try { client.Connect(IPAddress.Loopback, port); return true; } catch (SocketException) { return false; } }));
            // The program fills the client IP box once it has accepted the link, and the
            // constructor returns only after that.
            Assert.True(Sensor.WaitFor(() => Form.Get<TextBox>("textBox_tcpClientIp").Text != ""));
        }

        /// <summary>The sensor closes its link, as on a reboot, and connects again.</summary>
        public void Reconnect()
        {
            client.Close();
            // Waiting for Disconnected ensures the program has seen the close before the new
            // connection arrives.
            Assert.True(Sensor.WaitFor(() => Form.Get<Label>("lbStatus").Text == "Disconnected"));
            client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
        }

        /// <summary>
        /// Writes raw bytes, so a test can send part of a frame.
        /// </summary>
        public void Send(byte[] frame) => client.GetStream().Write(frame, 0, frame.Length);

        public void Send(Telrevex_message_tcp_func_e command, params object[] values) => Send(Sensor.Frame(command, values));

        public (Telrevex_message_tcp_func_e command, byte[] payload) Read() => Sensor.Read(client.GetStream());

        public string History => Form.Get<TextBox>("textBoxAlarmingHistory").Text;

        public void Dispose()
        {
            // The link is closed before the form.
            client.Close();
            Form.Close();
        }
    }
}
