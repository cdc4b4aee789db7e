/*
 * A Windows Forms front end that talks to a sensing device over a serial port, a TCP socket
 * (SocketServer/SocketClient) or Bluetooth LE through lanBle. Serial input is read on a background
 * thread that looks for a fixed 14-byte header, reads the length-prefixed payload and queues each
 * complete frame in m_sliceDataList; a second thread, started at the same time, runs
 * onProcessingDataThread. Devices found by a Bluetooth scan are kept in bluetoothList in step with
 * a combo box. Connecting walks the device's GATT services and characteristics, and its
 * notifications then go to LanBle_OnRev. Most settings buttons build a binary command with
 * getSendData and pass it to onSendBuffer, while the Bluetooth setup buttons write short text
 * commands to lanBle.
 */
using System;
using System.Net;
using System.Text;
using System.Linq;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Sockets;
using System.Windows.Forms;
using MetroFramework.Forms;
using System.IO.Ports;
using System.Collections.Generic;
using System.Windows.Forms.DataVisualization.Charting;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace PrineVan
{
    public partial class Form1 : MetroForm
    {
        private readonly int oneFilePerTime = 60 * 200;
        /// <summary>
        /// Bluetooth LE link object: scanning, connecting, writing and the OnRev notification event
        /// used below all go through it.
        /// </summary>
        private LanBle lanBle;

        /// <summary>
        /// Filled by Lb_OnScanUpdate. Item i here matches item i in comboBoxScanBluetooth, because
        /// both are added to together and cleared together when a scan starts. The connect handler
        /// relies on this to turn the selected index into a device.
        /// </summary>
        private List<BluetoothLEDevice> bluetoothList = new List<BluetoothLEDevice>();
        /// <summary>
        /// Passed with heartBeatingArray_BLE to onProcessingData for each data frame that arrives
        /// over Bluetooth.
        /// </summary>
        private List<float> breathingArray_BLE;
        private List<float> heartBeatingArray_BLE;
        private SerialPort serialPort;
        /// <summary>
        /// The UI thread sets this flag, and the serial receive loop, including its inner wait for
        /// a payload, runs only while it is true.
        /// </summary>
        private bool isRunning;
        /// <summary>
        /// serialThread runs the serial receive loop; dataThread is started with it and runs
        /// onProcessingDataThread.
        /// </summary>
        private Thread serialThread, tcpThread, dataThread;
        private Socket SocketServer;
        /// <summary>
        /// A non-null SocketClient, like a non-null serialPort, counts as an open wired link: the
        /// upload-interval and server-connect handlers check both before taking their
        /// Bluetooth-only path.
        /// </summary>
        private Socket SocketClient;
        /// <summary>
        /// Complete frames from the serial receive thread, each a 14-byte header followed by its
        /// payload, stored as separate byte lists.
        /// </summary>
        private List<List<byte>> m_sliceDataList = new List<List<byte>>();
        private List<LA3_FileWriter> list_FileWriters;

        private System.ComponentModel.IContainer components;
        private Label label1;
        private Label lbBreathingValid;
        private Label lbBreathingRate;
        private Panel panel1;
        private Chart chart1;
        private Label lbHeartBeatingValid;
        private Label label2;
        private Label lbHeartBeatingRate;
        private Chart chart2;
        private ComboBox comboBoxSerialPort;
        private Button buttonStartSerialPort;
        private Label lbStatus;
        private Label label4;
        private Label lbRange;
        private Label label5;
        private Label label6;
        private Label labelSignal;
        private Button buttonSetWorkRange;
        private Button buttonGetWorkRange;
        private TextBox textBoxWorkRange;
        private Label label7;
        private Button buttonGetUploadInterval;
        private Button buttonSetUploadInterval;
        private Label label8;
        private TextBox textBoxUploadInterval;
        private Button btnSelectFile_WithOutStm32;
        private Label label9;
        private Label lbUploadingProgress_WithoutStm32;
        private Label labelBinFile_WithOutStm32;
        private Button btnOTAUploadingBin_WithOutStm32;
        private Button buttonGetBreathStopTimer;
        private Button buttonSetBreathStopTimer;
        private Label labelBoxBreathStopTimer;
        private TextBox textBoxBreathStopTimer;
        private Button buttonGetBreathBpmHigh;
        private Button buttonSetBreathBpmHigh;
        private Button buttonGetBreathBpmTimer;
        private Button buttonSetBreathBpmTimer;
        private Button buttonGetBreathBpmLow;
        private Button buttonSetBreathBpmLow;
        private Label labelBreathBpmHigh;
        private Label labelBoxBreathBpmTimer;
        private Label labeltextBoxBreathBpmLow;
        private TextBox textBoxBreathBpmHigh;
        private TextBox textBoxBreathBpmTimer;
        private TextBox textBoxBreathBpmLow;
        private Button buttonGetHeartBeatBpmHigh;
        private Button buttonSetHeartBeatBpmHigh;
        private Button buttonGetHeartBeatBpmTimer;
        private Button buttonSetHeartBeatBpmTimer;
        private Button buttonGetHeartBeatBpmLow;
        private Button buttonSetHeartBeatBpmLow;
        private Label BoxHeartBeatBpmHigh;
        private Button buttonGetHeartBeatStopTimer;
        private Label labelHeartBeatBpmTimer;
        private Button buttonSetHeartBeatStopTimer;
        private Label labelHeartBeatBpmLow;
        private TextBox textBoxHeartBeatBpmHigh;
        private TextBox textBoxHeartBeatBpmTimer;
        private Label labelBoxHeartBeatStopTimer;
        private TextBox textBoxHeartBeatBpmLow;
        private TextBox textBoxHeartBeatStopTimer;
        private Button buttonGetTargetMoveTimer;
        private Button buttonGetTargetNotMoveTimer;
        private Button buttonGetTargetMissedTimer;
        private Button buttonSetTargetMoveTimer;
        private Label label22;
        private Button buttonSetTargetNotMoveTimer;
        private Label label20;
        private TextBox textBoxTargetMoveTimer;
        private Button buttonSetTargetMissedTimer;
        private TextBox textBoxTargetNotMoveTimer;
        private Label label21;
        private TextBox textBoxTargetMissedTimer;
        private Button buttonGetBodyMovement;
        private Button buttonSetBodyMovement;
        private Label label19;
        private TextBox textBoxBodyMovement;
        private Label label23;
        private Label labelMovementEnergy;
        private Label lbSleepMoveCnt;
        private Label label25;
        private Label label24;
        private Panel panel3;
        private TextBox textBoxAlarmingHistory;
        private Label label26;
        private Button buttonClearHistory;
        private TabControl tabControl1;
        private TabPage tabPage1;
        private TabPage tabPage3;
        private TabPage tabPage2;
        private TabPage tabPage4;
        private Label label27;
        private Label labelHeartBeatBpmTimer_Help;
        private Label labelBoxBreathBpmTimer_Help;
        private Label BoxHeartBeatBpmHigh_Help;
        private Label labelHeartBeatBpmLow_Help;
        private Button buttonStartServer;
        private Label label34;
        private TextBox textBoxServerPort;
        private Button buttonGetID;
        private Label label35;
        private Label labeltextBoxBreathBpmLow_Help;
        private Label labelBreathBpmHigh_Help;
        private Label labelBoxBreathStopTimer_Help;
        private Label label39;
        private Label label38;
        private Label label37;
        private Label label41;
        private Label label40;
        private Label lbFirmwareVersion;
        private Label label42;
        private Label labelBoxHeartBeatStopTimer_Help;
        private CheckBox checkBoxSaveFiles;
        private Label label44;
        private Label labelSumBreathEnergy;
        private Label labelSumHeartbeatEnergy;
        private Label labelFFTHeartBpm;
        private Label labelFFTCM;
        private TabPage tabPage5;
        private ComboBox comboBoxScanBluetooth;
        private Button buttonBluetoothScan;
        private Label label46;
        private Label label45;
        private Button buttonBluetoothSetWiFi;
        private Label label49;
        private Label label48;
        private TextBox textBoxWiFiSecret;
        private Label label51;
        private Label label50;
        private Label label47;
        private Button buttonBluetoothSetServer;
        private TextBox textBoxBluetoothSetServerPort;
        private Button buttonBluetoothConnect;
        private Label labelBluetoothState;
        private Label label52;
        private Button buttonSerialFlush;
        private Button buttonRebootCylaVel;
        private Label label43;
        private PictureBox pictureBox1;
        private TextBox textBoxlbUUID2;
        private Label label56;
        private Label label55;
        private Label label53;
        private Label label59;
        private Label label58;
        private Label label57;
        private Label label54;
        private Button buttonResetAlgorithm;
        private Label label18;
        private Label label17;
        private Label label16;
        private Label label15;
        private Label label14;
        private Label label13;
        private Button buttonSetStaticIp;
        private TextBox textBoxStaticDns2;
        private TextBox textBoxStaticDns1;
        private TextBox textBoxStaticMask;
        private TextBox textBoxStaticGateway;
        private TextBox textBoxStaticIp;
        private Label label28;
        private TextBox textBox_tcpClientIp;
        private Label label29;
        private Label label30;
        private Panel panel2;
        private Panel panel4;
        private Panel panelStaticIp;
        private Button buttonStartConnectServer;
        private Label label32;
        private CheckBox checkBoxShowStaticIp;
        private ProgressBar progressBarConnectBle;
        private ComboBox comboBoxScanWifi;
        private Button buttonScanSSID;
        private Button buttonGetBleVersion;
        private Label labelBleVersion;
        private TabPage tabPage6;
        private Panel panelAdmin;
        private Label label_Sample_Cnt;
        private Label label12;
        private Button buttonSavingFFTData;
        private Label label11;
        private Label label3;
        private Button buttonMeasureSnr;
        private TextBox textBoxSnrNoise;
        private TextBox textBoxSnrSignal;
        private TextBox textBoxShowAdmin;
        private Label labelInOffBed;
        private Label label10;
        private Button buttonCalibrate;
        private Button buttonSetSignalThresh;
        private TextBox textBoxSetSignalThresh;
        private Label label31;
        private Button buttonGetSignalThresh;
        private Label labelBodyMoveEn;
        private Label label33;
        private Label labelBodyMoveRange;
        private ComboBox comboBoxIp;

        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Rebuilds the port list from SerialPort.GetPortNames; clearing it first drops ports that
        /// are no longer present.
        /// </summary>
        private void buttonSerialFlush_Click(object sender, EventArgs e)
        {
            comboBoxSerialPort.Items.Clear();
            foreach (var item in SerialPort.GetPortNames())
            {
                comboBoxSerialPort.Items.Add(item);
            }
        }

        /// <summary>
        /// Runs on every edit. The admin panel appears once the text matches a fixed value, and
        /// nothing in this form hides it again.
        /// </summary>
        private void textBoxShowAdmin_TextChanged(object sender, EventArgs e)
        {
            if (textBoxShowAdmin.Text == "123123")
            {
                panelAdmin.Visible = true;
            }
        }

        /// <summary>
        /// Requests a reflection SNR measurement, with no payload, and prints the outgoing frame to
        /// the console as space-separated hex before sending it.
        /// </summary>
        private void buttonMeasureSnr_Click(object sender, EventArgs e)
        {
            byte[] sendBuffer = getSendData(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Get_Reflection_SNR, null);
            for (int i = 0; i < sendBuffer.Length; i++)
            {
                Console.Write($"{sendBuffer[i]:X2} ");
            }
            Console.WriteLine();
            onSendBuffer(sendBuffer);
        }

        private void buttonCalibrate_Click(object sender, EventArgs e)
        {
            // The history entry is added before the start-sample command goes out, with no
            // payload.
            onAddHistory($"Calibration start...");
            byte[] sendBuffer = getSendData(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Start_Sample, null);
            onSendBuffer(sendBuffer);
        }

        /// <summary>
        /// Opens the chosen port at 115200 baud; the other settings keep the SerialPort defaults of
        /// 8 data bits, no parity and one stop bit. An empty port selection does nothing.
        /// </summary>
        private void buttonStartSerialPort_Click(object sender, EventArgs e)
        {
            if (comboBoxSerialPort.Text == "")
            {
                return;
            }
            // While this link is up, neither start button can be pressed again.
            buttonStartSerialPort.Enabled = false;
            buttonStartServer.Enabled = false;
            // The status turns to Connected before Open is called; a failed Open (a busy or
            // missing port) puts the status and the buttons back, so the user can try again.
            lbStatus.Text = "Connected";
            lbStatus.ForeColor = System.Drawing.Color.Green;
            serialPort = new SerialPort();
            serialPort.BaudRate = 115200;
            serialPort.PortName = comboBoxSerialPort.Text;
            try
            {
                serialPort.Open();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                // serialPort is set back to null, so the null checks in the interval and
                // server-connect handlers treat the serial link as closed.
                serialPort = null;
                lbStatus.Text = "Disconnected";
                lbStatus.ForeColor = System.Drawing.Color.Red;
                buttonStartSerialPort.Enabled = true;
                buttonStartServer.Enabled = true;
                return;
            }
            // isRunning is set before the receive thread starts, since its loop checks the flag
            // right away.
            isRunning = true;
            serialThread = new Thread(new ThreadStart(onReceivingSerialPort));
            serialThread.Start();
            // The processing thread starts right after the reader, and both run under the same
            // isRunning flag.
            dataThread = new Thread(new ThreadStart(onProcessingDataThread));
            dataThread.Start();
        }

        /// <summary>
        /// Serial receive loop. Each frame is a 14-byte header in which byte 0 must be 0x13, byte 1
        /// must be 0x01, and bytes 10 to 13 hold the payload length with the most significant byte
        /// first. That many payload bytes follow the header.
        /// </summary>
        private void onReceivingSerialPort()
        {
            // A single buffer is reused for every frame. 1024 bytes holds the 14-byte header plus
            // the largest accepted payload of 300.
            byte[] recvData = new byte[1024];
            int readCount = 0;

            while (isRunning)
            {
                readCount = 0;
                // Nothing is read until a whole header is buffered, so a header is never split
                // across two reads.
                if (serialPort.BytesToRead >= 14)
                {
                    // Clearing leaves zeros past the bytes this read fills, and those zeros show
                    // up in the hex dump below.
                    Array.Clear(recvData, 0, recvData.Length);
                    readCount = serialPort.Read(recvData, 0, 14);
                    //判断头部文件
                    if (readCount == 14 && recvData[1] == 0x01 && recvData[0] == 0x13)
                    {
                        // Example: length bytes 00 00 00 2C become 2C 00 00 00, which BitConverter
                        // reads as 44 on a little-endian host. So 44 payload bytes follow, and the
                        // stored frame is 58 bytes long.
                        Array.Reverse(recvData, 10, 4);
                        int uartLength = BitConverter.ToInt32(recvData, 10);
                        // The header has already been consumed here, so for a rejected length the
                        // next read starts inside that payload. That read then fails the header
                        // check and the buffered input is discarded.
                        if (uartLength > 300 || uartLength < 0)
                            continue;
                        // Waits, polling every 50 ms, until the whole payload is buffered so one
                        // Read returns it in full; the loop has no timeout and exits on a complete
                        // read, a short read or when the link is stopped.
                        while (isRunning)
                        {
                            if (serialPort.BytesToRead >= uartLength)
                            {
                                readCount = serialPort.Read(recvData, 14, uartLength);
                                if (readCount != uartLength)
                                {
                                    break;
                                }

                                // Header and payload are copied into a new list, so the queued
                                // frame does not share recvData, which the next pass clears and
                                // overwrites.
                                List<byte> DataContainer = new List<byte>();
                                for (int i = 0; i < uartLength + 14; i++)
                                {
                                    DataContainer.Add(recvData[i]);
                                }
                                m_sliceDataList.Add(DataContainer);
                                break;
                            }
                            else
                            {
                                Thread.Sleep(50);
                            }
                        }
                    }
                    else
                    {
                        // On a header mismatch or a short read, the frame is logged in hex and all
                        // pending input is dropped, so reading starts again with whatever bytes
                        // arrive next.
                        Console.WriteLine("不完整报文:" + readCount);
                        for (int i = 0; i < 14 + readCount; i++)
                        {
                            Console.Write($"{recvData[i]:X2} ");
                        }
                        Console.WriteLine();
                        serialPort.DiscardInBuffer();
                    }
                }
                else
                {
                    // Polling interval while fewer than 14 bytes are waiting.
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Toggles on the button caption. Scan starts lanBle scanning and clears the combo box and
        /// bluetoothList together, which keeps their indexes aligned. Stop ends the scan and keeps
        /// the devices already found.
        /// </summary>
        private void buttonBluetoothScan_Click(object sender, EventArgs e)
        {
            if (buttonBluetoothScan.Text == "Scan")
            {
                lanBle.Scan();
                comboBoxScanBluetooth.Items.Clear();
                bluetoothList.Clear();
                buttonBluetoothScan.Text = "Stop";
            }
            else
            {
                lanBle.Stop();
                buttonBluetoothScan.Text = "Scan";
            }
        }

        /// <summary>
        /// Connect runs on a worker task and reports back through Invoke. Disconnect runs on the UI
        /// thread and resets the caption only when lanBle.DisConnect returns true.
        /// </summary>
        private void ButtonBluetoothConnect_Click(object sender, EventArgs e)
        {
            if (comboBoxScanBluetooth.SelectedIndex < 0)
            {
                return;
            }
            buttonBluetoothConnect.Enabled = false;
            if (buttonBluetoothConnect.Text == "Connect")
            {
                // The GATT queries run on a pool task so they do not block the UI; each step shows
                // its progress through Invoke.
                Task.Factory.StartNew(() =>
                {
                    // Every way a connect attempt can fail enables the button again for a retry.
                    Action connectFailed = () => Invoke(new Action(() => buttonBluetoothConnect.Enabled = true));
                    int SelectedIndex = 0;
                    // The task runs off the UI thread, so the selected index is read there through
                    // Invoke.
                    this.Invoke(new Action(() =>
                    {
                        SelectedIndex = comboBoxScanBluetooth.SelectedIndex;
                    }));
                    var dev = bluetoothList[SelectedIndex];
                    // Uncached makes Windows query the device for its services instead of using a
                    // cached list. The Completed handler runs once that query finishes.
                    dev.GetGattServicesAsync(BluetoothCacheMode.Uncached).Completed = (asyncInfo, asyncStatus) =>
                    {
                        switch (asyncStatus)
                        {
                            case Windows.Foundation.AsyncStatus.Completed:
                                var services = asyncInfo.GetResults().Services;
                                // The sensor is recognised by its service count: exactly three
                                // services are expected, and the third one carries the data
                                // characteristics. Any other count stops the connect attempt.
                                if (services.Count == 3)
                                {
                                    Invoke(new Action(() =>
                                    {
                                        // The progress bar moves through 33, 66 and 100 as
                                        // services, characteristics and the connect succeed.
                                        progressBarConnectBle.Value = 33;
                                        labelBluetoothState.Text = "Found " + services.Count.ToString() + "services";
                                    }));
                                    //Service 3 FFF0
                                    //Service 2 Device Information(180A)
                                    //Service 1 Generic Access
                                    var service = services[2];
                                    // The handler is async so it can await lanBle.Connect once the
                                    // characteristics of the third service are known.
                                    service.GetCharacteristicsAsync().Completed = async (characteristicsInfo, characteristicsStatus) =>
                                    {
                                        switch (characteristicsStatus)
                                        {
                                            case Windows.Foundation.AsyncStatus.Completed:
                                                var gatts = characteristicsInfo.GetResults().Characteristics;
                                                Invoke(new Action(() =>
                                                {
                                                    progressBarConnectBle.Value = 66;
                                                    labelBluetoothState.Text = "Found " + gatts.Count.ToString() + " Characteristics";
                                                }));
                                                //设备的特征值，如果找到两个则成功
                                                if (gatts.Count == 2)
                                                {
                                                    //find the second gatt
                                                    var characteristic = gatts[1];
                                                    var characteristicNotify = gatts[0];
                                                    // gatts[1] is passed as the write characteristic and
                                                    // gatts[0] as the notify one. A return of 0 counts
                                                    // as success; any other value is treated as a failed
                                                    // connect.
                                                    if (await lanBle.Connect(dev.BluetoothDeviceId.Id, service, characteristic, characteristicNotify) == 0)
                                                    {
                                                        // The receive handler is attached on each successful
                                                        // connect, after detaching it, so that a reconnect
                                                        // does not raise every notification twice.
                                                        lanBle.OnRev -= LanBle_OnRev;
                                                        lanBle.OnRev += LanBle_OnRev;
                                                        Invoke(new Action(() =>
                                                        {
                                                            progressBarConnectBle.Value = 100;
                                                            labelBluetoothState.Text = "Connected";
                                                            buttonBluetoothConnect.Text = "Disconnect";
                                                            buttonBluetoothConnect.Enabled = true;
                                                        }));
                                                    }
                                                    else
                                                    {
                                                        connectFailed();
                                                    }
                                                }
                                                else
                                                {
                                                    connectFailed();
                                                }
                                                break;
                                            default:
                                                connectFailed();
                                                break;
                                        }
                                    };
                                }
                                else
                                {
                                    connectFailed();
                                }
                                break;
                            default:
                                connectFailed();
                                break;

                        }
                    };
                });
            }
            else
            {
                if (lanBle.DisConnect())
                {
                    labelBluetoothState.Text = "Disconnect";
                    buttonBluetoothConnect.Text = "Connect";
                    buttonBluetoothConnect.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Writes the text command "v," and prints the write result. Nothing is sent while
        /// NotifyCharacteristic is null. LanBle_OnRev shows in labelBleVersion any short reply that
        /// is neither an acknowledgement nor a data frame.
        /// </summary>
        private void buttonGetBleVersion_Click(object sender, EventArgs e)
        {
            var command = "v,";
            byte[] arry_bytes = Encoding.Default.GetBytes(command);
            if (lanBle.NotifyCharacteristic != null)
            {
                Console.WriteLine(lanBle.Write(arry_bytes));
            }
        }

        /// <summary>
        /// Lists the SSIDs of networks that ManagedNativeWifi reports as visible. The items are
        /// plain strings, and the user may also type a name that is not listed.
        /// </summary>
        private void buttonScanSSID_Click(object sender, EventArgs e)
        {
            comboBoxScanWifi.Items.Clear();
            foreach (var item in ManagedNativeWifi.NativeWifi.EnumerateAvailableNetworks())
            {
                comboBoxScanWifi.Items.Add(item.Ssid.ToString());
            };
        }

        /// <summary>
        /// The static IP fields are shown only while the box is checked.
        /// </summary>
        private void checkBoxShowStaticIp_CheckedChanged(object sender, EventArgs e)
        {
            if (checkBoxShowStaticIp.Checked)
            {
                panelStaticIp.Visible = true;
            }
            else
            {
                panelStaticIp.Visible = false;

            }
        }

        /// <summary>
        /// Sends the static network settings as one text command: "s," followed by IP, gateway,
        /// mask and both DNS servers, separated by semicolons, as in s,a;b;c;d;e. The fields are
        /// not checked, so an empty box leaves an empty slot between semicolons.
        /// </summary>
        private void buttonSetStaticIp_Click(object sender, EventArgs e)
        {
            String ip = textBoxStaticIp.Text;
            String gateway = textBoxStaticGateway.Text;
            String mask = textBoxStaticMask.Text;
            String dns1 = textBoxStaticDns1.Text;
            String dns2 = textBoxStaticDns2.Text;
            String sendData = "s," + ip + ";" + gateway + ";" + mask + ";" + dns1 + ";" + dns2;
            Console.WriteLine(sendData);
            // Encoding.Default depends on the runtime and the system code page, so non-ASCII text
            // can encode differently on different machines.
            byte[] arry_bytes_send = Encoding.Default.GetBytes(sendData);
            if (lanBle.NotifyCharacteristic != null)
            {
                Console.WriteLine(lanBle.Write(arry_bytes_send));
            }
        }

        /// <summary>
        /// Sends the Wi-Fi credentials as "(ssid,password)". A selected list item wins; with no
        /// selection the typed text is used, and an empty box with no selection sends nothing. The
        /// password may be empty.
        /// </summary>
        private void buttonBluetoothSetWiFi_Click(object sender, EventArgs e)
        {
            String ssid = null;
            String pw = null;
            if (comboBoxScanWifi.SelectedIndex == -1)
            {
                if (comboBoxScanWifi.Text == "")
                {
                    return;
                }
                ssid = comboBoxScanWifi.Text;
            }
            else
            {
                ssid = comboBoxScanWifi.Items[comboBoxScanWifi.SelectedIndex].ToString();
            }
            pw = textBoxWiFiSecret.Text;
            String AT_WiFi = "(" + ssid + "," + pw + ")";
            byte[] arry_bytes = Encoding.Default.GetBytes(AT_WiFi);
            // This command is gated on WriteCharacteristic, while the other Bluetooth text
            // commands check NotifyCharacteristic.
            if (lanBle.WriteCharacteristic != null)
            {
                Console.WriteLine(lanBle.Write(arry_bytes));
            }
        }

        /// <summary>
        /// Sends the server address as "[ip,port]"; an IP of x with port 9000 gives [x,9000]. The
        /// IP comes from the selected item or the typed text. An empty IP or port sends nothing,
        /// and the port text is not parsed as a number.
        /// </summary>
        private void buttonBluetoothSetServer_Click(object sender, EventArgs e)
        {
            String IP = null;
            String port = null;
            if (comboBoxIp.SelectedIndex == -1)
            {
                if (comboBoxIp.Text == "")
                {
                    return;
                }
                IP = comboBoxIp.Text;
            }
            else
            {
                IP = comboBoxIp.Items[comboBoxIp.SelectedIndex].ToString();
            }
            //server port
            port = textBoxBluetoothSetServerPort.Text;
            if (string.IsNullOrEmpty(port) || string.IsNullOrEmpty(IP))
            {
                return;
            }
            var ServerIpAndPort = "[" + IP + "," + port + "]";
            byte[] arry_bytes = Encoding.Default.GetBytes(ServerIpAndPort);
            if (lanBle.NotifyCharacteristic != null)
            {
                Console.WriteLine(lanBle.Write(arry_bytes));
            }
        }

        /// <summary>
        /// Acts only when no serial port or TCP client is open and the Bluetooth state label reads
        /// Connected. It then sends "cb," and sets the label to Disconnect. Other handlers compare
        /// that label with "Connected", so from then on they treat Bluetooth as not connected,
        /// while the connect button still says Disconnect.
        /// </summary>
        private void buttonStartConnectServer_Click(object sender, EventArgs e)
        {
            if (serialPort == null && SocketClient == null)
            {
                if (labelBluetoothState.Text == "Connected")
                {
                    var command = "cb,";
                    byte[] arry_bytes = Encoding.Default.GetBytes(command);

                    if (lanBle.NotifyCharacteristic != null)
                    {
                        Console.WriteLine(lanBle.Write(arry_bytes));
                    }
                    labelBluetoothState.Text = "Disconnect";
                }
            }
        }

        /// <summary>
        /// Handles Bluetooth notifications according to their length. A single byte of value 1 is a
        /// write acknowledgement, more than 14 bytes is a data frame, and anything else, including
        /// exactly 14 bytes, is shown as text in the version label.
        /// </summary>
        private void LanBle_OnRev(object sender, byte[] recvData)
        {
            Console.Write($"接收: ");
            for (int i = 0; i < recvData.Length; i++)
            {
                Console.Write($"{recvData[i]:X2} ");
            }
            Console.WriteLine();
            if (recvData.Length == 1 && recvData[0] == 1)
            {
                onAddHistory($"Write Succeed");
            }
            else if (recvData.Length > 14)
            {
                // The same length-field swap as on the serial path, done in place, so
                // onProcessingData sees bytes 10 to 13 in the order BitConverter expects.
                Array.Reverse(recvData, 10, 4);
                onProcessingData(recvData, breathingArray_BLE, heartBeatingArray_BLE);
            }
            else
            {
                // This runs on the notification thread, so the label is updated through Invoke.
                // Text longer than four characters loses its first four, so an 8-character reply
                // shows its last four.
                labelBleVersion.Invoke(new Action(() =>
                {
                    string text = Encoding.UTF8.GetString(recvData);
                    labelBleVersion.Text = text.Length > 4 ? text.Substring(4) : text;
                }));
            }

        }
        /// <summary>
        /// Scan callback: devices arrive one report at a time and can repeat, and null reports are
        /// ignored.
        /// </summary>
        private void Lb_OnScanUpdate(BluetoothLEDevice bleDevice)
        {
            if (bleDevice == null)
            {
                return;
            }
            // The lookup and the add both run inside Invoke, on the UI thread that also clears the
            // list, so two quick reports of one device add it once.
            Console.WriteLine(bleDevice.Name);
            this.Invoke(new Action(() =>
            {
                var newBleDev = bluetoothList.Find(d => d.DeviceId == bleDevice.DeviceId);
                if (newBleDev == null)
                {
                    // Only devices whose advertised name contains "CylaVel" are listed.
                    if (bleDevice.Name.Contains("CylaVel"))
                    {
                        bluetoothList.Add(bleDevice);
                        comboBoxScanBluetooth.Items.Add(bleDevice.Name);
                    }
                }
            }));
        }


        /// <summary>
        /// Collects the IPv4 addresses of adapters that are up and are Ethernet or Wi-Fi. Loopback,
        /// tunnel and other adapter types are skipped, and the list is empty when nothing matches.
        /// </summary>
        private List<IPAddress> GetLocalAdapterIPv4Addrs()
        {
            List<IPAddress> addrs = new List<IPAddress>();
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus == OperationalStatus.Up)
                {
                    if (adapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet || adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                    {
                        IPInterfaceProperties adapterProperties = adapter.GetIPProperties();
                        foreach (UnicastIPAddressInformation uni in adapterProperties.UnicastAddresses)
                        {
                            if (uni.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                addrs.Add(uni.Address);
                            };
                        }
                    }
                }
            }
            return addrs;
        }

        /// <summary>
        /// Text that is not a number makes float.Parse throw before anything is sent.
        /// </summary>
        private void buttonSetWorkRange_Click(object sender, EventArgs e)
        {
            // The range is sent as a 4-byte float, big-endian (getSendData reverses it);
            // float.Parse follows the current culture's decimal separator.
            byte[] sendBuffer = getSendData(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Set_Scan_Range, BitConverter.GetBytes(float.Parse(textBoxWorkRange.Text)));
            onSendBuffer(sendBuffer);
        }

        /// <summary>
        /// Requests the current scan range; like the other Get buttons here, it sends no payload.
        /// </summary>
        private void buttonGetWorkRange_Click(object sender, EventArgs e)
        {
            byte[] sendBuffer = getSendData(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Get_Scan_Range, null);
            onSendBuffer(sendBuffer);
        }

        private void buttonGetID_Click(object sender, EventArgs e)
        {
            byte[] sendBuffer = getSendData(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Get_CylaVel_ID, null);
            onSendBuffer(sendBuffer);
        }

        /// <summary>
        /// Normalises the text box before sending. Bluetooth alone (no serial port, no TCP client,
        /// label reads Connected) has a 500 ms floor; every other case has 50 ms. Values at or
        /// above the floor are rounded down to a multiple of 50, so 1234 becomes 1200. The interval
        /// is sent as a 4-byte UInt32 count of 50 ms units, so 1200 goes as 24 and the 500 floor as
        /// 10.
        /// </summary>
        private void buttonSetUploadInterval_Click(object sender, EventArgs e)
        {
            if(serialPort == null && SocketClient == null)
            {
                if (labelBluetoothState.Text == "Connected")
                {
                    // Negative or non-numeric text makes UInt32.Parse throw, so nothing is sent.
                    UInt32 interval = UInt32.Parse(textBoxUploadInterval.Text);
                    if (interval < 500)
                    {
                        textBoxUploadInterval.Text = ("500");
                    }
                    else
                    {
                        interval = interval / 50 * 50;
                        textBoxUploadInterval.Text = interval.ToString();
                    }
                }
                else
                {
                    UInt32 interval = UInt32.Parse(textBoxUploadInterval.Text);
                    if (interval < 50)
                    {
                        textBoxUploadInterval.Text = ("50");
                    }
                    else
                    {
                        interval = interval / 50 * 50;
                        textBoxUploadInterval.Text = interval.ToString();
                    }
                }
            }
            else
            {
                UInt32 interval = UInt32.Parse(textBoxUploadInterval.Text);
                if (interval < 50)
                {
                    textBoxUploadInterval.Text = ("50");
                }
                else
                {
                    interval = interval / 50 * 50;
                    textBoxUploadInterval.Text = interval.ToString();
                }
            }
            // The box is read again so that every branch, including the floor cases, sends the
            // value now shown.
            UInt32 temp = UInt32.Parse(textBoxUploadInterval.Text) / 50;
            byte[] sendBuffer = getSendData(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Set_Upload_Interval, BitConverter.GetBytes(temp));
            onSendBuffer(sendBuffer);
        }

        private void buttonGetUploadInterval_Click(object sender, EventArgs e)
        {
            byte[] sendBuffer = getSendData(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Get_Upload_Interval, null);
            onSendBuffer(sendBuffer);
        }

        private List<byte> g_BinBuffer_WithoutSTM32;

        private List<byte> g_File_Buffer_WithoutSTM32;

        bool isStartUploading = false;
        DateTime lastUpgradeTime;
        private Thread uploadWatchdog;

        /// <summary>
        /// Sends the body-movement value as a 4-byte UInt32; a non-numeric or negative entry makes
        /// UInt32.Parse throw before anything is sent.
        /// </summary>
        private void buttonSetBodyMovement_Click(object sender, EventArgs e)
        {
            byte[] sendBuffer = getSendData(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Set_Sleep_Body_Movement, BitConverter.GetBytes(UInt32.Parse(textBoxBodyMovement.Text)));
            onSendBuffer(sendBuffer);
        }

        private void buttonGetBodyMovement_Click(object sender, EventArgs e)
        {
            byte[] sendBuffer = getSendData(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Get_Sleep_Body_Movement, null);
            onSendBuffer(sendBuffer);
        }

        /// <summary>
        /// Sends the reboot command with no payload; the local serial, socket or Bluetooth link is
        /// left open.
        /// </summary>
        private void buttonRebootCylaVel_Click(object sender, EventArgs e)
        {
            byte[] sendBuffer = getSendData(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Reboot_CylaVel, null);
            onSendBuffer(sendBuffer);
        }

        private void buttonResetAlgorithm_Click(object sender, EventArgs e)
        {
            byte[] sendBuffer = getSendData(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Reset_Algorithm, null);
            onSendBuffer(sendBuffer);
        }

        /// <summary>
        /// Sends the internal-data request with no payload.
        /// </summary>
        private void buttonSavingFFTData_Click(object sender, EventArgs e)
        {
            byte[] sendBuffer = getSendData(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Get_Internal_Data, null);
            onSendBuffer(sendBuffer);
        }

        private void buttonSetSignalThresh_Click(object sender, EventArgs e)
        {
            // The threshold goes as a big-endian 4-byte float, in the same way as the work range.
            byte[] sendBuffer = getSendData(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Set_In_Bed_Signal_Thresh, BitConverter.GetBytes(float.Parse(textBoxSetSignalThresh.Text)));
            onSendBuffer(sendBuffer);
        }

        private void buttonGetSignalThresh_Click(object sender, EventArgs e)
        {
            byte[] sendBuffer = getSendData(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Get_In_Bed_Signal_Thresh, null);
            onSendBuffer(sendBuffer);
        }
    }
}
