/*
 * Lets the form read and write a device's alarm timers and heart and breath thresholds, and runs a
 * firmware-style upload of a chosen .bin file. Each Set handler parses a textbox into a 4-byte
 * value, and each Get handler sends only a function code; both build a message with getSendData
 * and pass it to onSendBuffer. For the upload, the file bytes are kept in
 * g_File_Buffer_WithoutSTM32 and copied into g_BinBuffer_WithoutSTM32, which is used up as it is
 * sent. The start button refills that buffer, announces the total length over the first available
 * link and starts a watchdog thread. Each call to sendBinFile_WithoutStm32 then sends the next
 * frame, and a call on an empty buffer sends the finish message. The watchdog and the sender share
 * isStartUploading and lastUpgradeTime. LA3_FileWriter is a small holder for an open file, its
 * writer and a uuid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MetroFramework.Forms;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;
using System.IO.Ports;
using System.Data;
using System.Windows.Forms.DataVisualization.Charting;
using Microsoft.VisualBasic.ApplicationServices;
using System.Runtime.CompilerServices;
using static System.Net.WebRequestMethods;
using System.Net.Sockets;
using System.Net;
using ManagedNativeWifi;
using System.Numerics;
using System.IO;

namespace PrineVan
{
    public partial class Form1 : MetroForm
    {
        static readonly int ARRAY_LEN = 512;

        private void buttonSetTargetMissedTimer_Click(object sender, EventArgs e)
        {
            byte[] sendBuffer;
            // The textbox value is sent as a 4-byte unsigned int, big-endian (getSendData reverses
            // it), for example 30 becomes 00 00 00 1E. Empty text, negative numbers or values above
            // 4294967295 throw before anything is sent.
            sendBuffer = getSendData(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Set_Target_Missed_Alarm_Timer, BitConverter.GetBytes(UInt32.Parse(textBoxTargetMissedTimer.Text)));
            onSendBuffer(sendBuffer);
        }

        private void buttonGetTargetMissedTimer_Click(object sender, EventArgs e)
        {
            byte[] sendBuffer;
            // Get requests pass null as the payload, so no value is attached to the function code.
            sendBuffer = getSendData(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Get_Target_Missed_Alarm_Timer, null);
            onSendBuffer(sendBuffer);
        }

        private void buttonSetTargetNotMoveTimer_Click(object sender, EventArgs e)
        {
            byte[] sendBuffer;
            sendBuffer = getSendData(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Set_Target_Not_Move_Alarm_Timer, BitConverter.GetBytes(UInt32.Parse(textBoxTargetNotMoveTimer.Text)));
            onSendBuffer(sendBuffer);
        }

        private void buttonGetTargetNotMoveTimer_Click(object sender, EventArgs e)
        {
            byte[] sendBuffer;
            sendBuffer = getSendData(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Get_Target_Not_Move_Alarm_Timer, null);
            onSendBuffer(sendBuffer);
        }

        private void buttonSetTargetMoveTimer_Click(object sender, EventArgs e)
        {
            // Only 0 and 1 get through. A larger value, such as 5, returns without sending
            // anything or showing a message. Text that is not a non-negative integer throws here,
            // before the check runs.
            if (UInt32.Parse(textBoxTargetMoveTimer.Text) > 1)
            {
                return;
            }
            byte[] sendBuffer;
            // The text is parsed a second time, so the value sent is the one that was just
            // checked.
            sendBuffer = getSendData(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Set_Target_Move_Alarm_Timer, BitConverter.GetBytes(UInt32.Parse(textBoxTargetMoveTimer.Text)));
            onSendBuffer(sendBuffer);
        }

        private void buttonGetTargetMoveTimer_Click(object sender, EventArgs e)
        {
            byte[] sendBuffer;
            sendBuffer = getSendData(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Get_Target_Move_Alarm_Timer, null);
            onSendBuffer(sendBuffer);
        }

        /// <summary>
        /// Cancelling the dialog changes nothing. A successful pick replaces both buffers with the
        /// new file's bytes and enables the upload button, so an upload can only begin once a file
        /// is loaded.
        /// </summary>
        private void btnSelectFile_WithOutStm32_Click(object sender, EventArgs e)
        {
            OpenFileDialog openFileDialog1 = new OpenFileDialog();
            //设置对话框的标题
            openFileDialog1.Title = "Choose File";
            //设置对话框能打开的文件类型为bin文件
            openFileDialog1.Filter = "文本文件(*.bin)|*.bin|所有文件(*.*)|*.*";
            //设置对话框文件类型过滤器默认选项索引值
            openFileDialog1.FilterIndex = 1;
            //是否回复目录
            openFileDialog1.RestoreDirectory = true;
            //设置对话框中的选项框为单选
            openFileDialog1.Multiselect = false;
            if (openFileDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                //获得默认打开文件的完整路径
                string selectedFileName = openFileDialog1.FileName;
                //显示默认打开文件的文件名
                labelBinFile_WithOutStm32.Text = selectedFileName.Substring(selectedFileName.LastIndexOf("\\") + 1);
                //打开该BIN文件
                FileStream fileStream = new FileStream(selectedFileName, System.IO.FileMode.Open, FileAccess.Read);
                BinaryReader reader = new BinaryReader(fileStream);
                //清空bin数组
                g_BinBuffer_WithoutSTM32 = new List<byte>();
                //逐字节读取文件内容，并保存到bin数组
                for (int i = 0; i < fileStream.Length; i++)
                {
                    // The file is read one byte at a time, once for each byte that
                    // fileStream.Length reports. A 1000-byte file takes 1000 ReadByte calls.
                    g_BinBuffer_WithoutSTM32.Add(reader.ReadByte());
                }
                // Closing the BinaryReader also closes the FileStream beneath it.
                reader.Close();

                // This list is the master copy of the file and is never consumed.
                // g_BinBuffer_WithoutSTM32 is emptied as frames go out, so each new start copies
                // the master back into it.
                g_File_Buffer_WithoutSTM32 = new List<byte>();

                //把bin数据放入g_File_Buffer_WithoutSTM32
                for (int i = 0; i < g_BinBuffer_WithoutSTM32.Count; i++)
                {
                    g_File_Buffer_WithoutSTM32.Add(g_BinBuffer_WithoutSTM32[i]);
                }
                // The upload button is enabled only here, after a file has been loaded into both
                // lists.
                btnOTAUploadingBin_WithOutStm32.Enabled = true;
            }
        }

        /// <summary>
        /// Sends Upgrade_Start over one link, picked in order: serial port, then socket, then
        /// Bluetooth. Each branch first restores the working buffer from the master copy, so a
        /// restart after a failure or a finished upload begins again at the first byte.
        /// </summary>
        private void btnOTAUploadingBin_WithOutStm32_Click(object sender, EventArgs e)
        {
            //文件转换成字节，并对文件已升级字节数清零
            if (serialPort != null)
            {
                // When serialPort is set but closed, the else-if chain ends here. The socket and
                // Bluetooth links are not tried and nothing is sent, yet the watchdog below still
                // starts.
                if (serialPort.IsOpen == true)//发送升级开始命令
                {
                    // Clearing before refilling keeps any bytes left from an interrupted upload
                    // from being sent ahead of the file's start.
                    g_BinBuffer_WithoutSTM32.Clear();
                    for (int i = 0; i < g_File_Buffer_WithoutSTM32.Count; i++)
                    {
                        g_BinBuffer_WithoutSTM32.Add(g_File_Buffer_WithoutSTM32[i]);
                    }
                    //将升级文件的长度转换为字节

                    byte[] lengthBytes = BitConverter.GetBytes(g_BinBuffer_WithoutSTM32.Count);
                    byte[] sendBuffer;
                    // The payload is the file length as a 4-byte int in machine byte order. On a
                    // little-endian PC, 70000 bytes (0x00011170) becomes 70 11 01 00.
                    sendBuffer = getSendData(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Upgrade_Start, lengthBytes);
                    onSendBuffer(sendBuffer);
                }
            }
            else if (SocketClient != null)
            {
                g_BinBuffer_WithoutSTM32.Clear();
                for (int i = 0; i < g_File_Buffer_WithoutSTM32.Count; i++)
                {
                    g_BinBuffer_WithoutSTM32.Add(g_File_Buffer_WithoutSTM32[i]);
                }
                //将升级文件的长度转换为字节

                byte[] lengthBytes = BitConverter.GetBytes(g_BinBuffer_WithoutSTM32.Count);
                byte[] sendBuffer;
                sendBuffer = getSendData(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Upgrade_Start, lengthBytes);
                onSendBuffer(sendBuffer);
            }
            else if (serialPort == null && SocketClient == null && labelBluetoothState.Text == "Connected")
            {
                // Bluetooth is chosen only when neither serialPort nor SocketClient exists and the
                // state label reads exactly "Connected". A text command goes over BLE before the
                // length message.
                String command = "tr,";
                byte[] bArray = System.Text.Encoding.Default.GetBytes(command);
                if (lanBle.NotifyCharacteristic != null)
                {
                    // The command is written only when NotifyCharacteristic is set, and the result
                    // of Write is printed to the console. Upload_Start below is sent either way.
                    Console.WriteLine(lanBle.Write(bArray));
                }
                // This sleep runs on the UI thread, so the form is frozen for half a second
                // between the BLE command and Upgrade_Start.
                Thread.Sleep(500);
                g_BinBuffer_WithoutSTM32.Clear();
                for (int i = 0; i < g_File_Buffer_WithoutSTM32.Count; i++)
                {
                    g_BinBuffer_WithoutSTM32.Add(g_File_Buffer_WithoutSTM32[i]);
                }
                //将升级文件的长度转换为字节

                byte[] lengthBytes = BitConverter.GetBytes(g_BinBuffer_WithoutSTM32.Count);
                byte[] sendBuffer;
                sendBuffer = getSendData(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Upgrade_Start, lengthBytes);
                onSendBuffer(sendBuffer);
            }

            // One watchdog serves all clicks until it ends; it runs in the background, so one that
            // waits for an upload that never starts does not keep the program alive after closing.
            if (uploadWatchdog == null || !uploadWatchdog.IsAlive)
            {
                // The watchdog must be running before isStartUploading becomes true. Otherwise the
                // first loop would miss the start, and no timeout would be enforced for this
                // upload.
                uploadWatchdog = new Thread(new ThreadStart(sendTimeOutThread));
                uploadWatchdog.IsBackground = true;
                uploadWatchdog.Start();
            }
        }




        /// <summary>
        /// Upload watchdog. It first waits until isStartUploading turns true, then fails the upload
        /// if lastUpgradeTime goes more than five seconds without being refreshed. If the upload
        /// never starts, the first loop never exits and the thread waits until the program ends.
        /// </summary>
        void sendTimeOutThread()
        {
            // Polls every 100 ms. A start is noticed at most about one poll after isStartUploading
            // is set.
            while (true)
            {
                if (isStartUploading == true)
                {
                    break;
                }
                Thread.Sleep(100);
            }
            while (true)
            {
                // A normal end exits here: sendBinFile_WithoutStm32 clears the flag when it finds
                // the buffer empty.
                if (isStartUploading == false)
                {
                    break;
                }
                // Example: lastUpgradeTime is refreshed at t = 0 and nothing refreshes it again.
                // The check at about t = 5.1 s sees more than 5 seconds pass and fails the upload,
                // give or take one 100 ms poll.
                if ((DateTime.Now - lastUpgradeTime).TotalSeconds > 5)
                {
                    // The label and button belong to the UI thread, so this background thread must
                    // use Invoke. The call blocks until the UI thread has run the update.
                    Invoke(new Action(() => 
                    {
                        lbUploadingProgress_WithoutStm32.Text = "Upgrade failed, click start button";
                        btnOTAUploadingBin_WithOutStm32.Enabled = true;
                    }));
                    // The flag is cleared after the UI shows the failure. The next click on the
                    // re-enabled button can then start a new watchdog cycle.
                    isStartUploading = false;
                    break;
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Each call sends one Upgrade_Data frame: the next sizePerFrame bytes from the front of
        /// the working buffer, or fewer for the last frame, followed by the CRC of those bytes.
        /// Those bytes are then removed. Example with 1000 bytes and sizePerFrame 256: the first
        /// four calls send 256, 256, 256 and 232 data bytes. The fifth call sends Upgrade_Finished.
        /// </summary>
        private void sendBinFile_WithoutStm32(int sizePerFrame)
        {
            // A buffer of exactly sizePerFrame bytes takes this branch. It leaves the buffer
            // empty, so the finish message waits for the next call.
            if (g_BinBuffer_WithoutSTM32.Count >= sizePerFrame)
            {
                List<byte> Packet_List = new List<byte>();
                byte[] buffer = new byte[sizePerFrame];
                //将前sizePerFrame个字节放入缓存
                for (int i = 0; i < sizePerFrame; i++)
                {
                    // Bytes are read from index 0 because earlier frames were removed from the
                    // front. Index 0 is always the next unsent byte.
                    buffer[i] = g_BinBuffer_WithoutSTM32[i];
                }

                //将前sizePerFrame个字节写入传输包中
                Packet_List.AddRange(buffer);
                //求出CRC校验码
                byte[] CRC1 = BitConverter.GetBytes(CRC_Modbus16.CRC_GetModbus16(buffer, sizePerFrame));
                //将两个CRC字节写入包中
                Packet_List.AddRange(CRC1);


                //将前sizePerFrame个字节从bin列表中删除
                g_BinBuffer_WithoutSTM32.RemoveRange(0, sizePerFrame);

                byte[] sendBuffer;
                // The payload is the data bytes followed by the CRC bytes, which BitConverter
                // writes in machine byte order.
                sendBuffer = getSendData(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Upgrade_Data, Packet_List.ToArray());
                onSendBuffer(sendBuffer);

            }
            else if ((g_BinBuffer_WithoutSTM32.Count < sizePerFrame) && (g_BinBuffer_WithoutSTM32.Count > 0))   //剩余的不满sizePerFrame个
            {
                // This short last frame is built the same way, sized to the bytes that remain.
                List<byte> Packet_List = new List<byte>();
                byte[] buffer = new byte[g_BinBuffer_WithoutSTM32.Count];
                //将剩下的字节放入缓存
                for (int i = 0; i < g_BinBuffer_WithoutSTM32.Count; i++)
                {
                    buffer[i] = g_BinBuffer_WithoutSTM32[i];
                }

                //将余下的字节写入传输包中
                Packet_List.AddRange(buffer);

                //求出CRC校验码
                byte[] CRC = BitConverter.GetBytes(CRC_Modbus16.CRC_GetModbus16(buffer, g_BinBuffer_WithoutSTM32.Count));
                //将两个CRC字节写入包中
                Packet_List.AddRange(CRC);


                //将余下的字节从bin列表中删除
                g_BinBuffer_WithoutSTM32.RemoveRange(0, g_BinBuffer_WithoutSTM32.Count);

                byte[] sendBuffer;
                sendBuffer = getSendData(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Upgrade_Data, Packet_List.ToArray());
                onSendBuffer(sendBuffer);

            }
            else if (g_BinBuffer_WithoutSTM32.Count == 0)    //g_BinBuffer已经为空
            {
                // Clearing the flag before sending Finished lets the watchdog's second loop exit
                // normally instead of timing out. Each later call with an empty buffer sends
                // Finished again.
                isStartUploading = false;
                // The four payload bytes are all left at zero.
                byte[] crc = new byte[4];
                byte[] sendBuffer;
                sendBuffer = getSendData(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Upgrade_Finished, crc);
                onSendBuffer(sendBuffer);
            }
            // The label shows the bytes still left to send, not the bytes sent. After the last
            // frame and after Finished, it reads "0 bytes".
            Invoke(new Action(() =>
            {
                lbUploadingProgress_WithoutStm32.Text = g_BinBuffer_WithoutSTM32.Count.ToString() + " bytes";
            }));
            
        }

        /// <summary>
        /// This and the Set/Get pairs that follow work like the target timer handlers. Each pair
        /// differs only in its function code and the textbox it parses, and has the same parse
        /// rules and exceptions.
        /// </summary>
        private void buttonSetBreathStopTimer_Click(object sender, EventArgs e)
        {
            byte[] sendBuffer;
            sendBuffer = getSendData(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Set_Breath_Stop_Alarm_Timer, BitConverter.GetBytes(UInt32.Parse(textBoxBreathStopTimer.Text)));
            onSendBuffer(sendBuffer);
        }

        private void buttonGetBreathStopTimer_Click(object sender, EventArgs e)
        {
            byte[] sendBuffer;
            sendBuffer = getSendData(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Get_Breath_Stop_Alarm_Timer, null);
            onSendBuffer(sendBuffer);
        }

        private void buttonSetBreathBpmTimer_Click(object sender, EventArgs e)
        {
            byte[] sendBuffer;
            sendBuffer = getSendData(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Set_Breath_Bpm_Alarm_Timer, BitConverter.GetBytes(UInt32.Parse(textBoxBreathBpmTimer.Text)));
            onSendBuffer(sendBuffer);
        }

        private void buttonGetBreathBpmTimer_Click(object sender, EventArgs e)
        {
            byte[] sendBuffer;
            sendBuffer = getSendData(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Get_Breath_Bpm_Alarm_Timer, null);
            onSendBuffer(sendBuffer);
        }

        private void buttonSetBreathBpmLow_Click(object sender, EventArgs e)
        {
            byte[] sendBuffer;
            sendBuffer = getSendData(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Set_Breath_Bpm_Low_Thresh, BitConverter.GetBytes(UInt32.Parse(textBoxBreathBpmLow.Text)));
            onSendBuffer(sendBuffer);
        }

        private void buttonGetBreathBpmLow_Click(object sender, EventArgs e)
        {
            byte[] sendBuffer;
            sendBuffer = getSendData(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Get_Breath_Bpm_Low_Thresh, null);
            onSendBuffer(sendBuffer);
        }

        private void buttonSetBreathBpmHigh_Click(object sender, EventArgs e)
        {
            byte[] sendBuffer;
            sendBuffer = getSendData(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Set_Breath_Bpm_High_Thresh, BitConverter.GetBytes(UInt32.Parse(textBoxBreathBpmHigh.Text)));
            onSendBuffer(sendBuffer);
        }

        private void buttonGetBreathBpmHigh_Click(object sender, EventArgs e)
        {
            byte[] sendBuffer;
            sendBuffer = getSendData(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Get_Breath_Bpm_High_Thresh, null);
            onSendBuffer(sendBuffer);
        }

        private void buttonSetHeartBeatStopTimer_Click(object sender, EventArgs e)
        {
            byte[] sendBuffer;
            sendBuffer = getSendData(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Set_Heartbeat_Stop_Alarm_Timer, BitConverter.GetBytes(UInt32.Parse(textBoxHeartBeatStopTimer.Text)));
            onSendBuffer(sendBuffer);
        }

        private void buttonGetHeartBeatStopTimer_Click(object sender, EventArgs e)
        {
            byte[] sendBuffer;
            sendBuffer = getSendData(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Get_Heartbeat_Stop_Alarm_Timer, null);
            onSendBuffer(sendBuffer);
        }

        private void buttonSetHeartBeatBpmTimer_Click(object sender, EventArgs e)
        {
            byte[] sendBuffer;
            sendBuffer = getSendData(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Set_Heartbeat_Bpm_Alarm_Timer, BitConverter.GetBytes(UInt32.Parse(textBoxHeartBeatBpmTimer.Text)));
            onSendBuffer(sendBuffer);
        }

        private void buttonGetHeartBeatBpmTimer_Click(object sender, EventArgs e)
        {
            byte[] sendBuffer;
            sendBuffer = getSendData(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Get_Heartbeat_Bpm_Alarm_Timer, null);
            onSendBuffer(sendBuffer);
        }

        private void buttonSetHeartBeatBpmLow_Click(object sender, EventArgs e)
        {
            byte[] sendBuffer;
            sendBuffer = getSendData(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Set_Heartbeat_Bpm_Low_Thresh, BitConverter.GetBytes(UInt32.Parse(textBoxHeartBeatBpmLow.Text)));
            onSendBuffer(sendBuffer);
        }

        private void buttonGetHeartBeatBpmLow_Click(object sender, EventArgs e)
        {
            byte[] sendBuffer;
            sendBuffer = getSendData(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Get_Heartbeat_Bpm_Low_Thresh, null);
            onSendBuffer(sendBuffer);
        }

        private void buttonSetHeartBeatBpmHigh_Click(object sender, EventArgs e)
        {
            byte[] sendBuffer;
            sendBuffer = getSendData(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Set_Heartbeat_Bpm_High_Thresh, BitConverter.GetBytes(UInt32.Parse(textBoxHeartBeatBpmHigh.Text)));
            onSendBuffer(sendBuffer);
        }

        private void buttonGetHeartBeatBpmHigh_Click(object sender, EventArgs e)
        {
            byte[] sendBuffer;
            sendBuffer = getSendData(Telrevex_message_tcp_func_e.Telrevex_Msg_Tcp_Fuc_Get_Heartbeat_Bpm_High_Thresh, null);
            onSendBuffer(sendBuffer);
        }

        /// <summary>
        /// MouseHover fires once the pointer has rested on the label for the system hover time, so
        /// the help text appears after a short delay. MouseLeave hides it again. Each pair below
        /// works the same way for its own help label.
        /// </summary>
        private void labelBoxBreathStopTimer_MouseHover(object sender, EventArgs e)
        {
            labelBoxBreathStopTimer_Help.Visible = true;
        }

        private void labelBoxBreathStopTimer_MouseLeave(object sender, EventArgs e)
        {
            labelBoxBreathStopTimer_Help.Visible = false;
        }

        private void labelBoxBreathBpmTimer_MouseHover(object sender, EventArgs e)
        {
            labelBoxBreathBpmTimer_Help.Visible = true;
        }

        private void labelBoxBreathBpmTimer_MouseLeave(object sender, EventArgs e)
        {
            labelBoxBreathBpmTimer_Help.Visible = false;
        }

        private void labelBoxHeartBeatStopTimer_MouseHover(object sender, EventArgs e)
        {
            labelBoxHeartBeatStopTimer_Help.Visible = true;
        }

        private void labelBoxHeartBeatStopTimer_MouseLeave(object sender, EventArgs e)
        {
            labelBoxHeartBeatStopTimer_Help.Visible = false;
        }

        private void labelHeartBeatBpmTimer_MouseHover(object sender, EventArgs e)
        {
            labelHeartBeatBpmTimer_Help.Visible = true;
        }

        private void labelHeartBeatBpmTimer_MouseLeave(object sender, EventArgs e)
        {
            labelHeartBeatBpmTimer_Help.Visible = false;
        }

        private void labeltextBoxBreathBpmLow_MouseHover(object sender, EventArgs e)
        {
            labeltextBoxBreathBpmLow_Help.Visible = true;
        }

        private void labeltextBoxBreathBpmLow_MouseLeave(object sender, EventArgs e)
        {
            labeltextBoxBreathBpmLow_Help.Visible = false;
        }

        private void labelBreathBpmHigh_MouseHover(object sender, EventArgs e)
        {
            labelBreathBpmHigh_Help.Visible = true;
        }

        private void labelBreathBpmHigh_MouseLeave(object sender, EventArgs e)
        {
            labelBreathBpmHigh_Help.Visible = false;
        }

        private void labelHeartBeatBpmLow_MouseHover(object sender, EventArgs e)
        {
            labelHeartBeatBpmLow_Help.Visible = true;
        }

        private void labelHeartBeatBpmLow_MouseLeave(object sender, EventArgs e)
        {
            labelHeartBeatBpmLow_Help.Visible = false;
        }

        private void BoxHeartBeatBpmHigh_MouseHover(object sender, EventArgs e)
        {
            BoxHeartBeatBpmHigh_Help.Visible = true;
        }

        private void BoxHeartBeatBpmHigh_MouseLeave(object sender, EventArgs e)
        {
            BoxHeartBeatBpmHigh_Help.Visible = false;
        }
    }

    /// <summary>
    /// Holds an open file and its writer together with a uuid. looper counts the rows written to
    /// the file, up to oneFilePerTime.
    /// </summary>
    public class LA3_FileWriter
    {
        public FileStream fileStream;
        public StreamWriter streamWriter;
        public string uuid;
        public int looper;

        /// <summary>
        /// looper starts at 0. The class only stores the references and has no close or dispose
        /// method, so whoever holds it must close streamWriter and fileStream.
        /// </summary>
        public LA3_FileWriter(FileStream fileStream, StreamWriter streamWriter, string uuid)
        {
            this.fileStream = fileStream;
            this.streamWriter = streamWriter;
            this.uuid = uuid;
            this.looper = 0;
        }
    }
}
