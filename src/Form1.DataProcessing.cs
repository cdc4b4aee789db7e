/*
 * Receives binary frames from a sensor over TCP, decodes them and shows the results on the form,
 * and builds and sends command frames back. buttonStartServer_Click starts two worker threads.
 * onTCPServer accepts one client at a time, reads each 14-byte header and its payload, and appends
 * complete frames to m_sliceDataList. onProcessingDataThread takes frames from the head of that
 * list in arrival order and hands each to onProcessingData, which puts the payload into host byte
 * order, dispatches on the 16-bit command code and reaches controls only through Invoke.
 * Vital-sign values can be appended to per-UUID text files through list_FileWriters, which
 * Form1_Load must create first, and replies go out through getSendData and onSendBuffer over
 * serial, TCP or Bluetooth.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.IO.Ports;

using System.Net.Sockets;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Net;
using System.Globalization;
using MetroFramework.Forms;
using System.Windows.Interop;
using Windows.Devices.Bluetooth;



namespace PrineVan
{
	public partial class Form1 : MetroForm
	{
		//仅仅处理拼接的TCP数据
		void onProcessingDataThread() {
			// The two rolling windows start with ARRAY_LEN zeros so the charts have full width
			// from the first frame; they live on this thread and are passed to every
			// onProcessingData call, which shifts one new value into each per vital-sign frame.
			List<float> breathingArray = new List<float>(ARRAY_LEN);
			List<float> heartBeatingArray = new List<float>(ARRAY_LEN);
			for(int i = 0; i < ARRAY_LEN; i++) {
				breathingArray.Add(0);
				heartBeatingArray.Add(0);
			}
			while (isRunning == true) {
				// Frames are handled strictly from the head of the shared list, so they are
				// decoded in the order onTCPServer added them.
				if(m_sliceDataList.Count > 0) {
					if (m_sliceDataList[0] != null) {
						byte[] frameBytes = m_sliceDataList[0].ToArray();
						onProcessingData(frameBytes, breathingArray, heartBeatingArray);
					}
					// The head entry is removed even when it was null, so a null entry cannot
					// stall the queue.
					m_sliceDataList.RemoveAt(0);
				} else {
					// An empty queue is checked again every 100 ms until isRunning turns false.
					Thread.Sleep(100);
				}
			}
		}
		/// <summary>
		/// Both start buttons are disabled, so the serial port button can't be used and the server
		/// can't be started a second time.
		/// </summary>
		private void buttonStartServer_Click(object sender, EventArgs e) {
			buttonStartServer.Enabled = false;
			buttonStartSerialPort.Enabled = false;
			try {
				// isRunning must be true before the threads start, since both of their loops exit
				// as soon as it is false.
				isRunning = true;
				tcpThread = new Thread(onTCPServer);
				tcpThread.Start();
				dataThread = new Thread(onProcessingDataThread);
				dataThread.Start();
			} catch (Exception ex) {
				Console.WriteLine(ex.ToString());
			}
		}


		/// <summary>
		/// Runs on its own thread. Each accepted client is read until Poll shows the link closed or
		/// a header read throws; only then does the outer loop accept the next one, so one sensor
		/// is served at a time.
		/// </summary>
		void onTCPServer() {
			SocketServer = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			IPEndPoint ep = new IPEndPoint(IPAddress.Any, int.Parse(textBoxServerPort.Text));
			SocketServer.Bind(ep);
			SocketServer.Listen(1);
			while (true == isRunning) {
				SocketClient = SocketServer.Accept();
				// Controls belong to the UI thread, so status updates are marshalled with Invoke,
				// which waits until the UI thread has run them.
				this.Invoke(new Action(() => {
					lbStatus.Text = "Connected";
					lbStatus.ForeColor = System.Drawing.Color.Green;
					textBox_tcpClientIp.Text = SocketClient.RemoteEndPoint.ToString();
				}));
				// 4096 bytes comfortably holds the largest accepted frame: 14 header bytes plus at
				// most 300 content bytes.
				byte[] recvBuffer = new byte[4096];
				int recvCount = 0;
				while (true == isRunning) {
					if (SocketClient.Available > 0) {
						Array.Clear(recvBuffer, 0, recvBuffer.Length);    //Clears an entire array to 0
						recvCount = 0;
						try {
							// The request is always 14 bytes; receiveAll returns fewer only if the
							// client closed the link mid-header, which the check below treats as a
							// broken frame.
							recvCount = receiveAll(recvBuffer, 0, 14);
						} catch (Exception ex) {
							Console.WriteLine(ex.ToString());
							this.Invoke(new Action(() => {
								lbStatus.Text = "Disconnected";
								lbStatus.ForeColor = System.Drawing.Color.Red;
							}));
							break;
						}

						// A frame is accepted only if the whole header arrived and its first two
						// bytes match one of the two accepted prefixes; anything else is dumped to
						// the console and skipped.
						if ((recvCount == 14 && recvBuffer[0] == 0x13 && recvBuffer[1] == 0x01) ||
							(recvCount == 14 && recvBuffer[0] == 0x12 && recvBuffer[1] == 0x01)) {  //stm21 single
							// Bytes 10–13 carry the content length in big-endian order; reversing
							// them in place lets BitConverter read them on a little-endian host.
							// Because the copy below is taken after this, the stored frame already
							// holds the length in host order, which is why onProcessingData reads
							// it without reversing again.
							Array.Reverse(recvBuffer, 10, 4);   //大小端
							int contentLen = BitConverter.ToInt32(recvBuffer, 10);
							// Lengths outside 0–300 are discarded without reading their content,
							// so the next read starts at whatever bytes follow the header.
							if (contentLen <= 300 && contentLen >= 0) {
								recvCount = receiveAll(recvBuffer, 14, contentLen);
								// A frame whose content was cut short by the link closing is
								// dropped rather than queued.
								if (recvCount == contentLen) {   //读取完整数据
                                    var fullSliceData = new List<byte>();
									// Only header plus content is copied: a content length of 38
									// yields a 52-byte frame, and the rest of the 4096-byte buffer
									// stays behind.
									for(int i = 0; i < contentLen+14; i++) {
										fullSliceData.Add(recvBuffer[i]);
									}
									m_sliceDataList.Add(fullSliceData);
								}
							}
						} else {
							//过滤不完整数据，另外只读取到一半也需要过滤
							Console.WriteLine("不完整报文");
							for (int i = 0; i < 14 + recvCount; i++) {
								Console.Write("{0:X2} ", recvBuffer[i]);
							}
							Console.WriteLine();
						}
					} else if (SocketClient.Poll(0, SelectMode.SelectRead)) {
						// Readable with nothing to read: the sensor closed the link (a reboot, for
						// example), so the server waits for it to connect again.
						this.Invoke(new Action(() => {
							lbStatus.Text = "Disconnected";
							lbStatus.ForeColor = System.Drawing.Color.Red;
						}));
						break;
					} else {
						Thread.Sleep(100);
					}
				}
				// The link that ended is closed before the next one is accepted in its place.
				SocketClient.Close();
			}
		}

		// Reads until count bytes have come or the link closes, since a frame may arrive in more than one segment.
		int receiveAll(byte[] buffer, int offset, int count) {
			int done = 0;
			while (done < count) {
				int more = SocketClient.Receive(buffer, offset + done, count - done, SocketFlags.None);
				// Receive returning 0 means the peer closed the connection, so the loop stops and
				// the caller gets a short count; socket errors are not caught here and pass to the
				// caller.
				if (more == 0) {
					break;
				}
				done += more;
			}
			return done;
		}

		/// <summary>
		/// Acknowledgement frames carry their status in the first payload byte. It is read after
		/// onProcessingData reversed the 4-byte word, so byte 16 holds the word's lowest byte: a
		/// payload 00 00 00 01 becomes 01 00 00 00 and logs Set Succeed. Values other than 0 and 1
		/// log nothing.
		/// </summary>
		private void checkSetValue(byte[] recvBuffer) {
			if(recvBuffer[16] == 0) {
				onAddHistory("Set Failed");
			} else if (recvBuffer[16] == 1) {
				onAddHistory("Set Succeed");
			}
		}

		/// <summary>
		/// Can be called from the worker threads because the append runs on the text box's UI
		/// thread via Invoke; each entry gets the current local time and a line break.
		/// </summary>
		private void onAddHistory(string str) {
			textBoxAlarmingHistory.Invoke(new Action(() => {
				textBoxAlarmingHistory.Text += str + " ，" + DateTime.Now.ToString() + "\r\n";
			}));
		}

		/// <summary>
		/// The path is relative to the process working directory; creation failures are logged and
		/// rethrown so the caller decides whether to give up.
		/// </summary>
		private void createDirIfMissing(string fileDir) {
			if (!System.IO.Directory.Exists(fileDir)) {
				try {
					System.IO.Directory.CreateDirectory(fileDir);    //不存在则创建目录!
				} catch (Exception e) {
					Console.WriteLine(fileDir);
					Console.WriteLine(e.ToString());
					throw;
				}
			}
		}

		/// <summary>
		/// Linear search for the open writer of a UUID; returns the first match, or null when no
		/// file is currently open for it.
		/// </summary>
		private LA3_FileWriter getWriterByUUID(string uuid) {
			foreach (var item in list_FileWriters) {
				if (item.uuid == uuid) {
					return item;
				}
			}
			return null;
		}

		/// <summary>
		/// Appends one comma-separated line per vital-sign frame to a file in a folder named after
		/// the UUID, moving on to a new file once the writer's looper count reaches oneFilePerTime.
		/// </summary>
		private void SavingGroupingResultToFile(string uuid, int breathingBPM, float breathingEnergy, 
			int heartBeatingBPM, float heartBeatingEnergy, float distance, float movingEnergy, float reliability, float bodyMoveEn, float bodyMoveRange) {

			// The UUID becomes a directory name, so a value containing characters not allowed in
			// file names makes the call return without writing.
			if (uuid.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0) {
				return;
			}
			try {
				//检查文件夹存在
				createDirIfMissing(uuid);
			} catch (Exception e) {
				Console.WriteLine(e.ToString());
				return;
			}
			var writer = getWriterByUUID(uuid);
			// Floats are formatted with the invariant culture so the decimal separator is always a
			// point and can't be confused with the field commas; the two BPM values are whole
			// numbers and the line ends with a millisecond timestamp.
			var bytesToWrite = breathingBPM.ToString() + "," + breathingEnergy.ToString(CultureInfo.InvariantCulture) + "," 
				+ heartBeatingBPM.ToString() + "," + heartBeatingEnergy.ToString(CultureInfo.InvariantCulture) + ","
				+ distance.ToString(CultureInfo.InvariantCulture) + ","
				+ movingEnergy.ToString(CultureInfo.InvariantCulture) + "," + reliability.ToString(CultureInfo.InvariantCulture) + ","
				+ bodyMoveEn.ToString(CultureInfo.InvariantCulture) + "," + bodyMoveRange.ToString(CultureInfo.InvariantCulture) + ","
				+ DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss_fff");
			if (writer == null) {
				var fileStream = new System.IO.FileStream(@".\" + uuid + @"\" 
					+ DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss_fff") + ".txt", 
					System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite);
				var streamWriter = new System.IO.StreamWriter(fileStream);
				var w = new LA3_FileWriter(fileStream, streamWriter, uuid);
				list_FileWriters.Add(w);
				w.streamWriter.WriteLine(bytesToWrite);
				w.streamWriter.Flush();
				w.looper++;
			} else if (writer != null && writer.looper == oneFilePerTime) {
				writer.streamWriter.WriteLine(bytesToWrite);
				writer.streamWriter.Flush();
				writer.streamWriter.Close();
				writer.fileStream.Close();
				list_FileWriters.Remove(writer);
			} else if (writer != null && writer.looper != 0 && writer.looper != oneFilePerTime) {
				writer.looper++;
				writer.streamWriter.WriteLine(bytesToWrite);
				writer.streamWriter.Flush();
			}
		}

		/// <summary>
		/// Decodes one queued frame by modifying the array it is given, which
		/// onProcessingDataThread passes as a fresh copy from ToArray. It expects the length at
		/// bytes 10–13 already in host order, the command code at bytes 14–15 in big-endian order,
		/// and the payload from byte 16 onward.
		/// </summary>
		private void onProcessingData(byte[] recvBuffer, List<float> breathingArray, List<float> heartBeatingArray) {
			Array.Reverse(recvBuffer, 14, 2);   //大小端
			Telrevex_message_tcp_func_e cmd = (Telrevex_message_tcp_func_e)BitConverter.ToUInt16(recvBuffer, 14);
			// The header length counts the 2-byte command too, so contentLen is the payload size:
			// a length field of 38 gives 36 payload bytes.
			int contentLen = BitConverter.ToInt32(recvBuffer, 10) - 2;
			// The first switch converts the payload to host order; the second dispatches on the
			// command.
			switch (cmd) {
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_RID_Version:
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Get_CylaVel_ID:
					break;
				default:
					// Each whole 4-byte word is reversed in place so 32-bit ints and floats can be
					// read directly: 36 payload bytes give 9 words, and any remainder under 4
					// bytes is left as is. The version and ID commands are excluded because their
					// payloads are read byte by byte.
					for (int i = 0; i < contentLen / sizeof(float); i++) {
						Array.Reverse(recvBuffer, 16 + i * 4, 4);   //大小端
					}
					break;
			}

			switch (cmd) {
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_RID_Version:
					//stm32 version   4 Bytes,   
					byte[] rid = new byte[4];
					// The four version bytes start at offset 17 and are shown as dotted decimal
					// numbers, so bytes 01 02 00 05 display as 1.2.0.5.
					Array.Copy(recvBuffer, 17, rid, 0, sizeof(int));
					var version = rid[0].ToString() + "." + rid[1].ToString() + "." + rid[2].ToString() + "." + rid[3].ToString();
					this.Invoke(new Action(() => {
						labelRidVersion.Text = version;
					}));
					// The same command is then sent back with a four-byte zero payload built by
					// getSendData.
					byte[] data_RidVersion = getSendData(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_RID_Version, null);
					onSendBuffer(data_RidVersion);
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Vital_Sign:
					// Vital-sign payload: consecutive 4-byte fields from offset 16, in order
					// breathing BPM and energy, heartbeat BPM and energy, distance, moving energy,
					// and an integer reliability at offset 40.
					int step = 4;
					int location = 4 * 4;
					float breathingBPM = BitConverter.ToSingle(recvBuffer, location);
					float breathingEnergy = BitConverter.ToSingle(recvBuffer, location + step);
					float heartBeatingBPM = BitConverter.ToSingle(recvBuffer, location + step * 2);
					float heartBeatingEnergy = BitConverter.ToSingle(recvBuffer, location + step * 3);
					float distance = BitConverter.ToSingle(recvBuffer, location + step * 4);
					float movingEnergy = BitConverter.ToSingle(recvBuffer, location + step * 5);
					float reliability = BitConverter.ToInt32(recvBuffer, location + step * 6);
					float bodyMoveEn = 0.0f;
					// The two body-movement fields are optional: a payload over 28 bytes has the
					// eighth field at offset 44, one over 32 bytes the ninth at 48, and shorter
					// payloads leave them at 0.
					if (contentLen > 28) {
						bodyMoveEn = BitConverter.ToSingle(recvBuffer, location + step * 7);
					}
					float bodyMoveRange = 0.0f;
					if (contentLen > 32) {
						bodyMoveRange = BitConverter.ToSingle(recvBuffer, location + step * 8);
					}
					if (bodyMoveEn > 100) {
						Console.WriteLine("{0}, {1}", bodyMoveEn, bodyMoveRange);
					}
					// Appending and then removing the oldest keeps each window at exactly
					// ARRAY_LEN values, so the chart scrolls by one point per frame.
					breathingArray.Add(breathingEnergy);
					breathingArray.RemoveAt(0);
					heartBeatingArray.Add(heartBeatingEnergy);
					heartBeatingArray.RemoveAt(0);

					float sumHeartBeatEnergy = 0.0f;
					// Sums the magnitudes of the newest 100 heart energies, which relies on the
					// window holding at least 100 values.
					for (int i = heartBeatingArray.Count-100; i < heartBeatingArray.Count; i++) {
						sumHeartBeatEnergy += Math.Abs(heartBeatingArray[i]);
					}

					bool saveFiles = false;
					string uuid = "";
					// Control values are read on the UI thread; since Invoke waits, saveFiles and
					// uuid are filled in before the test below.
					this.Invoke(new Action(() => {
						saveFiles = checkBoxSaveFiles.Checked;
						uuid = textBoxlbUUID2.Text;
					}));
					if (saveFiles == true && uuid != "") {
						SavingGroupingResultToFile(uuid, (int)breathingBPM, breathingEnergy,
						(int)heartBeatingBPM, heartBeatingEnergy, distance, movingEnergy, reliability, bodyMoveEn, bodyMoveRange);
					}

					this.Invoke(new Action(() => {
						textBoxMovingEnergy.Text = movingEnergy.ToString("0.0000");
						textBoxFftMovingEnergy.Text = sumHeartBeatEnergy.ToString("0.0000");
						// Reliability picks the colour band: 10 or less is red and hides both BPM
						// values as --, 11–30 is orange, above 30 green. A reliability of 25 shows
						// the numbers with orange chart borders.
						if (reliability <= 10) {
							chart1.Series[0].BorderColor = Color.Red;
							chart2.Series[0].BorderColor = Color.Red;
							labelBreathingBPM.Text = "--";
							labelBreathingEnergy.Text = breathingEnergy.ToString("0.0000");
							labelHeartBeatingBPM.Text = "--";
						} else if (reliability <= 30) {
							chart1.Series[0].BorderColor = Color.Orange;
							chart2.Series[0].BorderColor = Color.Orange;
							labelBreathingBPM.Text = breathingBPM.ToString("0");
							labelBreathingEnergy.Text = breathingEnergy.ToString("0.0000");
							labelHeartBeatingBPM.Text = heartBeatingBPM.ToString("0");
						} else {
							chart1.Series[0].BorderColor = Color.Green;
							chart2.Series[0].BorderColor = Color.Green;
							labelBreathingBPM.Text = breathingBPM.ToString("0");
							labelBreathingEnergy.Text = breathingEnergy.ToString("0.0000");
							labelHeartBeatingBPM.Text = heartBeatingBPM.ToString("0");
						}

						// Each frame redraws both charts from scratch with x as the window index,
						// matching the 0–ARRAY_LEN axis set in Form1_Load. The windows are changed
						// only on the processing thread and Invoke waits, so they stay still while
						// drawn.
						chart1.Series[0].Points.Clear();
						for (int i = 0; i < breathingArray.Count; i++) {
							chart1.Series[0].Points.AddXY(i, breathingArray[i]);
						}
						chart1.Invalidate();

						chart2.Series[0].Points.Clear();
						for (int i = 0; i < heartBeatingArray.Count; i++) {
							chart2.Series[0].Points.AddXY(i, heartBeatingArray[i]);
						}
						chart2.Invalidate();
					}));
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Set_Upload_Interval:   //ok
					checkSetValue(recvBuffer);
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Get_Upload_Interval:   //ok
					// The device reports the interval in 50 ms units: a raw 4 becomes 200 ms,
					// which falls in the under-500 band and selects index 3.
					uint interval = BitConverter.ToUInt32(recvBuffer, 16);
					interval = interval * 50;  //50毫秒
					this.Invoke(new Action(() => {
						if (interval < 50) {
							comboBoxUploadData.SelectedIndex = 0;
						} else if (interval < 100) {
							comboBoxUploadData.SelectedIndex = 1;
						} else if (interval < 200) {
							comboBoxUploadData.SelectedIndex = 2;
						} else if (interval < 500) {
							comboBoxUploadData.SelectedIndex = 3;
						} else if (interval < 1000) {
							comboBoxUploadData.SelectedIndex = 4;
						} else if (interval < 2000) {
							comboBoxUploadData.SelectedIndex = 5;
						} else if (interval >= 2000) {
							comboBoxUploadData.SelectedIndex = 6;
						}
					}));
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Set_Scan_Range:
					checkSetValue(recvBuffer);
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Get_Scan_Range:
					this.Invoke(new Action(() => {
						// As in checkSetValue, byte 16 holds the lowest byte after the word swap;
						// 0 and 1 pick the radio buttons and other values change nothing.
						if (recvBuffer[16] == 0) {
							radioButtonCloseScanRange.Checked = true;
						} else if (recvBuffer[16] == 1) {
							radioButtonOpenScanRange.Checked = true;
						}
					}));
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Start_Sample:
					// A threshold of exactly 0 means calibration failed; otherwise the value is
					// logged in dB with two decimals.
					float noise_thresh = BitConverter.ToSingle(recvBuffer, 16);
					if (noise_thresh == 0) {
						onAddHistory("Calibration Failed");
					} else {
						onAddHistory("Calibration Succeeded   Signal:" + noise_thresh.ToString("0.00") + " dB");
					}
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Upgrade_Start:
					// The upgrade status is read from header bytes 8–11, not the payload. 0
					// reports failure, and any other value sends the next chunk through
					// sendBinFile_WithoutStm32; lastUpgradeTime is stamped in both cases.
					var back = BitConverter.ToInt32(recvBuffer, 8);
					if (back == 0) {
						this.Invoke(new Action(() => {
							labelOtaProceed.Text = "Upgrade Failed!";
						}));
					} else {
						isStartUploading = true;
						// The chunk is sent when a serial port or TCP client exists, or otherwise
						// when the Bluetooth label reads Connected.
						if(serialPort!=null || SocketClient!=null) {
							sendBinFile_WithoutStm32(220);
						} else if(serialPort == null && SocketClient == null && labelBluetoothState.Text == "Connected") {
							sendBinFile_WithoutStm32(220);
						}
					}
					lastUpgradeTime = DateTime.Now;
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Upgrade_Data:
					var back2 = BitConverter.ToInt32(recvBuffer, 8);
					if (back2 == 0) {
						this.Invoke(new Action(() => {
							labelOtaProceed.Text = "Upgrade Failed!";
						}));
					} else {
						if (serialPort != null || SocketClient != null) {
							sendBinFile_WithoutStm32(220);
						} else if (serialPort == null && SocketClient == null && labelBluetoothState.Text == "Connected") {
							sendBinFile_WithoutStm32(220);
							Thread.Sleep(50);
						}
					}
					lastUpgradeTime = DateTime.Now;
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Upgrade_Finished:   //ok
					// The first 20 bytes of the finished frame are dumped to the console as hex.
					for (int i = 0; i < 20; i++) {
						Console.Write("{0:X2} ", recvBuffer[i]);
					}
					Console.WriteLine();
					var back_f = BitConverter.ToInt32(recvBuffer, 8);
					if (back_f == 0) {
						this.Invoke(new Action(() => {
							labelOtaProceed.Text = "Upgrade Failed!";
						}));
					} else {
						// Only on a Bluetooth-only link: a text command is written through lanBle
						// when its notify characteristic exists, and the user is told to
						// reconnect.
						if (serialPort == null && SocketClient == null && labelBluetoothState.Text == "Connected") {
							string strCmd = "cb,";
							byte[] byteCmd = Encoding.Default.GetBytes(strCmd);
							if(lanBle.NotifyCharacteristic != null) {
								Console.WriteLine(lanBle.Write(byteCmd));
							}
							// MessageBox.Show runs on the processing thread and blocks it until
							// dismissed, so queued frames wait meanwhile.
							MessageBox.Show("BLE reboot succeed, please click reconnect ble button");
						}
						this.Invoke(new Action(() => {
							labelOtaProceed.Text = "Upgrade Finished!";
						}));
					}
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Set_Breath_Stop_Alarm_Timer:   //ok
					checkSetValue(recvBuffer);
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Get_Breath_Stop_Alarm_Timer:   //ok
					this.Invoke(new Action(() => {
						// Only the exact values 5, 30, 60, 120 and 180 map to indexes 0–4; any
						// other value falls back to index 0 because val starts at 0.
						uint breathStopAlarmTimer = BitConverter.ToUInt32(recvBuffer, 16);
						uint val = 0;
						if (breathStopAlarmTimer == 5) {
							val = 0;
						} else if (breathStopAlarmTimer == 30) {
							val = 1;
						} else if (breathStopAlarmTimer == 60) {
							val = 2;
						} else if (breathStopAlarmTimer == 120) {
							val = 3;
						} else if (breathStopAlarmTimer == 180) {
							val = 4;
						}
						comboBoxGetNoBreathAlarmTime.SelectedIndex = (int)val;
					}));
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Breath_Stop_Alarming:
					onAddHistory("No\u00A0Breath\u00A0Alert");
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Set_Breath_Bpm_Low_Thresh:   //ok
					checkSetValue(recvBuffer);
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Get_Breath_Bpm_Low_Thresh:
					string getStr = BitConverter.ToUInt32(recvBuffer, 16).ToString();
					this.Invoke(new Action(() => {
						comboBoxGetBreathLowValue.Text = getStr;
					}));
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Breath_Bpm_Low_Alarmimg:  //ok
					onAddHistory("Low\u00A0Breath\u00A0Alert");
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Set_Breath_Bpm_High_Thresh:
					checkSetValue(recvBuffer);
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Get_Breath_Bpm_High_Thresh:
					string getStr2 = BitConverter.ToUInt32(recvBuffer, 16).ToString();
					this.Invoke(new Action(() => {
						comboBoxGetBreathHighValue.Text = getStr2;
					}));
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Breath_Bpm_High_Alarming:
					onAddHistory("High\u00A0Breath\u00A0Alert");
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Set_Breath_Bpm_Alarm_Timer:     //ok
					checkSetValue(recvBuffer);
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Get_Breath_Bpm_Alarm_Timer:
					this.Invoke(new Action(() => {
						// Unlike the stop-alarm timer above, values other than 5, 30 or 60 leave
						// the current selection unchanged.
						uint breathAbnormalTimer = BitConverter.ToUInt32(recvBuffer, 16);
						if (breathAbnormalTimer == 5) {
							comboBoxBreathAbnormal.SelectedIndex = 0;
						} else if (breathAbnormalTimer == 30) {
							comboBoxBreathAbnormal.SelectedIndex = 1;
						} else if (breathAbnormalTimer == 60) {
							comboBoxBreathAbnormal.SelectedIndex = 2;
						}
					}));
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Set_Heartbeat_Stop_Alarm_Timer:     //ok
					checkSetValue(recvBuffer);
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Get_Heartbeat_Stop_Alarm_Timer:
					this.Invoke(new Action(() => {  //ok
						uint stopHeartbeatTimer = BitConverter.ToUInt32(recvBuffer, 16);
						if (stopHeartbeatTimer == 5) {
							comboBoxGetHeartStopAlarmTime.SelectedIndex = 0;
						} else if (stopHeartbeatTimer == 30) {
							comboBoxGetHeartStopAlarmTime.SelectedIndex = 1;
						} else if (stopHeartbeatTimer == 60) {
							comboBoxGetHeartStopAlarmTime.SelectedIndex = 2;
						} else if (stopHeartbeatTimer == 120) {
							comboBoxGetHeartStopAlarmTime.SelectedIndex = 3;
						} else if (stopHeartbeatTimer == 180) {
							comboBoxGetHeartStopAlarmTime.SelectedIndex = 4;
						}
					}));
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Heartbeat_Stop_Alarming:
					onAddHistory("No Heart Alert");
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Set_Heartbeat_Bpm_Low_Thresh:
					checkSetValue(recvBuffer);
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Get_Heartbeat_Bpm_Low_Thresh:
					string heartbeatLowStr = BitConverter.ToUInt32(recvBuffer, 16).ToString();
					this.Invoke(new Action(() => {
						comboBoxGetHeartLowValue.Text = heartbeatLowStr;
					}));
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Heartbeat_Bpm_Low_Alarming:
					onAddHistory("Low Heart Alert");
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Set_Heartbeat_Bpm_High_Thresh:
					checkSetValue(recvBuffer);
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Get_Heartbeat_Bpm_High_Thresh:
					string heartbeatHighStr = BitConverter.ToUInt32(recvBuffer, 16).ToString();
					this.Invoke(new Action(() => {
						comboBoxGetHeartHighValue.Text = heartbeatHighStr;
					}));
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Heartbeat_Bpm_High_Alarming:
					onAddHistory("High Heart Alert");
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Set_Heartbeat_Bpm_Alarm_Timer:
					checkSetValue(recvBuffer);
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Get_Heartbeat_Bpm_Alarm_Timer:
					this.Invoke(new Action(() => {
						uint heartbeatAbnormalTimer = BitConverter.ToUInt32(recvBuffer, 16);
						if (heartbeatAbnormalTimer == 5) {
							comboBoxHeartRateAbnormal.SelectedIndex = 0;
						} else if (heartbeatAbnormalTimer == 30) {
							comboBoxHeartRateAbnormal.SelectedIndex = 1;
						} else if (heartbeatAbnormalTimer == 60) {
							comboBoxHeartRateAbnormal.SelectedIndex = 2;
						}
					}));
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Set_Target_Missed_Alarm_Timer:  //ok
					checkSetValue(recvBuffer);
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Get_Target_Missed_Alarm_Timer:  //ok
					this.Invoke(new Action(() => {
						uint BedExitTimer = BitConverter.ToUInt32(recvBuffer, 16);
						if (BedExitTimer == 5) {
							comboBoxGetBedExitTime.SelectedIndex = 0;
						} else if (BedExitTimer == 30) {
							comboBoxGetBedExitTime.SelectedIndex = 1;
						} else if (BedExitTimer == 60) {
							comboBoxGetBedExitTime.SelectedIndex = 2;
						} else if (BedExitTimer == 120) {
							comboBoxGetBedExitTime.SelectedIndex = 3;
						} else if (BedExitTimer == 180) {
							comboBoxGetBedExitTime.SelectedIndex = 4;
						}
					}));
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Target_Missed_Alarming:    //ok
					onAddHistory("Bed Exit Alert");
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Set_Target_Not_Move_Alarm_Timer:    //ok
					checkSetValue(recvBuffer);
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Get_Target_Not_Move_Alarm_Timer:   //ok
					this.Invoke(new Action(() => {
						uint NoMoveAlarmTimer = BitConverter.ToUInt32(recvBuffer, 16);
						// The exact values 0, 1800, 3600, 7200 and 10800 select indexes 0–4; any
						// other value leaves the selection as it was.
						if (NoMoveAlarmTimer == 0) {
							comboBoxGetNoMoveAlarmTime.SelectedIndex = 0;
						} else if (NoMoveAlarmTimer == 1800) {
							comboBoxGetNoMoveAlarmTime.SelectedIndex = 1;
						} else if (NoMoveAlarmTimer == 3600) {
							comboBoxGetNoMoveAlarmTime.SelectedIndex = 2;
						} else if (NoMoveAlarmTimer == 7200) {
							comboBoxGetNoMoveAlarmTime.SelectedIndex = 3;
						} else if (NoMoveAlarmTimer == 10800) {
							comboBoxGetNoMoveAlarmTime.SelectedIndex = 4;
						}
					}));
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Target_Not_Move_Alarming:
					onAddHistory("No-Turn-Over Alert");
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Set_Target_Move_Alarm_Timer:  //ok
					checkSetValue(recvBuffer);
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Get_Target_Move_Alarm_Timer:  //ok
					this.Invoke(new Action(() => {
						uint targetTooActiveTimer = BitConverter.ToUInt32(recvBuffer, 16);
						if (targetTooActiveTimer == 0) {
							comboBoxGetTurnOverTime.SelectedIndex = 0;
						} else if (targetTooActiveTimer == 1800) {
							comboBoxGetTurnOverTime.SelectedIndex = 1;
						} else if (targetTooActiveTimer == 3600) {
							comboBoxGetTurnOverTime.SelectedIndex = 2;
						} else if (targetTooActiveTimer == 7200) {
							comboBoxGetTurnOverTime.SelectedIndex = 3;
						} else if (targetTooActiveTimer == 10800) {
							comboBoxGetTurnOverTime.SelectedIndex = 4;
						}
					}));
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Target_Move_Alarming:
					// The alert is logged only when the first payload byte is 0.
					if (recvBuffer[16] == 0) {
						onAddHistory("Turn-Over Alert");
					}
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Set_Sleep_Body_Movement:   //ok
					checkSetValue(recvBuffer);
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Get_Sleep_Body_Movement:   //ok
					this.Invoke(new Action(() => {
						float body_move_thrsh = BitConverter.ToSingle(recvBuffer, 16);
						textBoxGetBodyMoveThrsh.Text = body_move_thrsh.ToString("0.00");
					}));
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Sleep_Body_Movement:    //ok
					float val = BitConverter.ToSingle(recvBuffer, 16);
					this.Invoke(new Action(() => {
						textBoxBodyMoveVal.Text = val.ToString("0.00");
					}));
					var str = "Move:+" + val.ToString("0.00");
					onAddHistory(str);
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Get_CylaVel_ID:
					var bUUID = new byte[20];
					// Copies at most 20 bytes, never more than the payload or the bytes left in
					// the frame, and never a negative count: a contentLen of 12 copies 12 bytes
					// and leaves the rest zero. This payload was not word-swapped, so the bytes
					// are in wire order.
					int uuidLen = Math.Max(0, Math.Min(contentLen, Math.Min(bUUID.Length, recvBuffer.Length - 16)));
					Array.Copy(recvBuffer, 16, bUUID, 0, uuidLen);
					this.Invoke(new Action(() => {
						textBoxlbUUID2.Text = System.Text.Encoding.UTF8.GetString(bUUID);
					}));
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Get_Reflection_SNR:
					// Signal is at offset 16 and noise at 20; both become dB as 10·log10, and the
					// SNR is their difference. Signal 1000 and noise 10 give 30 dB, 10 dB and an
					// SNR of 20, while an energy of 0 gives negative infinity.
					var noise_energy = BitConverter.ToSingle(recvBuffer, 20);
					var signal_energy = BitConverter.ToSingle(recvBuffer, 16);
					double signal_d = 10 * Math.Log10(signal_energy);
					double noise_d = 10 * Math.Log10(noise_energy);
					this.Invoke(new Action(() => {
						labelReflectionSignal.Text = signal_d.ToString("0.00");
						labelReflectionNoise.Text = noise_d.ToString("0.00");
						labelReflectionSNR.Text = (signal_d - noise_d).ToString("0.00");
					}));
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Reset_Algorithm:
					onAddHistory("Reset algorithm succeed");
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Set_In_Bed_Signal_Thresh:
					// Unlike checkSetValue, this tests the whole 32-bit word: 0 is failure and
					// every other value is success.
					if (BitConverter.ToInt32(recvBuffer, 16) == 0) {
						onAddHistory("Set in bed thresh failed");
					} else {
						onAddHistory("Set in bed thresh succeed");
					}
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Get_In_Bed_Signal_Thresh:
					float in_bed_thrsh = BitConverter.ToSingle(recvBuffer, 16);
					this.Invoke(new Action(() => {
						textBoxInbedThresh.Text = in_bed_thrsh.ToString("0.00");
					}));
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Reboot_CylaVel:
					onAddHistory("Reboot cylavel wavve succeed");
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Get_Internal_Data:
					var location2 = 4 * 4;
					// Reads 128 16-bit values starting at offset 16, so the frame needs at least
					// 256 payload bytes.
					int internalLen = 128;
					List<Int16> list = new List<Int16>();
					for (int i = 0; i < internalLen; i++) {
						int internalStep = location2 + i * sizeof(Int16);
						Int16 val_dc = BitConverter.ToInt16(recvBuffer, internalStep);
						list.Add(val_dc);
					}
					string internalUuid = "";
					this.Invoke(new Action(() => {
						// The sample counter is parsed from its label and incremented on the UI
						// thread, and the UUID is read in the same call.
						int sample_fft_cnt = int.Parse(label_Sample_Cnt.Text);
						sample_fft_cnt++;
						label_Sample_Cnt.Text = sample_fft_cnt.ToString();
						internalUuid = textBoxlbUUID2.Text;
					}));
					SavingGroupingInternalToFile(internalUuid, 0, 0,
							0, 0, 0, 0, 0, list);
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Sleep_Fall_Sleep:
					onAddHistory("Fall sleep");
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Sleep_Wake_Up:
					// The payload is divided by 3600 and shown with two decimals as hours: 27000
					// becomes 7.50.
					var sleepTime = BitConverter.ToInt32(recvBuffer, 16) / 3600.0f;
					var concat = "\r\nTotal sleep time: " + sleepTime.ToString("0.00") + "hour.";
					onAddHistory("Wake up " + concat);
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Runtime_Body_Move:
					float runtimeMoveEn = BitConverter.ToSingle(recvBuffer, 16);
					this.Invoke(new Action(() => {
						textBoxDynamicBodyMoveEn.Text = runtimeMoveEn.ToString("0.0");
					}));
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_WiFi_Signal:
					int wifiRssi = BitConverter.ToInt32(recvBuffer, 16);
					this.Invoke(new Action(() => {
						textBoxWiFiRssi.Text = wifiRssi.ToString();
					}));
					break;
				case Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Transparent_Zigbee:
					break;
			}
		}

		private void Form1_Load(object sender, EventArgs e) {
			// Restores the saved Bluetooth and network settings into their controls before the
			// rest of the form is set up.
			comboBoxScanWifi.Text = Properties.Settings.Default.BleWiFiSSID;
			textBoxWiFiSecret.Text = Properties.Settings.Default.BleWiFiPassword;
			comboBoxIp.Text = Properties.Settings.Default.BleServerIP;
			textBoxBluetoothSetServerPort.Text = Properties.Settings.Default.BleServerPort;
			textBoxStaticIp.Text = Properties.Settings.Default.BleStaticIP;
			textBoxStaticGateway.Text = Properties.Settings.Default.BleStaticGateway;
			textBoxStaticMask.Text = Properties.Settings.Default.BleStaticMask;
			textBoxStaticDns1.Text = Properties.Settings.Default.BleStaticDns1;
			textBoxStaticDns2.Text = Properties.Settings.Default.BleStaticDns2;


			string[] ports = SerialPort.GetPortNames();
			foreach (string port in ports) {
				comboBoxSerialPort.Items.Add(port);
			}
			chart1.ChartAreas[0].AxisX.Minimum = 0;    //设置X轴最小值
			// Both charts span 0 to ARRAY_LEN on X, the same length as the rolling windows.
			chart1.ChartAreas[0].AxisX.Maximum = ARRAY_LEN;    //设置X轴最大值
			chart2.ChartAreas[0].AxisX.Minimum = 0;    //设置X轴最小值
			chart2.ChartAreas[0].AxisX.Maximum = ARRAY_LEN;    //设置X轴最大值

			// Must exist before the first vital-sign frame is saved, because
			// SavingGroupingResultToFile searches it and adds to it.
			list_FileWriters = new List<LA3_FileWriter>();

			lanBle = new LanBle();
			lanBle.OnScanUpdate += Lb_OnScanUpdate;

			// The Bluetooth path keeps its own zero-filled windows of the same length, separate
			// from the TCP processing thread's.
			breathingArray_BLE = new List<float>(ARRAY_LEN);
			heartBeatingArray_BLE = new List<float>(ARRAY_LEN);
			for (int i = 0; i < ARRAY_LEN; i++) {
				breathingArray_BLE.Add(0);
				heartBeatingArray_BLE.Add(0);
			}

			comboBoxIp.Items.Clear();
			// The server IP combo box is refilled with this machine's IPv4 adapter addresses.
			var ips = GetLocalAdapterIPv4Addrs();
			foreach(var ip in ips) {
				comboBoxIp.Items.Add(ip.ToString());
			}
		}

		/// <summary>
		/// Builds an outgoing frame: 14-byte header, 2-byte command in big-endian order, then the
		/// payload. The length at bytes 10–13 is the payload plus 2, written big-endian, so a
		/// 4-byte payload gives 00 00 00 06 and a 20-byte frame.
		/// </summary>
		private byte[] getSendData(Telrevex_message_tcp_func_e func, byte[] data) {
			List<byte> lists = new List<byte>();
			byte[] cmd = BitConverter.GetBytes((Int16)func);
			Array.Reverse(cmd);
			// A fresh copy of the header template is made per call, so writing the length into it
			// can't affect later frames.
			byte[] header = new byte[14] {
				0x13, 0x01, 0x01, 0x01, 0x9B, 0x00, 0x00, 0x00,
				0x10, 0x27, 0x06, 0x00, 0x00, 0x00 };
			byte[] payloadLen = new byte[4];
			// With no data, four zero bytes are sent as the payload.
			if (data == null) {
				var len = BitConverter.GetBytes(payloadLen.Length + 2);
				Array.Reverse(len);
				len.CopyTo(header, 10);
				lists.AddRange(header);
				lists.AddRange(cmd);
				lists.AddRange(payloadLen);
			} else {
				if(func != Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Upgrade_Data) {
					// Other payloads are reversed in place, which changes the caller's array and
					// turns a single little-endian value into big-endian order; upgrade data goes
					// out unchanged.
					Array.Reverse(data);
				}
				var len = BitConverter.GetBytes(data.Length + 2);
				Array.Reverse(len);
				len.CopyTo(header, 10);
				lists.AddRange(header);
				lists.AddRange(cmd);
				lists.AddRange(data);
			}
			return lists.ToArray();
		}

		/// <summary>
		/// Sends on every open link: the serial port and the TCP client both receive the frame when
		/// both exist, and each send is hex-dumped to the console.
		/// </summary>
		private void onSendBuffer(byte[] sendBuffer) {
			if (serialPort != null) {
				// 下行数据
				serialPort.Write(sendBuffer, 0, sendBuffer.Length);
				for (int i = 0; i < sendBuffer.Length; i++) {
					Console.Write("{0:X2} ", sendBuffer[i]);
				}
				Console.WriteLine();
			}
			if (SocketClient != null) {
				SocketClient.Send(sendBuffer);
				for (int i = 0; i < sendBuffer.Length; i++) {
					Console.Write("{0:X2} ", sendBuffer[i]);
				}
				Console.WriteLine();
			}
			// Bluetooth is used only when neither serial nor TCP is present and the Bluetooth
			// state label reads Connected.
			if (serialPort == null && SocketClient == null && labelBluetoothState.Text == "Connected") {
				Console.WriteLine(lanBle.Write(sendBuffer));
			}
		}

		/// <summary>
		/// Clears only the on-screen log; nothing written to files is touched.
		/// </summary>
		private void buttonClearHistory_Click(object sender, EventArgs e) {
			textBoxAlarmingHistory.Clear();
		}
	}
}
