/*
 * Handles the form's shutdown and the per-uuid logging of sensor rows. On closing, the connection
 * fields are saved to the user settings, the worker threads are aborted, and the sockets and
 * serial port are closed before the application ends. SavingGroupingInternalToFile appends one
 * comma-separated row per call to a text file in a folder named by the uuid. It keeps one open
 * writer per uuid in list_FileWriters and closes that writer at oneFilePerTime, so the next row
 * starts a new file.
 */
using MetroFramework.Forms;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace PrineVan
{
    public partial class Form1 : MetroForm
    {
        #region Close Btn Event
        /// <summary>
        /// Close Btn
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The Wi-Fi, server and static network fields are persisted by Save before any
            // teardown below runs.
            Properties.Settings.Default.BleWiFiSSID = comboBoxScanWifi.Text;
            Properties.Settings.Default.BleWiFiPassword = textBoxWiFiSecret.Text;
            Properties.Settings.Default.BleServerIP = comboBoxIp.Text;
            Properties.Settings.Default.BleServerPort = textBoxBluetoothSetServerPort.Text;
            Properties.Settings.Default.BleStaticIP = textBoxStaticIp.Text;
            Properties.Settings.Default.BleStaticGateway = textBoxStaticGateway.Text;
            Properties.Settings.Default.BleStaticMask = textBoxStaticMask.Text;
            Properties.Settings.Default.BleStaticDns1 = textBoxStaticDns1.Text;
            Properties.Settings.Default.BleStaticDns2 = textBoxStaticDns2.Text;
            Properties.Settings.Default.Save();

            // The running flag is cleared first, then each thread, socket and port is stopped only
            // if it exists, so closing before a connection was opened does not fail here.
            isRunning = false;
            if (serialThread != null)
            {
                serialThread.Abort();
            }
            if (dataThread != null)
            {
                dataThread.Abort();
            }
            if (tcpThread != null)
            {
                tcpThread.Abort();
            }
            if (SocketClient != null)
            {
                SocketClient.Close();
            }
            if (SocketServer != null)
            {
                SocketServer.Close();
            }
            if (serialPort != null)
            {
                serialPort.Close();
            }
            // This ends the application itself, not only this form; the exit closes the form
            // again, and that second closing does not call it once more.
            if (e.CloseReason != CloseReason.ApplicationExitCall)
            {
                Application.Exit();
            }
        }



        #endregion

        #region BLE data
        /// <summary>
        /// Saving data to file
        /// </summary>
        /// <param name="uuid"></param>
        /// <param name="breathingBPM"></param>
        /// <param name="breathingEnergy"></param>
        /// <param name="heartBeatingBPM"></param>
        /// <param name="heartBeatingEnergy"></param>
        /// <param name="distance"></param>
        /// <param name="movingEnergy"></param>
        /// <param name="reliability"></param>
        /// <param name="internal_data_list"></param>
        private void SavingGroupingInternalToFile(string uuid, int breathingBPM, float breathingEnergy,
                            int heartBeatingBPM, float heartBeatingEnergy, float distance,
                            float movingEnergy, float reliability, List<short> internal_data_list)
        {
            // The uuid becomes a folder name below, so a row whose uuid holds a character not
            // allowed in file names is silently dropped.
            if(uuid.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                return;
            }
            try
            {
                // The error is only logged here, and the row is not saved, since the FileStream
                // below would throw without the folder.
                createDirIfMissing(uuid);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return;
            }
            // Null means no file is open for this uuid; the branches below then choose between
            // opening, closing and appending.
            LA3_FileWriter fileWriter = getWriterByUUID(uuid);
            ////first time send to saving
            if (fileWriter == null)
            {
                // Naming by local time to the millisecond gives each new file of a uuid a fresh
                // name; the path is relative to the working directory.
                FileStream fs = new FileStream(".\\" + uuid + "\\" + System.DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss_fff") + ".txt", FileMode.Create, FileAccess.ReadWrite);
                StreamWriter sw = new StreamWriter(fs);
                LA3_FileWriter fileWriterObj = new LA3_FileWriter(fs, sw, uuid);
                list_FileWriters.Add(fileWriterObj);
                //First line input
                String msg = breathingBPM.ToString() + "," + breathingEnergy.ToString(CultureInfo.InvariantCulture) + "," + heartBeatingBPM.ToString() + "," + heartBeatingEnergy.ToString(CultureInfo.InvariantCulture) + "," + distance.ToString(CultureInfo.InvariantCulture) + "," + movingEnergy.ToString(CultureInfo.InvariantCulture) + "," + reliability.ToString(CultureInfo.InvariantCulture) + ",";
                // Every value of internal_data_list follows the seven readings with its own comma,
                // so lines end in a trailing comma; floats use the invariant culture so their
                // decimal separator is a dot and cannot split a field.
                for (int i = 0; i < internal_data_list.Count; i++)
                {
                    msg = msg + internal_data_list[i].ToString() + ",";
                }
                fileWriterObj.streamWriter.WriteLine(msg);
                fileWriterObj.streamWriter.Flush();
                // The closing branch does not raise the counter; for example, if this first row
                // leaves looper at 1 and oneFilePerTime is 3, rows at 1 and 2 are appended, the
                // row at 3 closes the file, and it holds four rows.
                fileWriterObj.looper++;
            }
            else if (fileWriter != null && fileWriter.looper == oneFilePerTime)//reach oneFilePerTime frame number, 
            {
                // The row is still written before the writer is closed and removed, so the next
                // call for this uuid opens a new file.
                String msg = breathingBPM.ToString() + "," + breathingEnergy.ToString(CultureInfo.InvariantCulture) + "," + heartBeatingBPM.ToString() + "," + heartBeatingEnergy.ToString(CultureInfo.InvariantCulture) + "," + distance.ToString(CultureInfo.InvariantCulture) + "," + movingEnergy.ToString(CultureInfo.InvariantCulture) + "," + reliability.ToString(CultureInfo.InvariantCulture) + ",";
                for (int i = 0; i < internal_data_list.Count; i++)
                {
                    msg = msg + internal_data_list[i].ToString() + ",";
                }
                fileWriter.streamWriter.WriteLine(msg);
                fileWriter.streamWriter.Flush();
                fileWriter.streamWriter.Close();
                fileWriter.fileStream.Close();
                list_FileWriters.Remove(fileWriter);
            }
            else if (fileWriter != null && fileWriter.looper != 0 && fileWriter.looper != oneFilePerTime)
            {
                // Other counts append and count the row; an existing writer whose looper is 0
                // matches no branch and its row is not written.
                String msg = breathingBPM.ToString() + "," + breathingEnergy.ToString(CultureInfo.InvariantCulture) + "," + heartBeatingBPM.ToString() + "," + heartBeatingEnergy.ToString(CultureInfo.InvariantCulture) + "," + distance.ToString(CultureInfo.InvariantCulture) + "," + movingEnergy.ToString(CultureInfo.InvariantCulture) + "," + reliability.ToString(CultureInfo.InvariantCulture) + ",";
                for (int i = 0; i < internal_data_list.Count; i++)
                {
                    msg = msg + internal_data_list[i].ToString() + ",";
                }
                fileWriter.looper++;
                fileWriter.streamWriter.WriteLine(msg);
                fileWriter.streamWriter.Flush();
            }
        }
        #endregion DataProcessor

        /// <summary>
        /// The components container is disposed only on explicit disposal, then the base form
        /// releases its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
