// Stand-in for the bed-side radar sensor, a device that this machine lacks. It speaks the program's
// frames (14-byte header, big-endian length and command, 4-byte values big-endian) over the sensor's
// end of a serial cable (serial PATH), as a TCP client of the program's server (tcp HOST PORT), or
// over the Bluetooth stand-in's link (ble PORT). It answers each command from what it was sent,
// prints one line for each, and sends Vital_Sign frames every upload interval.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using PrineVan;

static class Sensor
{
    const string Prefix = "Telrevex_Msg_Tcp_Fuc_";
    // The sensor's settings by name, in the units that the program sends; the upload interval counts 50 ms steps.
    static readonly Dictionary<string, double> settings = new Dictionary<string, double> { ["Upload_Interval"] = 4 };
    static readonly string[] floatsSet = { "Scan_Range", "In_Bed_Signal_Thresh" };
    static readonly string[] floatsGot = { "Sleep_Body_Movement", "In_Bed_Signal_Thresh" };
    static readonly DateTime start = DateTime.Now;
    static List<byte> image = new List<byte>();
    static int imageLength;
    static string server;

    static void Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "serial")
        {
            var read = new FileStream(args[1], FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            var write = new FileStream(args[1], FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            Serve(read, write);
        }
        else if (args.Length == 3 && args[0] == "tcp")
        {
            var stream = new TcpClient(args[1], int.Parse(args[2])).GetStream();
            Serve(stream, stream);
        }
        else if (args.Length == 2 && args[0] == "ble")
        {
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[1]));
            listener.Start();
            while (true)
            {
                var stream = listener.AcceptTcpClient().GetStream();
                new Thread(() => ServeBle(stream)).Start();
            }
        }
        else
        {
            Console.WriteLine("usage: Sensor serial PATH | tcp HOST PORT | ble PORT");
        }
    }

    static bool ReadFully(Stream stream, byte[] buffer)
    {
        for (int done = 0, n; done < buffer.Length; done += n)
        {
            if ((n = stream.Read(buffer, done, buffer.Length - done)) <= 0)
            {
                return false;
            }
        }
        return true;
    }

    static int BigEndian(byte[] bytes, int offset) => IPAddress.NetworkToHostOrder(BitConverter.ToInt32(bytes, offset));

    // Serial and TCP: frames one after another on a byte stream.
    static void Serve(Stream input, Stream output)
    {
        Action<byte[]> send = frame => { lock (output) { output.Write(frame, 0, frame.Length); output.Flush(); } };
        StreamVitalSigns(send);
        var header = new byte[14];
        while (ReadFully(input, header))
        {
            var body = new byte[Math.Max(0, BigEndian(header, 10))];
            if (header[0] != 0x13 || header[1] != 0x01 || body.Length > 300 || !ReadFully(input, body))
            {
                Console.WriteLine("bad header dropped");
                continue;
            }
            Answer(body, send);
        }
    }

    // Bluetooth: each message, a 4-byte big-endian length and its bytes, is a frame or a text command.
    static void ServeBle(NetworkStream stream)
    {
        Action<byte[]> send = message =>
        {
            lock (stream)
            {
                stream.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(message.Length)), 0, 4);
                stream.Write(message, 0, message.Length);
            }
        };
        StreamVitalSigns(send);
        var length = new byte[4];
        while (ReadFully(stream, length))
        {
            var message = new byte[BigEndian(length, 0)];
            if (!ReadFully(stream, message))
            {
                break;
            }
            if (message.Length >= 16 && message[0] == 0x13 && message[1] == 0x01)
            {
                Answer(message.Skip(14).ToArray(), send);
            }
            else
            {
                Text(Encoding.ASCII.GetString(message), send);
            }
        }
    }

    static void Text(string text, Action<byte[]> send)
    {
        Console.WriteLine("received text " + text);
        if (text == "v,")
        {
            send(Encoding.ASCII.GetBytes("VER:1.0.3"));
            return;
        }
        if (text == "cb,")
        {
            if (server != null)
            {
                var address = server.Split(',');
                Console.WriteLine("connecting to the server " + server);
                var stream = new TcpClient(address[0], int.Parse(address[1])).GetStream();
                new Thread(() => Serve(stream, stream)).Start();
            }
            return;
        }
        if (text.StartsWith("[") && text.EndsWith("]"))
        {
            server = text.Substring(1, text.Length - 2);
        }
        Console.WriteLine("  stored " + text);
        send(new byte[] { 1 });
    }

    static byte[] Frame(Telrevex_message_tcp_func_e command, params object[] values)
    {
        var payload = new List<byte>();
        foreach (var value in values)
        {
            var bytes = value is byte[] raw ? raw : value is float f ? BitConverter.GetBytes(f) : BitConverter.GetBytes((int)value);
            payload.AddRange(value is byte[] ? bytes : bytes.Reverse());
        }
        var frame = new List<byte> { 0x13, 0x01, 0x01, 0x01, 0x9B, 0x00, 0x00, 0x00, 0x10, 0x27 };
        frame.AddRange(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(payload.Count + 2)));
        frame.Add((byte)((int)command >> 8));
        frame.Add((byte)command);
        frame.AddRange(payload);
        return frame.ToArray();
    }

    static void Answer(byte[] body, Action<byte[]> send)
    {
        var command = (Telrevex_message_tcp_func_e)((body[0] << 8) | body[1]);
        var payload = body.Skip(2).ToArray();
        var name = command.ToString().Replace(Prefix, "");
        Console.WriteLine($"received {name} ({payload.Length} bytes)");
        var key = name.Substring(name.IndexOf('_') + 1);
        switch (name)
        {
            case "Get_Scan_Range":
                send(Frame(command, settings.ContainsKey("Scan_Range") ? 1 : 0));
                break;
            case "Get_CylaVel_ID":
                send(Frame(command, Encoding.ASCII.GetBytes("SENSOR-STANDIN-00001")));
                break;
            case "Start_Sample":
                send(Frame(command, 12.5f));
                break;
            case "Get_Reflection_SNR":
                send(Frame(command, 2000f + Wave(0.1), 20f));
                break;
            case "Get_Internal_Data":
                // 128 little-endian Int16 samples, each 4-byte group reversed as the program reverses it back.
                var samples = Enumerable.Range(0, 128).SelectMany(i => BitConverter.GetBytes((short)(1000 * Wave(i / 128.0)))).ToArray();
                for (int i = 0; i < samples.Length; i += 4)
                {
                    Array.Reverse(samples, i, 4);
                }
                send(Frame(command, samples));
                break;
            case "Upgrade_Start":
                image = new List<byte>();
                imageLength = BigEndian(payload, 0);
                send(Frame(command, 1));
                break;
            case "Upgrade_Data":
                var data = payload.Take(payload.Length - 2).ToArray();
                if (CRC_Modbus16.CRC_GetModbus16(data, data.Length) != BitConverter.ToUInt16(payload, payload.Length - 2))
                {
                    Console.WriteLine("  CRC mismatch: frame not answered");
                    break;
                }
                image.AddRange(data);
                send(Frame(command, 1));
                break;
            case "Upgrade_Finished":
                Console.WriteLine($"  upgrade finished: received an image of {image.Count} bytes ({imageLength} announced)");
                send(Frame(command, 1));
                break;
            case "RID_Version":
                break;
            default:
                if (name.StartsWith("Set_"))
                {
                    settings[key] = floatsSet.Contains(key) ? BitConverter.ToSingle(payload.Take(4).Reverse().ToArray(), 0) : (uint)BigEndian(payload, 0);
                    Console.WriteLine($"  {key} = {settings[key]}");
                    send(Frame(command, 1));
                }
                else if (name.StartsWith("Get_"))
                {
                    settings.TryGetValue(key, out double value);
                    send(Frame(command, floatsGot.Contains(key) ? (object)(float)value : (int)value));
                }
                else
                {
                    send(Frame(command, 1));
                }
                break;
        }
    }

    static float Wave(double cycles) => (float)Math.Sin(2 * Math.PI * cycles);

    // Vital signs from a breathing waveform of about 15 and a heartbeat of about 72 per minute, whose
    // rates drift slowly; the energies are the waveforms' values at the moment.
    static void StreamVitalSigns(Action<byte[]> send)
    {
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    Thread.Sleep((int)Math.Max(50, settings["Upload_Interval"] * 50));
                    double t = (DateTime.Now - start).TotalSeconds;
                    double breathRate = 15 + 2 * Wave(t / 120), heartRate = 72 + 6 * Wave(t / 90);
                    send(Frame(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Vital_Sign,
                        (float)breathRate, Wave(breathRate / 60 * t), (float)heartRate, 0.3f * Wave(heartRate / 60 * t),
                        1.2f, 0.05f + 0.05f * Math.Abs(Wave(t / 7)), 80, 0.2f * Math.Abs(Wave(t / 30)), 1.2f));
                }
            }
            catch (Exception)
            {
                // The link closed.
            }
        }) { IsBackground = true }.Start();
    }
}
