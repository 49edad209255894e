/*
 * Drives a serial-port firmware download tool: it opens a COM port, probes which boot state the
 * board answers in, then sends text commands and XModem transfers to write, erase, hash-check or
 * read flash, and can also build a system-data sector and join several binaries into one flash
 * image. The GUI path copies control values into fields on the UI thread, runs connection_start,
 * and hands the transfer to a BackgroundWorker whose DoWork reads those same fields; the CMD_
 * methods do the same from a line-numbered settings text file. Nearly all state, including the
 * single serialPort instance, lives in shared fields, so connection_start must run before any
 * download, erase or read step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.ComponentModel;
using System.Windows.Threading;
using System.Management;
using System.Diagnostics;
using System.Xml;


namespace FirmwareDownloader
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Win32 SetCommMask declaration; the Windows call selects which events a communications
        /// handle reports.
        /// </summary>
        [DllImport("Kernel32.dll", EntryPoint = "SetCommMask", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool SetCommMask(Microsoft.Win32.SafeHandles.SafeFileHandle hFile, Int32 dwEvtMask);
        /// <summary>
        /// Bound as the window's DataContext in the constructor; DebugMessage and UartConsoleRecv
        /// append to its ConsoleOutput collection and keep it at no more than 500 entries.
        /// </summary>
        ConsoleContent dc = new ConsoleContent();
        /// <summary>
        /// Public flag; when true, onRendered skips loading setting.xml and onClosed skips writing
        /// it, so command-line runs leave the saved GUI settings untouched.
        /// </summary>
        public bool is_CMD;
        private int version_major, version_minor, version_patch;
        /// <summary>
        /// SHA-256 of the whole image file, filled by computeHash and compared by the
        /// single-transfer hash check in both download workers.
        /// </summary>
        byte[] hash_hs = null;
        /// <summary>
        /// Per-region digests, filled by computeHash(1, ...) only when mode_sel is 0; the split
        /// download in bw_DoWork and CMD_bw_DoWork checks each written region against the matching
        /// field, and the str_ fields below hold the same digests as hex text.
        /// </summary>
        byte[] hash_partition_table = null;
        byte[] hash_system_data = null;
        byte[] hash_calibration_data = null;
        byte[] hash_others = null;
        string str_hash_partition_table = null;
        string str_hash_system_data = null;
        string str_hash_calibration_data = null;
        string str_hash_others = null;
        /// <summary>
        /// Image path and RAM address copied from the text boxes on the UI thread; the workers,
        /// PG_progress and disconnect read these fields instead of the controls.
        /// </summary>
        string filename_hs = null;
        string address_hs = null;
        string IpAddress;
        int Port;
        string CAName;
        /// <summary>
        /// Total image bytes and bytes not yet assigned to a flash region; the split download paths
        /// subtract each region's length from image_len_left and stop as soon as it reaches zero.
        /// </summary>
        long image_len = 0, image_len_left = 0;
        /// <summary>
        /// Selected download mode index, -1 until a click handler or CMD method sets it. Values 0
        /// to 5 pick the command built in HandlePGcommand, and 5 is also used by the flash status
        /// tools.
        /// </summary>
        int mode_sel = -1;
        /// <summary>
        /// Flash IO, pin and firmware index as combo-box indexes; they are written into device
        /// commands as plain decimal numbers.
        /// </summary>
        int flash_io = -1, flash_pin = -1, fw_idx = -1;
        /// <summary>
        /// 1 when an offset was typed (flash_offset then holds its hex text), 0 when the box was
        /// empty, in which case the workers force flash_offset_int to 0.
        /// </summary>
        int flash_offset_valid = 0;
        string flash_offset = null;
        int flash_offset_int = 0;
        /// <summary>
        /// These defaults are overwritten from the check boxes or the CMD settings file at the
        /// start of every run, before any worker reads them.
        /// </summary>
        bool is_verify = false, is_erase = false,  is_skip_wifi_cal = true, is_skip_sys_data = true;
        bool is_console_on = false;
        /// <summary>
        /// Read by bw_ProgressChanged and UpdateForm to choose which progress label text to show.
        /// </summary>
        bool is_erasing = false, is_downloading = false;
        /// <summary>
        /// Set by the Cancel click; bw_RunWorkerCompleted then reports failure whatever result the
        /// worker produced.
        /// </summary>
        bool is_cancel_download = false;
        string baudrate_str;
        int parity_idx;
        int handshake_idx;
        string port_name;
        /// <summary>
        /// Connect timeout and ping interval in seconds, kept as text and converted each time
        /// connection_start uses them; non-numeric text throws there.
        /// </summary>
        string connect_timeout, interval;
        /// <summary>
        /// When true, the worker ends with a flash status read (fsget) or, together with is_reset,
        /// a status write (fsset) after the transfer.
        /// </summary>
        bool is_flash_unlock;
        int erase_mode_sel = -1;
        string erase_flash_offset = null, erase_flash_length = null;
        /// <summary>
        /// The two _res fields hold the 10-character status text parsed from the device's reply;
        /// set_flash_status is the value sent with fsset and is checked for a length of exactly 10
        /// before use.
        /// </summary>
        string check_flash_status_res, set_flash_status_res, set_flash_status;
        bool is_reset;
        /// <summary>
        /// Read and write timeout in milliseconds for the port once it runs at the download baud;
        /// setting.xml can override the default.
        /// </summary>
        int serial_timeout = 10000;
        /// <summary>
        /// Baud rate used for probing and restored with ucfg after each download; also loaded from
        /// and saved to setting.xml.
        /// </summary>
        int normal_baudrate = 115200;
        /// <summary>
        /// 4096-byte system data image; generate_sysdata creates it filled with 0xFF and edits
        /// fixed offsets, and the load and save buttons move it to and from a file.
        /// </summary>
        byte[] systemData = null;
        Form2 table = null;
        BackgroundWorker generate_worker = null;
        /// <summary>
        /// Flash capacity in bytes chosen in buttonGenerate_Click; the concatenated image may not
        /// end beyond it.
        /// </summary>
        uint flashSize = 0x200000; 

        /// <summary>
        /// Set by select_download_mode inside connection_start; 999 matches none of the 1 to 4
        /// branches, so no mode-specific step runs before a connection has been made.
        /// </summary>
        int download_mode = 999;
        /// <summary>
        /// Forced mode from setting.xml; a value of 4 makes select_download_mode return 4 on GUI
        /// runs whatever the board replies.
        /// </summary>
        int download_mode_setting = 1;
        int download_mode_setting_cmd = 1;
        OpenFileDialog openFileDialog1;
        SaveFileDialog saveFileDialog1;

        /// <summary>
        /// Read offset and length are taken from the erase text boxes by ReadClick;
        /// seras_flash_offset is the sector offset text chosen from the flash size for ReadFlash's
        /// setup erase.
        /// </summary>
        string read_flash_offset = "", read_flash_length = "", seras_flash_offset = "";
        BackgroundWorker read_worker = null;
        /// <summary>
        /// Partial line kept by DataReceivedHandler between events until a later chunk supplies its
        /// newline.
        /// </summary>
        String line_buffer = null;
        /// <summary>
        /// Shared by select_download_mode and DataReceivedHandler as the last text read from the
        /// port.
        /// </summary>
        String read_data = "NULL";
        /// <summary>
        /// Baud rates accepted by checkBaudRateAvail; any other value makes connection setup fail
        /// before the port is switched.
        /// </summary>
        int[] baud_table = { 115200, 460800, 921600, 1000000, 1500000, 2000000, 3000000 };
        /// <summary>
        /// Indexed by parity_idx, so the parity combo box's items must stay in the order None, Odd,
        /// Even.
        /// </summary>
        Parity[] parity_table = { Parity.None,Parity.Odd,Parity.Even};

        /// <summary>
        /// Flash pin number read back from the device by FlashPinSelect; connection_start copies it
        /// into flash_pin on success.
        /// </summary>
        int flashPinSel;
        /// <summary>
        /// Path of the CMD settings text file; CMD_textfile_read takes 1-based line numbers into
        /// it, following the layout written by Create_setting_txtfile.
        /// </summary>
        string CMD_setting_txtfilepath;
        /// <summary>
        /// Port name for CMD runs, assigned from outside the methods shown; an empty value stops
        /// CMD_download and the flash status commands before any port is opened.
        /// </summary>
        public string CMD_portName;
        /// <summary>
        /// The active download worker; PG_progress hands it to XModem so the transfer can report
        /// progress, and the completion handlers set it back to null.
        /// </summary>
        public BackgroundWorker bw = null;
        /// <summary>
        /// The one port instance used by every step; connection_start, consoleInit, PG_progress and
        /// their CMD counterparts close it and replace it with a new instance, so code must never
        /// keep its own reference across those calls.
        /// </summary>
        public SerialPort serialPort = null;
        bool is_read = false;
        /// <summary>
        /// Waited on with a 20 ms timeout in each polling round of ReadFlash.
        /// </summary>
        private AutoResetEvent receivedEvent;
        private delegate void MyInvoke();

        /// <summary>
        /// Builds the controls, binds the console list, and fixes the version shown in the title by
        /// onRendered and written to setting.xml. The Read button starts hidden and appears only
        /// after the click sequence handled at the end of this class.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            this.DataContext = dc;
            receivedEvent = new AutoResetEvent(false);
            buttonRead.Visibility = Visibility.Hidden;
            SetVersion(1, 2, 39);
        }

        /// <summary>
        /// Touches listDebug directly, so it must run on the UI thread; DebugMessage wraps it for
        /// callers on any thread.
        /// </summary>
        private void DebugMessage_i(String msg) //debug message display
        {
            listDebug.Items.Add(msg);
            listDebug.ScrollIntoView(msg);
        }

        private void SetVersion(int major,int minor,int patch)
        {
            version_major = major;
            version_minor = minor;
            version_patch = patch;
        }

        /// <summary>
        /// Queues the message to the dispatcher at Background priority, so worker threads may call
        /// it freely; the debug list and console view change later, in call order. Any exception
        /// from queuing is swallowed.
        /// </summary>
        private void DebugMessage(String msg) //debug message display
        {
            try
            {
                Application.Current.Dispatcher.BeginInvoke(
                    DispatcherPriority.Background,
                    new Action(() =>
                    {
                        DebugMessage_i(msg);
                        // Caps ConsoleOutput at 500 entries: once it holds 500, the oldest is
                        // removed before the new one is added, so the count stays at 500.
                        if (dc.ConsoleOutput.Count < 500)
                        {
                            
                        }
                        else
                        {
                            dc.ConsoleOutput.Remove(dc.ConsoleOutput[0]);
                        }
                        dc.ConsoleOutput.Add(msg);
                    }));
            }
            catch { }
        }

        /// <summary>
        /// Uses the same 500-entry console cap as DebugMessage but skips the debug list;
        /// DataReceivedHandler calls it only with complete lines.
        /// </summary>
        private void UartConsoleRecv(String msg)
        {
            try
            {
                Application.Current.Dispatcher.BeginInvoke(
                    DispatcherPriority.Background,
                    new Action(() =>
                    {
                        if (dc.ConsoleOutput.Count < 500)
                        {
                            
                        }
                        else
                        {
                            dc.ConsoleOutput.Remove(dc.ConsoleOutput[0]);
                        }
                        dc.ConsoleOutput.Add(msg);
                    }));
            }
            catch { }

            return;
        }

        /// <summary>
        /// UI-thread only, since it sets label properties; ShowResult is the form that workers may
        /// call.
        /// </summary>
        private void ShowResult_i(bool is_ok)
        {
            labelResult.Visibility = Visibility.Visible;
            if (is_ok)
            {
                labelResult.Content = "OK";
                labelResult.Foreground = Brushes.Green;
                lb_download_progress.Content = "";
            }
            else
            {
                labelResult.Content = "Fail";
                labelResult.Foreground = Brushes.Red;
                lb_download_progress.Content = "";
            }
        }
        /// <summary>
        /// Posts ShowResult_i to the dispatcher, so the label changes after the calling code
        /// continues rather than immediately.
        /// </summary>
        private void ShowResult(bool is_ok)
        {
            Application.Current.Dispatcher.BeginInvoke(
                    DispatcherPriority.Background,
                    new Action(() =>
                    {
                        ShowResult_i(is_ok);
                    }));
        }

        /// <summary>
        /// Reads exactly len bytes, one at a time; each ReadByte waits up to the port's ReadTimeout
        /// and throws TimeoutException, which callers catch and treat as a communication failure.
        /// buf must hold at least len bytes.
        /// </summary>
        private void serial_block_read(byte[] buf, int len)
        {
            for (int i = 0; i < len; i++)
            {
                buf[i] = (byte)serialPort.ReadByte();
            }
        }

        /// <summary>
        /// Picks the image file; a cancelled dialog leaves FileName empty and nothing changes.
        /// computeHash(0, ...) then shows the whole-file SHA-256 and stores it in hash_hs.
        /// </summary>
        private void browseClick(object sender, RoutedEventArgs e)

        {
            try
            {
                OpenFileDialog ofd = new OpenFileDialog();

                ofd.ShowDialog();

                if (string.IsNullOrEmpty(ofd.FileName)) // cancel,empty
                {
                    return;
                }

                textBoxFilename.Text = ofd.FileName;
                computeHash(0, false);

            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message);
                DebugMessage("Open file failed: " + exc.Message);
            }

        }

        /// <summary>
        /// Hashes the image file: always the whole file into hash_hs and textBoxSHA256, and, when
        /// sub_image is 1 and mode_sel already holds 0, one digest per flash region so the split
        /// download can check each region on its own. The region cut here must match bw_DoWork and
        /// CMD_bw_DoWork exactly, or the per-region digests will not line up with what the device
        /// wrote.
        /// </summary>
        private void computeHash(int sub_image, bool is_cmd)
        {
            try
            {
                byte[] buffer = null;
                byte[] chunk = null;
                var len_round = 0;
                var left_len = 0;
                var sha256 = new SHA256Managed();
                FileInfo info;

                if (is_cmd)
                {
                    info = new FileInfo(CMD_textfile_read(CMD_setting_txtfilepath, 2));
                }
                else
                {
                    info = new FileInfo(textBoxFilename.Text);
                }
                image_len = info.Length;
                image_len_left = image_len;

                // The whole file is loaded into memory in one read; its length also seeds
                // image_len and image_len_left for the region split below.
                buffer = new byte[info.Length];
                FileStream fs = info.Open(FileMode.Open);
                fs.Read(buffer, 0, (int)info.Length);
                fs.Close();


                var hash = sha256.ComputeHash(buffer);
                hash_hs = hash;
                // Writes a text box, so this method must run on the UI thread; the click handlers
                // and CMD_download call it before starting a worker.
                textBoxSHA256.Text = BitConverter.ToString(hash).Replace("-", "");

                // mode_sel is tested before it is read again below, so it must already hold the
                // selected mode when this method is called.
                if (sub_image == 1 && mode_sel == 0)
                {
                    if (is_cmd)
                    {
                        mode_sel = Int32.Parse(CMD_textfile_read(CMD_setting_txtfilepath, 4));
                        flash_offset = CMD_textfile_read(CMD_setting_txtfilepath, 8);
                        if (CMD_textfile_read(CMD_setting_txtfilepath, 8) == "None")
                        {
                            flash_offset_valid = 0;
                            flash_offset_int = 0;
                        }
                        else
                        {
                            flash_offset_valid = 1;
                            flash_offset_int = System.Convert.ToInt32(flash_offset, 16);
                        }
                    }
                    else
                    {
                        mode_sel = comboBoxMode.SelectedIndex;
                        flash_offset = textBoxOffset.Text;
                        if (string.IsNullOrEmpty(textBoxOffset.Text))
                        {
                            flash_offset_valid = 0;
                            flash_offset_int = 0;
                        }
                        else
                        {
                            flash_offset_valid = 1;
                            flash_offset_int = System.Convert.ToInt32(flash_offset, 16);
                        }
                    }

                    // Regions by flash address: [0, 0x1000) partition table, [0x1000, 0x2000)
                    // system data, [0x2000, 0x3000) calibration data, the rest others. E.g. offset
                    // 0x800 with a 0x5000-byte file: partition gets 0x800 bytes, system 0x1000,
                    // calibration 0x1000 and others 0x2800.
                    if ((flash_offset_int >= 0) && (flash_offset_int < 0x1000))
                    {
                        // Bytes from the start offset to the end of this 4 KB region; the chunk is
                        // shorter when the image ends first.
                        left_len = 0x1000 - (flash_offset_int);
                        if (image_len_left > left_len)
                        {
                            len_round = left_len;
                        }
                        else
                        {
                            len_round = System.Convert.ToInt32(image_len_left);
                        }


                        // The partition chunk always starts at file byte 0, because the image
                        // itself begins at flash_offset_int.
                        chunk = buffer.Take(len_round).ToArray();
                        hash_partition_table = sha256.ComputeHash(chunk);
                        str_hash_partition_table = BitConverter.ToString(hash_partition_table).Replace("-", "");

                        image_len_left -= len_round;

                        if (image_len_left <= 0)
                        {
                            return;
                        }
                        // Later regions are tested by flash address, so the offset jumps to the
                        // next region's start once this one is covered.
                        flash_offset_int = 0x1000;

                    }

                    if ((flash_offset_int >= 0x1000) && (flash_offset_int < 0x2000))
                    {

                        // The modulo gives the right length both for a start inside the region and
                        // after the jump to 0x1000, where it yields the full 0x1000.
                        left_len = 0x1000 - ((flash_offset_int) % 0x1000);
                        if (image_len_left > left_len)
                        {
                            len_round = left_len;
                        }
                        else
                        {
                            len_round = System.Convert.ToInt32(image_len_left);
                        }
                        // When system data is kept, its bytes are not hashed, just as the download
                        // does not write them, but they still count against image_len_left so
                        // later file positions stay aligned.
                        if (is_skip_sys_data == false)
                        {
                            // image_len - image_len_left is the file position of the first byte
                            // not yet assigned to a region; e.g. after 0x800 bytes it is 0x800.
                            chunk = buffer.Skip(System.Convert.ToInt32(image_len - image_len_left)).Take(len_round).ToArray();
                            hash_system_data = sha256.ComputeHash(chunk);
                            str_hash_system_data = BitConverter.ToString(hash_system_data).Replace("-", "");
                        }
                        image_len_left -= len_round;

                        if (image_len_left <= 0)
                        {
                            return;
                        }
                        flash_offset_int = 0x2000;
                    }

                    if ((flash_offset_int >= 0x2000) && (flash_offset_int < 0x3000))
                    {

                        left_len = 0x1000 - ((flash_offset_int) % 0x1000);
                        if (image_len_left > left_len)
                        {
                            len_round = left_len;
                        }
                        else
                        {
                            len_round = System.Convert.ToInt32(image_len_left);
                        }

                        // Same skip rule for calibration data, governed by is_skip_wifi_cal.
                        if (is_skip_wifi_cal == false)
                        {
                            chunk = buffer.Skip(System.Convert.ToInt32(image_len - image_len_left)).Take(len_round).ToArray();
                            hash_calibration_data = sha256.ComputeHash(chunk);
                            str_hash_calibration_data = BitConverter.ToString(hash_calibration_data).Replace("-", "");
                        }
                        image_len_left -= len_round;

                        if (image_len_left <= 0)
                        {
                            return;
                        }
                        flash_offset_int = 0x3000;
                    }

                    // Everything left forms the others region, however long it is.
                    chunk = buffer.Skip(System.Convert.ToInt32(image_len - image_len_left)).Take(System.Convert.ToInt32(image_len_left)).ToArray();
                    hash_others = sha256.ComputeHash(chunk);
                    str_hash_others = BitConverter.ToString(hash_others).Replace("-", "");
                }



            }
            catch (Exception exc)
            {
                // Any failure, such as an unreadable file or a bad hex offset, is shown and
                // logged; hash fields assigned before the failure keep their new values and the
                // rest keep their old ones.
                MessageBox.Show("[Compute Hash]: " + exc.Message);
                DebugMessage("[Compute Hash]: " + exc.Message);
            }
        }



        /// <summary>
        /// Lists serial ports by querying WMI for plug-and-play devices whose caption contains COM,
        /// then appends a rescan button as the last combo item. The download and flash status
        /// clicks reject that last index, so the button must stay last.
        /// </summary>
        private void scandevice()
        {
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("\\\\localhost\\root\\CIMv2", "SELECT * FROM Win32_PnPEntity");
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    string portname;
                    try
                    {
                        if (queryObj["Caption"].ToString().Contains("COM"))
                        {
                            portname = queryObj["Caption"].ToString();
                            string str1, str2;
                            str1 = "(";
                            str2 = ")";
                            // Takes the text between the last parentheses, e.g. a caption ending
                            // in (COM5) gives COM5. A caption without them makes Substring throw,
                            // and the inner catch skips that device.
                            int from = portname.LastIndexOf(str1) + str1.Length;
                            int to = portname.LastIndexOf(str2);
                            portname = portname.Substring(from, to - from);
                            comboBoxPort.Items.Add(portname);
                            DebugMessage("Found port: " + portname);

                        }
                    }
                    catch
                    {

                    }

                }

                Button b = new Button();
                b.Content = "rescan";
                b.Click += Rescan_Click;
                b.Background = new SolidColorBrush(Colors.White);
                b.Height -= 2;
                comboBoxPort.Items.Add(b);

            }
            catch (ManagementException exc)
            {
                DebugMessage("An error occurred while querying for WMI data: " + exc.Message);
                ShowResult(false);
            }
        }
        /// <summary>
        /// Rebuilds the port list and closes any open port, so the next operation opens the port
        /// again by name.
        /// </summary>
        private void Rescan_Click(object sender, RoutedEventArgs e)
        {
            comboBoxPort.Items.Clear();
            scandevice();
            if(serialPort!= null)
            {
                serialPort.Close();
                syncUARTstatus();
            }
                
        }

        /// <summary>
        /// Built from the SetVersion arguments, e.g. 1, 2 and 39 give 1.2.39.
        /// </summary>
        public string ClickOnceVersion
        {
            get
            {
                string versionString = version_major.ToString () + "." +
                                       version_minor.ToString () + "." +
                                       version_patch.ToString ();
                return versionString;
            }
        }
        /// <summary>
        /// Runs once the window has rendered. scandevice must run before __load_setting, because
        /// the saved port is restored by combo index and needs the list filled first.
        /// </summary>
        private void onRendered(object sender, EventArgs e)
        {
            windowMain.Title += " " + ClickOnceVersion;

            scandevice();
            SwitchFlashOption(comboBoxMode.SelectedIndex);
            checkDownloadSetting.IsChecked = false;
            cbConnectTimeout.IsEnabled = false;
            cbInterval.IsEnabled = false;
            lbBootOption.Visibility = Visibility.Hidden;
            cbBootOption.Visibility = Visibility.Hidden;
            if (is_CMD == false)
            {
                __load_setting();
            }
            TbSecurity_Update();
        }

        /// <summary>
        /// Reads setting.xml strictly in the order onClosed writes it; each ReadStartElement or
        /// ReadElementContentAsString expects the next element by name, so adding, removing or
        /// reordering an element in one method requires the same change in the other.
        /// </summary>
        private void __load_setting()
        {
            String str_result = null;
            XmlReader reader = null;
            try
            {
                reader = XmlReader.Create("setting.xml", new System.Xml.XmlReaderSettings() { IgnoreWhitespace = true });
                reader.MoveToContent();

                reader.ReadStartElement("info");


                reader.ReadStartElement("version");
                string strVer = reader.ReadString();
                reader.ReadEndElement();

                reader.ReadStartElement("build");
                string strBuild = reader.ReadString();
                reader.ReadEndElement();


                reader.ReadStartElement("setting");

                reader.ReadStartElement("hs_firmware");
                textBoxFilename.Text = reader.ReadElementContentAsString("hsfilename", "");
                textBoxAddress.Text = reader.ReadElementContentAsString("hsaddress", "");
                reader.ReadEndElement();
                // Recomputes the displayed hash for the restored image path, which needs the file
                // to still exist.
                if (!string.IsNullOrEmpty(textBoxFilename.Text))
                {
                    computeHash(0, false);
                }

                str_result = reader.ReadElementContentAsString("mode", "");
                comboBoxMode.SelectedIndex = Convert.ToInt32(str_result);

                reader.ReadStartElement("flash_opt");
                str_result = reader.ReadElementContentAsString("flashIO", "");
                comboBoxFlashIO.SelectedIndex = Convert.ToInt32(str_result);
                str_result = reader.ReadElementContentAsString("flashPin", "");
                comboBoxFlashPin.SelectedIndex = Convert.ToInt32(str_result);
                str_result = reader.ReadElementContentAsString("fwidx", "");
                comboBoxFwIdx.SelectedIndex = Convert.ToInt32(str_result);
                textBoxOffset.Text = reader.ReadElementContentAsString("offset", "");
                reader.ReadEndElement();

                reader.ReadStartElement("uart_opt");
                str_result = reader.ReadElementContentAsString("port", "");
                // Restored by index, so if the port list differs from the last session another
                // port, or the rescan button, may end up selected.
                comboBoxPort.SelectedIndex = Convert.ToInt32(str_result);
                comboBoxBaud.Text = reader.ReadElementContentAsString("baudrate", "");

                str_result = reader.ReadElementContentAsString("parity", "");
                comboBoxParity.SelectedIndex = Convert.ToInt32(str_result);
                str_result = reader.ReadElementContentAsString("flowctrl", "");
                comboBoxFlowCtrl.SelectedIndex = Convert.ToInt32(str_result);
                reader.ReadEndElement();
                reader.ReadStartElement("download_setting");
                str_result = reader.ReadElementContentAsString("download_mode", "");
                // Stored only in the field; select_download_mode checks it for the forced
                // flashloader mode 4.
                download_mode_setting = Convert.ToInt32(str_result);

                str_result = reader.ReadElementContentAsString("connect_timeout_idx", "");
                cbConnectTimeout.SelectedIndex = Convert.ToInt32(str_result);

                str_result = reader.ReadElementContentAsString("interval_idx", "");
                cbInterval.SelectedIndex = Convert.ToInt32(str_result);
                reader.ReadEndElement();

                reader.ReadStartElement("erase_opt");
                textBoxEraseOffset.Text = reader.ReadElementContentAsString("eraseoffset", "");
                textBoxEraseLength.Text = reader.ReadElementContentAsString("eraselength", "");
                str_result = reader.ReadElementContentAsString("erasemode", "");
                comboBoxEraseMode.SelectedIndex = Convert.ToInt32(str_result);
                reader.ReadEndElement();

                str_result = reader.ReadElementContentAsString("keep_sys_data", "");
                checkSkipSysData.IsChecked = Convert.ToBoolean(str_result);

                str_result = reader.ReadElementContentAsString("verify", "");
                checkVerify.IsChecked = Convert.ToBoolean(str_result);

                str_result = reader.ReadElementContentAsString("erase", "");
                checkErase.IsChecked = Convert.ToBoolean(str_result);

                reader.ReadStartElement("customize");
                str_result = reader.ReadElementContentAsString("serialtimeout", "");
                serial_timeout = Convert.ToInt32(str_result);

                str_result = reader.ReadElementContentAsString("normalbaud", "");
                normal_baudrate = Convert.ToInt32(str_result);

                reader.ReadEndElement();
                reader.ReadStartElement("encrypt_tool");
                str_result = reader.ReadElementContentAsString("ipaddress", "");
                tbIpAddress.Text = str_result;
                str_result = reader.ReadElementContentAsString("port", "");
                tbPort.Text = str_result;
                str_result = reader.ReadElementContentAsString("CApath", "");
                tbCAPath.Text = str_result;
                str_result = reader.ReadElementContentAsString("IsGivenKeys", "");
                rbGivenKeys.IsChecked = Convert.ToBoolean(str_result);
                str_result = reader.ReadElementContentAsString("IsSSLAuthen", "");
                rbSSLAuthen.IsChecked = Convert.ToBoolean(str_result);
                str_result = reader.ReadElementContentAsString("EncKey", "");
                tbEncKey.Text = str_result;
                str_result = reader.ReadElementContentAsString("HashKey", "");
                tbHashKey.Text = str_result;
                str_result = reader.ReadElementContentAsString("IsProgram", "");
                cbProgram.IsChecked = Convert.ToBoolean(str_result);
                str_result = reader.ReadElementContentAsString("PartOffset", "");
                tbPartOffset.Text = str_result;
                str_result = reader.ReadElementContentAsString("BootOffset", "");
                tbBootOffset.Text = str_result;
                str_result = reader.ReadElementContentAsString("BootLength", "");
                tbBootLen.Text = str_result;
                reader.ReadEndElement();

                reader.ReadEndElement();
                reader.ReadEndElement();

                reader.Close();
            }
            catch
            {
                // Any absent element, bad number or unreadable file ends loading here; controls
                // already restored keep their values, the rest stay at their designer defaults,
                // and the security radio button and program check box are reset.
                if (reader != null)
                    reader.Close();
                rbGivenKeys.IsChecked = true;
                cbProgram.IsChecked = false;
                TbSecurity_Update();
            }



        }

        /// <summary>
        /// Sends ping and expects a fixed four-byte reply. Returns 0 on a match, -1 on timeout and
        /// 1 on different bytes; a wrong reply also sleeps interval seconds before returning, which
        /// paces connection_start's retry loop.
        /// </summary>
        private int ping()
        {
            string ping_command = "ping\n";
            byte[] check = { 0x70, 0x69, 0x6E, 0x67 };
            byte[] ping_buf = new byte[4];
            try
            {
                serialPort.Write(ping_command);
                serial_block_read(ping_buf, 4);
                // Clears leftovers so the next command's reply starts on an empty buffer.
                serialPort.DiscardInBuffer();
                serialPort.DiscardOutBuffer();
            }
            catch (TimeoutException exc)
            {
                DebugMessage("PING: " + exc.Message);
                Console.WriteLine("    PING:" + exc.Message);
                return -1;
            }
            if (check.SequenceEqual(ping_buf) == true)
            {
                return 0;
            }
            else
            {
                Thread.Sleep(System.Convert.ToInt32(interval) * 1000);
                DebugMessage("PING: ping command not match"); ;
                Console.WriteLine("    PING:ping command not match");
                return 1;
            }
        }

        /// <summary>
        /// Builds the text command that puts the device into receiving data for the given mode and
        /// writes it; PG_progress then starts the XModem transfer. Returns 0 when written, -1 when
        /// the RAM address is absent or out of range or the write fails.
        /// </summary>
        private int HandlePGcommand(int pg_command, string ram_address)
        {
            string command = null;

            switch (pg_command)
            {
                case 0:
                    {
                        // Modes 1 and 4 use the short form with IO, pin and offset; modes 2 and 3
                        // add fixed numbers, baud, parity and handshake so the device can set its
                        // UART. For any other download_mode, command stays null.
                        if (download_mode == 1 || download_mode == 4) //TXD, RXD, CTS, RST, Flash IO,  (Offset)
                        {
                            command = "fwd " + flash_io + " " + flash_pin + " " + flash_offset + "\n";
                        }
                        else if (download_mode == 2 || download_mode == 3) //TXD, RXD, Baudrate, Parity, CTS, RST, Flash IO,  (Offset)
                        {
                            command = "fwd " + "16" + " " + "15" + " " + baudrate_str + " " + parity_idx + " " + handshake_idx + " " + flash_pin + " " + flash_io + " " + flash_offset + "\n";
                        }
                        break;
                    }
                case 1://setting table protect none
                    {
                        command = "otu1 " + flash_io + " " + flash_pin + "\n";
                        break;
                    }
                case 2://setting table to signature
                    {
                        // fw_idx is zero-based in the combo box but sent one-based, e.g. index 0
                        // is sent as 1.
                        command = "otu2 " + flash_io + " " + flash_pin + " " + (fw_idx + 1) + "\n";
                        break;
                    }
                case 3://setting table status to ROM transaprent mode, only for flash without status bits protect
                    {
                        command = "otu2x " + flash_io + " " + flash_pin + "\n";
                        break;
                    }
                case 4:
                    {
                        if (string.IsNullOrEmpty(ram_address))
                        {
                            return -1;
                        }
                        else
                        {
                            int add_int;
                            add_int = Convert.ToInt32(ram_address, 16);
                            // Accepted addresses are 0x10000000 to 0x1003FFFF and 0x60000000 to
                            // 0x603FFFFF; e.g. 0x20000000 falls between them and is refused.
                            // Non-hex text throws out of this method, since the conversion sits
                            // outside the try.
                            if (((add_int < 0x10000000) || (add_int > 0x603fffff)) || ((add_int > 0x1003ffff) && (add_int < 0x60000000)))
                            {
                                DebugMessage("PG command: Invalid RAM address.");
                                return -1;
                            }
                        }

                        command = "fwdram " + ram_address + "\n";
                        break;
                    }
                case 5:
                    {
                        // Sent for the flashloader transfer and also for mode_sel 5, which reaches
                        // this case through PG_progress.
                        command = "uboot\n";
                        break;
                    }
            }
            try
            {
                // Modes 2 and 3 send the command at 115200; PG_progress then reopens the port at
                // the download baud.
                if((download_mode == 2) || (download_mode == 3))
                {
                    if(serialPort.BaudRate!=115200)
                    {
                        serialPort.BaudRate = 115200;
                    }
                }
                // A null command, from a mode not covered above, fails here and returns -1.
                serialPort.Write(command);
                return 0;
            }
            catch(Exception exc)
            {
                string szErr = exc.Message;
                return -1;
            }
            
        }



        /// <summary>
        /// Sends the mode command, reopens the port at the download baud and transfers one slice of
        /// a file by XModem. The name Floader instead sends the flashloader binary from the flash
        /// reset folder and then disconnects. pg_length 0 means from pg_offset to the end of the
        /// file. Returns the byte count sent, or -1 on any failure.
        /// </summary>
        private int PG_progress(string filename, string ram_address, int pg_offset, int pg_length, bool is_cmd)
        {
            byte[] buf = new byte[16];
            int pg_command_ret = 0;

            if (filename == "Floader")
            {
                pg_command_ret = HandlePGcommand(5, ram_address);
            }
            else
            {
                pg_command_ret = HandlePGcommand(mode_sel, ram_address);
            }

            if (pg_command_ret != 0)
            {
                DebugMessage("PG command: fail, send fail or address not set");
                return -1;
            }
            else
            {
                Thread.Sleep(100); //wait LM to jump

                if(serialPort != null)
                {
                    serialPort.Close();
                }
                if (is_cmd)
                    serialPort = new SerialPort(CMD_portName, System.Convert.ToInt32(CMD_textfile_read(CMD_setting_txtfilepath, 20)), parity_table[0], 8, StopBits.One);
                else
                    serialPort = new SerialPort(port_name, Convert.ToInt32(baudrate_str), parity_table[parity_idx], 8, StopBits.One);
                serialPort.ReadTimeout = serial_timeout;
                serialPort.WriteTimeout = serial_timeout;
                if (handshake_idx == 1)
                {
                    serialPort.Handshake = Handshake.RequestToSend;
                }
                serialPort.Open();
                serialPort.DiscardInBuffer();
                serialPort.DiscardOutBuffer();
                // The XModem tool reports progress through bw, the worker this call runs under.
                XModem.XModem xmodem_tool = new XModem.XModem(serialPort, bw);
                int transmitresult = 0;

                if (filename == "Floader")
                {
                    byte[] info_floader = null;
                    long info_floader_len = 0;

                    String s1 = Environment.CurrentDirectory + "\\flash reset\\imgtool_flashloader_amebaz2.bin";
                    FileInfo info = new FileInfo(s1);
                    if (info.Exists == false)
                    {
                        DebugMessage("pg_progress info_floader.exists == false");
                        Console.WriteLine("pg_progress info_floader.exists == false");
                        return -1;
                    }
                    info_floader = new byte[info.Length];
                    info_floader_len = info.Length;
                    try
                    {
                        FileStream fs = info.Open(FileMode.Open);
                        fs.Read(info_floader, 0, (int)info.Length);
                        fs.Close();
                    }
                    catch
                    {
                        DebugMessage("pg_progress info_floader open fail");
                        Console.WriteLine("pg_progress info_floader open fail");
                        return -1;
                    }
                    var chunk = (info_floader);
                    if (pg_length != 0)
                    {
                        chunk = info_floader.Skip(pg_offset).Take(pg_length).ToArray();
                    }
                    else
                    {
                        chunk = info_floader.Skip(pg_offset).ToArray();
                        // pg_length 0 becomes the remaining length, e.g. a 0x5000-byte file from
                        // offset 0x1000 gives 0x4000, which is also the value returned.
                        pg_length = (int)info.Length - pg_offset;
                    }

                    try
                    {

                        // Resets the XModem state on the newly opened port before the loader is
                        // sent.
                        xmodem_tool.XModemReset(serialPort, null);
                        transmitresult = xmodem_tool.XmodemTransmit(info_floader, pg_length, true);
                    }
                    catch (Exception exc)
                    {
                        transmitresult = -2;
                        DebugMessage("XMODEM: " + exc.Message);
                    }
                }
                else 
                {
                                   
                    FileInfo info = new FileInfo(filename);
                    if (info.Exists == false)
                    {
                        DebugMessage("PG command: File not found");
                        return -1;
                    }

                    byte[] hs_info = new byte[info.Length];

                    try
                    {

                        FileStream fs = info.Open(FileMode.Open);
                        fs.Read(hs_info, 0, (int)info.Length);
                        fs.Close();
                    }
                    catch (Exception exc)
                    {
                        DebugMessage("PG command: " + exc.Message);
                        return -1;
                    }
                    var chunk = hs_info;
                    if (pg_length != 0)
                    {
                        chunk = hs_info.Skip(pg_offset).Take(pg_length).ToArray();
                    }
                    else
                    {
                        chunk = hs_info.Skip(pg_offset).ToArray();
                        pg_length = (int)info.Length - pg_offset;
                    }

                    try
                    {
                        // Makes bw_ProgressChanged show Downloading...; every exit below clears
                        // the flag again.
                        is_downloading = true;
                        transmitresult = xmodem_tool.XmodemTransmit(chunk, pg_length, true);
                    }
                    catch (Exception exc)
                    {
                        transmitresult = -2;
                        DebugMessage("XMODEM: " + exc.Message);
                    }

                }

                if (transmitresult < 0)
                {
                    DebugMessage("XMODEM: error happen");
                    is_downloading = false;               
                    return -1;
                }
                // Modes 1 and 4 confirm the write with the two-byte OK pair; modes 2 and 3 are not
                // waited on here.
                if (download_mode == 1 || download_mode == 4)
                {
                    try
                    {
                        serial_block_read(buf, 2);
                    }
                    catch (TimeoutException exc)
                    {
                        DebugMessage("Flash write result: " + exc.Message);
                        Console.WriteLine("    Flash write result: " + exc.Message);
                        is_downloading = false;
                        return -1;
                    }
                    if ((buf[0] == 0x4f) && (buf[1] == 0x4b)) // ok
                    {

                    }
                    else
                    {
                        DebugMessage("Flash write result: ACK not correct");
                        Console.WriteLine("    Flash write result: ACK not correct");
                        is_downloading = false;
                        return -1;
                    }
                }

                is_downloading = false;               

                // After the loader is sent, disc ends the session; any bytes still arriving are
                // logged as numbers until the input buffer is empty.
                if (filename == "Floader")
                {
                    if (disconnect() < 0)
                    {
                        Console.WriteLine("disconnect fail");
                        return -1;
                    }
                    
                    serialPort.DiscardInBuffer();
                    serialPort.DiscardOutBuffer();
                    while(serialPort.BytesToRead!=0)
                    {
                        int b;
                        b = serialPort.ReadByte();
                        DebugMessage(b.ToString());
                    }
                }
                // Callers use this as the size written, e.g. the single-transfer hash check passes
                // it straight to hash_verification.
                return pg_length;
            }
        }




        /// <summary>
        /// Asks the device for the SHA-256 of img_size bytes using flash IO and pin, then compares
        /// it with hash_local. The reply is read as 38 bytes whose bytes 6 to 37 hold the digest.
        /// Returns 0 on match, 1 on mismatch (both digests logged in hex) and -1 on timeout.
        /// </summary>
        private int hash_verification(byte[] hash_local, int img_size)
        {
            string hashq_cmd = "hashq " + img_size + " " + flash_io + " " + flash_pin + "\n";
            byte[] hashq_ack = new byte[64];
            byte[] hashresult = null;
            try
            {
                serialPort.Write(hashq_cmd);
                serial_block_read(hashq_ack, 38);
            }
            catch (TimeoutException exc)
            {
                DebugMessage("Hash verification: " + exc.Message);
                Console.WriteLine("    Hash verification: " + exc.Message);
                return -1;
            }
            // Skips the 6 leading reply bytes and keeps the 32-byte digest.
            hashresult = hashq_ack.Skip(6).Take(32).ToArray();
            if (hash_local.SequenceEqual(hashresult) == true)
            {
                DebugMessage("Hash verification: Pass");
                Console.WriteLine("    Hash verification: Pass");
                return 0;
            }
            else
            {
                DebugMessage("Hash verification: Hash not match");
                Console.WriteLine("    Hash verification: Hash not match");
                DebugMessage("Local : " + BitConverter.ToString(hash_local).Replace("-", ""));
                Console.WriteLine("    Local : " + BitConverter.ToString(hash_local).Replace("-", ""));
                DebugMessage("Remote: " + BitConverter.ToString(hashresult).Replace("-", ""));
                Console.WriteLine("    Remote: " + BitConverter.ToString(hashresult).Replace("-", ""));
                return 1;
            }

        }

        /// <summary>
        /// Same exchange as hash_verification, but the third argument is an address string in place
        /// of the flash pin, which VerifyAfterErase uses to check a sector range at a given offset.
        /// </summary>
        private int hash_verification_withAddr(byte[] hash_local, string img_size, string ram_address)
        {
            string hashq_cmd = "hashq " + img_size + " " + flash_io + " " + ram_address + "\n";
            byte[] hashq_ack = new byte[64];
            byte[] hashresult = null;
            try
            {
                serialPort.Write(hashq_cmd);
                serial_block_read(hashq_ack, 38);
            }
            catch (TimeoutException exc)
            {
                DebugMessage("Hash verification: " + exc.Message);
                Console.WriteLine("    Hash verification: " + exc.Message);
                return -1;
            }
            hashresult = hashq_ack.Skip(6).Take(32).ToArray();
            if (hash_local.SequenceEqual(hashresult) == true)
            {
                DebugMessage("Hash verification: Pass");
                Console.WriteLine("    Hash verification: Pass");
                return 0;
            }
            else
            {
                DebugMessage("Hash verification: Hash not match");
                Console.WriteLine("    Hash verification: Hash not match");
                DebugMessage("Local : " + BitConverter.ToString(hash_local).Replace("-", ""));
                Console.WriteLine("    Local : " + BitConverter.ToString(hash_local).Replace("-", ""));
                DebugMessage("Remote: " + BitConverter.ToString(hashresult).Replace("-", ""));
                Console.WriteLine("    Remote: " + BitConverter.ToString(hashresult).Replace("-", ""));
                return 1;
            }

        }

        /// <summary>
        /// Sends disc to end the download session; in RAM mode 4 a start address within 0x10000000
        /// to 0x1003FFFF is appended, e.g. address_hs 10000480 gives disc 10000480. Returns 0 when
        /// written, -1 when the write fails.
        /// </summary>
        private int disconnect()
        {
            string disconnect_command = "disc";
            if (mode_sel == 4)
            {
                if (!string.IsNullOrEmpty(address_hs))
                {
                    Int32 add_int;
                    add_int = Convert.ToInt32(address_hs, 16);
                    // Addresses outside this range are dropped without a message and plain disc is
                    // sent; non-hex text throws before this point.
                    if ((add_int >= 0x10000000) && (add_int <= 0x1003FFFF))
                    {
                        disconnect_command += " ";
                        disconnect_command += address_hs;
                    }
                }
            }
            disconnect_command += "\n";
            try
            {
                serialPort.Write(disconnect_command);
                return 0;
            }
            catch
            {
                return -1;
            }
        }
        /// <summary>
        /// Reads one register over the text console and stores the decoded pin selection in
        /// flashPinSel; the 50 ms sleep is all the time the reply gets, so a slow reply makes
        /// parsing fail and callers fall back to the pin chosen by the user.
        /// </summary>
        private bool FlashPinSelect()
        {
            string ReadData = "";

            // DW 40000038
            serialPort.Write("DW 40000038\r\n");
            Thread.Sleep(50);
            ReadData = serialPort.ReadExisting();

            if (!ParseFlashPinSel(ReadData,out flashPinSel))
                return false;

            return true;
        }
        /// <summary>
        /// Strips spaces, takes the 8 hex digits after the first colon, keeps the last two, writes
        /// them as 8 binary digits and reads the second and third as a number. E.g. digits 000000C0
        /// give C0, then 11000000, then 10, so pin 2. Any parse error returns false with -1.
        /// </summary>
        private bool ParseFlashPinSel(string readData,out int flashPinSel)
        {
            try
            {
                string temp = readData.Replace(" ", "");
                temp = temp.Substring(temp.IndexOf(":")+1, 8);
                temp = temp.Substring(temp.Length - 2, 2);
                temp = Convert.ToString(Convert.ToInt32(temp, 16), 2).PadLeft(8, '0');
                temp = temp.Substring(1, 2);
                flashPinSel = Convert.ToInt32(temp, 2);
                return true;
            }
            catch (Exception)
            {
                flashPinSel = -1;
                return false;
            }

        }

        /// <summary>
        /// Probes the board over the port at normal_baudrate. A forced setting of 4 wins; otherwise
        /// silence means mode 1, the prompt marker means mode 2, and a # in reply to a bare CRLF
        /// leads to ATXX, a flush and a second probe, giving mode 3 on the prompt. Anything else
        /// returns 0, which connection_start rejects.
        /// </summary>
        private int select_download_mode(bool is_cmd)
        {
            //1: download mode non-empty flash
            //2: download mode empty flash
            //3: normal mode
            //4: AN, add in V1.2.7, for custom, with flashloader
            //0: error

            read_data = "";
            // The probe is written before the forced-mode checks, so it reaches the board in every
            // case.
            serialPort.Write("Rtk8710C\r\n");
            Thread.Sleep(50);
            read_data = serialPort.ReadExisting();

            if (download_mode_setting == 4 && is_cmd == false)
            {
                DebugMessage("Download Mode with flashloader");
                return 4;
            }
            else if (is_cmd && (Int32.Parse(CMD_textfile_read (CMD_setting_txtfilepath, 34)) == 4 ))
            {
                Console.WriteLine("    Download Mode with flashloader");
                return 4;
            }
            else if (read_data == "")
            {
                DebugMessage("Download Mode");
                Console.WriteLine("    Download Mode");
                return 1;
            }
            else if (read_data.Contains("$8710c>"))
            {
                DebugMessage("Empty IC Mode");
                Console.WriteLine("    Empty IC Mode");
                return 2;
            }
            else
            {
                read_data = "";
                serialPort.Write("\r\n");
                Thread.Sleep(50);
                read_data = serialPort.ReadExisting();
                if (read_data.Contains("#"))
                {
                    serialPort.Write("ATXX\r\n");
                    Thread.Sleep(100);
                    serialPort.DiscardInBuffer();
                    serialPort.DiscardOutBuffer();
                    read_data = "";
                    serialPort.Write("Rtk8710C\r\n");
                    Thread.Sleep(50);
                    read_data = serialPort.ReadExisting();
                    if (read_data.Contains("$8710c>"))
                    {
                        DebugMessage("Normal Mode");
                        Console.WriteLine("    Normal Mode");
                        return 3;
                    }
                }
                return 0;
            }
        }

        /// <summary>
        /// The button label is the state: Download starts a run and flips to Cancel, Cancel stops
        /// it. Control values are copied to fields on the UI thread, since the worker must not read
        /// controls. Port checks and connection_start run synchronously here; only the transfer
        /// runs on the BackgroundWorker.
        /// </summary>
        private void buttonDownload_Click(object sender, RoutedEventArgs e)
        {
            labelResult.Visibility = Visibility.Hidden;
            is_cancel_download = false;

            if (buttonDownload.Content.ToString() == "Download")
            {
                buttonDownload.Content = "Cancel";
            }
            else if (buttonDownload.Content.ToString() == "Cancel")
            {
                DebugMessage("Download canceled");
                // Only the flag, the worker reference and the port are dropped;
                // bw_RunWorkerCompleted reports failure once the worker ends.
                is_cancel_download = true;
                if (bw != null)
                {
                    bw = null;
                }
                progressXmodem.Value = 0;
                buttonDownload.Content = "Download";
                lb_download_progress.Content = "";
                ShowResult_i(false);
                if (serialPort.IsOpen) // not closed when cancel is processing yet
                {
                    serialPort.Close();
                }
                return;
            }
            else // something strange
            {

                DebugMessage("Please check download button");
                if (bw != null)
                {
                    bw = null;
                }
                progressXmodem.Value = 0;
                buttonDownload.Content = "Download";
                lb_download_progress.Content = "";
                ShowResult_i(false);
                if (serialPort.IsOpen) // not closed when cancel is processing yet
                {
                    serialPort.Close();
                }

                return;
            }

            InvalidateVisual();

            filename_hs = textBoxFilename.Text;
            address_hs = textBoxAddress.Text;
            mode_sel = comboBoxMode.SelectedIndex;
            flash_io = comboBoxFlashIO.SelectedIndex;
            flash_pin = comboBoxFlashPin.SelectedIndex;
            fw_idx = comboBoxFwIdx.SelectedIndex;
            baudrate_str = comboBoxBaud.Text;
            parity_idx = comboBoxParity.SelectedIndex;
            handshake_idx = comboBoxFlowCtrl.SelectedIndex;
            connect_timeout = cbConnectTimeout.Text;
            interval = cbInterval.Text;
            is_verify = checkVerify.IsChecked.Value;
            is_erase = checkErase.IsChecked.Value;
            is_skip_wifi_cal = checkSkipWifiCal.IsChecked.Value;
            is_skip_sys_data = checkSkipSysData.IsChecked.Value;
            flash_offset = textBoxOffset.Text;


            // An empty path stops here before any port is opened.
            if (filename_hs == "")
            {
                MessageBox.Show("file name cannot be empty!");
                buttonDownload.IsEnabled = true;
                if (buttonDownload.Content.ToString() == "Cancel")
                {
                    buttonDownload.Content = "Download";
                }
            }
            else
            {
                if (string.IsNullOrEmpty(textBoxOffset.Text))
                {
                    flash_offset_valid = 0;
                    flash_offset_int = 0;
                }
                else
                {
                    flash_offset_valid = 1;
                    // The offset text is hex, with or without a 0x prefix; invalid text throws out
                    // of the click handler.
                    flash_offset_int = System.Convert.ToInt32(flash_offset, 16);
                }

                

                if(comboBoxPort.SelectedItem != null)
                {
                    port_name = comboBoxPort.SelectedItem.ToString();
                }
                else
                {
                    MessageBox.Show("please select COM first. ");
                    buttonDownload.IsEnabled = true;
                    if (buttonDownload.Content.ToString() == "Cancel")
                    {
                        buttonDownload.Content = "Download";
                    }
                    return;
                }
                
                // The last combo item is the rescan button, not a port.
                if (comboBoxPort.SelectedIndex != (comboBoxPort.Items.Count - 1))
                {
                    // consoleInit opens the port at normal_baudrate; connection_start then closes
                    // it and opens it again.
                    consoleInit();
                    syncUARTstatus();

                }
                else
                {
                    DebugMessage("Select UART Port first!");
                    buttonDownload.IsEnabled = true;
                    if (buttonDownload.Content.ToString() == "Cancel")
                    {
                        buttonDownload.Content = "Download";
                    }
                    return;
                }

                if (connection_start() != 0)
                {
                    // The port is closed here because connection_start may have left it open at
                    // either baud.
                    serialPort.Close();
                    syncUARTstatus();
                    buttonDownload.IsEnabled = true;
                    ShowResult(false);
                    if (buttonDownload.Content.ToString() == "Cancel")
                    {
                        buttonDownload.Content = "Download";
                    }
                }
                else
                {
                    // Modes 2 and 3 never verify, so the flag is cleared before deciding whether
                    // region hashes are needed.
                    if((download_mode == 2) || (download_mode == 3))
                    {
                        is_verify = false;
                    }

                    if (is_verify == true)
                    {
                        DebugMessage("Hash Verify enabled");
                        // Region hashes must exist before the worker starts, and computeHash
                        // writes a text box, so it runs here on the UI thread.
                        computeHash(1, false);
                    }

                    // A new worker is built for every run; bw_RunWorkerCompleted clears the
                    // reference.
                    bw = new BackgroundWorker();
                    bw.WorkerReportsProgress = true;
                    bw.DoWork += new DoWorkEventHandler(bw_DoWork);
                    bw.ProgressChanged += new ProgressChangedEventHandler(bw_ProgressChanged);
                    bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
                    bw.RunWorkerAsync();
                }

            }
        }

        /// <summary>
        /// Runs on the UI thread after DoWork. Result -1 shows Fail and 0 shows OK; a cancel always
        /// shows Fail. The port is closed and the worker reference cleared in every case.
        /// </summary>
        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if(is_cancel_download)
            {
                ShowResult(false);
            }
            else
            {
                if(e.Result != null)
                {
                    if (e.Result.Equals(-1))
                    {
                        ShowResult(false);
                        if (buttonDownload.Content == "Cancel")
                        {
                            buttonDownload.Content = "Download";
                        }
                    }
                    else if (e.Result.Equals(0)) // 0
                    {
                        ShowResult(true);
                        buttonDownload.Content = "Download";
                    }
                }
            }

            buttonDownload.IsEnabled = true;
            bw = null;
            progressXmodem.Value = 0;

            try
            {
                serialPort.Close();
            }
            catch(Exception exc)
            {
                DebugMessage("UART Close : " + exc.Message);
            }
                DebugMessage("WORKER: complete ");
        }

        /// <summary>
        /// The percentage comes from the XModem tool through bw.
        /// </summary>
        private void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            progressXmodem.Value = e.ProgressPercentage;

            if(is_downloading)
            {
                lb_download_progress.Content = "Downloading...";
            }
        }

        /// <summary>
        /// Runs the download on a worker thread from the fields copied by the click handler. Order:
        /// optional chip erase, flashloader upload for mode 4 followed by a second
        /// connection_start, the image either split into four flash regions or in one piece, ucfg
        /// back to normal_baudrate, and for the flash status tools a final fsget or fsset. Any
        /// failing step sets Result -1 and returns.
        /// </summary>
        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                if (is_erase == true)
                {
                    DebugMessage("Flash Erase enabled");
                    is_erasing = true;
                    // UpdateForm runs through the dispatcher from this extra thread to show
                    // Erasing...; the worker goes on with the erase at once.
                    Thread doUpdateThread = new Thread(new ThreadStart(this.DoUpdateUIWork));
                    doUpdateThread.Start();
                    if (Erase_progress(1) != 0)
                    {
                        serialPort.Close();
                        syncUARTstatus();
                        e.Result = -1;
                        // Runs on the worker thread, so re-enabling the button goes through the
                        // dispatcher.
                        this.Dispatcher.Invoke((Action)(() => buttonDownload.IsEnabled = true));
                        ShowResult(false);
                        is_erasing = false;
                        return;
                    }
                    is_erasing = false;
                }
                var ret = 0;
                var len_round = 0;
                var left_len = 0;
                e.Result = 0;
                DebugMessage("PG: start");


                // The length is read again here, so image_len covers the file as it is when the
                // worker starts.
                FileInfo info = new FileInfo(filename_hs);
                image_len = info.Length;
                image_len_left = image_len;
                if (flash_offset_valid == 0)
                {
                    flash_offset_int = 0;
                }
                else
                {
                    flash_offset_int = System.Convert.ToInt32(flash_offset, 16);
                }

                // Mode 4 first uploads the flashloader, then repeats connection_start before the
                // image transfer; mode_sel 5, used by the flash status tools, skips this.
                if((download_mode == 4) && (mode_sel != 5) )
                {
                    ret = PG_progress("Floader", address_hs, 0, 0, false);
                    if (ret < 0)
                    {
                        DebugMessage("PG error: \nAbort downloading");
                        e.Result = -1;
                        return;
                    }
                    int ret1 = connection_start();
                    if (ret1 != 0)
                    {
                        e.Result = -1;
                        return;
                    }
                }

                // The split path runs only for mode 0 with system data or calibration data kept;
                // otherwise the whole file goes in one transfer.
                if ((mode_sel == 0) && ((is_skip_sys_data == true) || (is_skip_wifi_cal == true)))
                {
                    if((download_mode == 2) || (download_mode == 3))
                    {
                        is_verify = false;
                    }

                    if ((flash_offset_int >= 0) && (flash_offset_int < 0x1000))
                    {
                        left_len = 0x1000 - (flash_offset_int);
                        if (image_len_left > left_len)
                        {
                            len_round = left_len;
                        }
                        else
                        {
                            len_round = System.Convert.ToInt32(image_len_left);
                        }

                        // The partition region is always taken from file offset 0 and written at
                        // the typed flash offset.
                        ret = PG_progress(filename_hs, address_hs, 0, len_round, false);
                        if (ret < 0)
                        {
                            DebugMessage("PG error: \nAbort downloading");
                            e.Result = -1;
                            return;
                        }
                        if (is_verify == true)
                        {
                            DebugMessage("Partition Hash checking");
                            int ret_hash = hash_verification(hash_partition_table, len_round);
                            if (ret_hash != 0)
                            {
                                DebugMessage("Hash error: \nAbort downloading");
                                e.Result = -1;
                                return;
                            }
                        }


                        image_len_left -= len_round;

                        if (image_len_left <= 0)
                        {
                            return;
                        }
                        // HandlePGcommand builds the fwd command from flash_offset, so the text
                        // must move with the region; the next region is written at 1000.
                        flash_offset = "1000";
                        flash_offset_int = 0x1000;

                    }

                    if ((flash_offset_int >= 0x1000) && (flash_offset_int < 0x2000))
                    {

                        left_len = 0x1000 - ((flash_offset_int) % 0x1000);
                        if (image_len_left > left_len)
                        {
                            len_round = left_len;
                        }
                        else
                        {
                            len_round = System.Convert.ToInt32(image_len_left);
                        }
                        // When the region is kept, nothing is sent, but its length still advances
                        // image_len_left, so later file offsets stay aligned with flash addresses.
                        if (is_skip_sys_data == false)
                        {
                            ret = PG_progress(filename_hs, address_hs, System.Convert.ToInt32(image_len) - System.Convert.ToInt32(image_len_left), len_round, false);
                            if (ret < 0)
                            {
                                DebugMessage("PG error: \nAbort downloading");
                                e.Result = -1;
                                return;
                            }
                            if (is_verify == true)
                            {
                                DebugMessage("System Hash checking");
                                int ret_hash = hash_verification(hash_system_data, len_round);
                                if (ret_hash != 0)
                                {
                                    DebugMessage("Hash error: \nAbort downloading");
                                    e.Result = -1;
                                    return;
                                }
                            }
                        }
                        image_len_left -= len_round;

                        if (image_len_left <= 0)
                        {
                            return;
                        }
                        flash_offset = "2000";
                        flash_offset_int = 0x2000;
                    }

                    if ((flash_offset_int >= 0x2000) && (flash_offset_int < 0x3000))
                    {

                        left_len = 0x1000 - ((flash_offset_int) % 0x1000);
                        if (image_len_left > left_len)
                        {
                            len_round = left_len;
                        }
                        else
                        {
                            len_round = System.Convert.ToInt32(image_len_left);
                        }

                        if (is_skip_wifi_cal == false)
                        {
                            ret = PG_progress(filename_hs, address_hs, System.Convert.ToInt32(image_len) - System.Convert.ToInt32(image_len_left), len_round, false);
                            if (ret < 0)
                            {
                                DebugMessage("PG error: \nAbort downloading");
                                e.Result = -1;
                                return;
                            }
                            if (is_verify == true)
                            {
                                DebugMessage("Calibration Hash checking");
                                int ret_hash = hash_verification(hash_calibration_data, len_round);
                                if (ret_hash != 0)
                                {
                                    DebugMessage("Hash error: \nAbort downloading");
                                    e.Result = -1;
                                    return;
                                }
                            }
                        }
                        image_len_left -= len_round;

                        if (image_len_left <= 0)
                        {
                            return;
                        }
                        flash_offset = "3000";
                        flash_offset_int = 0x3000;
                    }


                    // Sends everything left as one transfer, starting at 0x3000, or at the
                    // original offset when that was already beyond it.
                    ret = PG_progress(filename_hs, address_hs, System.Convert.ToInt32(image_len) - System.Convert.ToInt32(image_len_left), System.Convert.ToInt32(image_len_left), false);
                    if (ret < 0)
                    {
                        DebugMessage("PG error: \nAbort downloading");
                        e.Result = -1;
                        return;
                    }
                    if (is_verify == true)
                    {
                        DebugMessage("Others Hash checking");
                        int ret_hash = hash_verification(hash_others, System.Convert.ToInt32(image_len_left));
                        if (ret_hash != 0)
                        {
                            DebugMessage("Hash error: \nAbort downloading");
                            e.Result = -1;
                            return;
                        }
                    }
                    // Tells the device to return to normal_baudrate with parity and flow control
                    // 0, then sets the local port to match; the 100 ms pause lets the change take
                    // effect before any further command.
                    string ucfg_cmd = "ucfg " + normal_baudrate + " 0 0\n";
                    serialPort.Write(ucfg_cmd);
                    serialPort.BaudRate = normal_baudrate;
                    Thread.Sleep(100);
                }
                else
                {
                    if((download_mode == 2) || (download_mode == 3))
                    {
                        is_verify = false;
                    }

                    ret = PG_progress(filename_hs, address_hs, 0, 0, false);
                    if ((mode_sel == 5) && (ret < 0))
                    {
                        DebugMessage("PG error: \nPlease make sure secure efuse has not been written or secure boot has not been enabled. ");
                        e.Result = -1;
                        return;
                    }

                    // For RAM mode 4 a negative result does not abort here.
                    if ((ret < 0) && (mode_sel != 4))
                    {
                        DebugMessage("PG error: \nAbort downloading");
                        e.Result = -1;
                        return;
                    }
                    if (is_verify == true)
                    {
                        DebugMessage("Hash checking");
                        // ret is the byte count PG_progress sent, so the device hashes exactly
                        // that length.
                        int ret_hash = hash_verification(hash_hs, ret);
                        if (ret_hash != 0)
                        {
                            DebugMessage("Hash error: \nAbort downloading");
                            e.Result = -1;
                            return;
                        }
                    }
                    string ucfg_cmd = "ucfg " + normal_baudrate + " 0 0\n";
                    serialPort.Write(ucfg_cmd);
                    serialPort.BaudRate = normal_baudrate;
                    Thread.Sleep(100);
                }
                
                // Flash status tools only: after disc and a 1 s wait, stale output is read away,
                // then fsget reads or fsset writes the status, and the reply is read after a fixed
                // pause. The status is the 10 characters after the marker and one separator, a
                // value shaped like 0x0000001C.
                if (is_flash_unlock == true)
                {
                    if (disconnect() < 0)
                    {
                        DebugMessage("Disconnect error");
                        serialPort.Close();
                        syncUARTstatus();
                        e.Result = -1;
                        ShowResult(false);
                        is_flash_unlock = false;
                        return;
                    }
                    if (is_reset == false)
                    {
                        Thread.Sleep(1000);
                        String Data;
                        Data = serialPort.ReadExisting();
                        Thread.Sleep(50);
                        string flashstatus_cmd = "fsget " + flash_io + " " + flash_pin + "\n";
                        serialPort.Write(flashstatus_cmd);
                        Thread.Sleep(800);
                        Data = serialPort.ReadExisting();
                        if (Data.Contains("fsgets") == false)
                        {
                            DebugMessage("Flash status Error: cannot get flash status correctly.");
                        }
                        else
                        {
                            check_flash_status_res = Data.Substring(Data.IndexOf("fsgets") + 7, 10);
                            DebugMessage("Flash status is " + check_flash_status_res);
                            is_flash_unlock = false;
                        }
                    }
                    else // Reset flash status
                    {
                        Thread.Sleep(1000);
                        String Data;
                        Data = serialPort.ReadExisting();
                        Thread.Sleep(50);
                        string flashstatus_cmd = "fsset " + set_flash_status + " " + flash_io + " " + flash_pin + "\n";
                        serialPort.Write(flashstatus_cmd);
                        Thread.Sleep(800);
                        Data = serialPort.ReadExisting();
                        if (Data.Contains("fssets") == false)
                        {
                            DebugMessage("Flash status Error: cannot set flash status correctly.");
                        }
                        else
                        {
                            String Result;
                            Result = Data.Substring(Data.IndexOf("fssets") + 7, 10);
                            DebugMessage("After reset, the flash status is " + Result);
                            set_flash_status_res = Result;
                            is_flash_unlock = false;
                        }
                    }
                    // Pushes the status to the text box or the reset label through UpdateForm.
                    Thread doUpdateThread = new Thread(new ThreadStart(this.DoUpdateUIWork));
                    doUpdateThread.Start();
                    is_flash_unlock = false;
                }

                e.Result = 0;
            }
            catch (Exception exc)
            {
                // Exceptions, such as an unreadable file or a closed port, end the run as a
                // failure and clear both flash status flags so the next click starts from a known
                // state.
                DebugMessage(exc.Message);
                e.Result = -1;
                if(is_flash_unlock)
                {
                    is_flash_unlock = false;
                }
                if(is_reset)
                {
                    is_reset = false;
                }
            }
        }

        /// <summary>
        /// Blocks the calling thread until UpdateForm has run on the UI thread.
        /// </summary>
        public void DoUpdateUIWork()
        {   
            MyInvoke invalidate = new MyInvoke(UpdateForm);    
            this.Dispatcher.Invoke(invalidate);
        }

        /// <summary>
        /// Reads flags written by the worker and is called both for the erase label and for status
        /// results, so each call also refreshes one status field: with is_reset it shows the
        /// written status and clears the flag, otherwise the read status.
        /// </summary>
        public void UpdateForm()
        {
            if(is_erasing)
            {
                lb_download_progress.Content = "Erasing...";
            }
            if (is_reset)
            {
                lbResetResult.Content = set_flash_status_res;
                is_reset = false;
            }
            else
            {
                tbFlashStatus.Text = check_flash_status_res;
            }
            return;

        }

        /// <summary>
        /// Disables every mode-specific control, then enables what the mode uses: 0 offset plus IO
        /// and pin, 1 and 3 IO and pin, 2 also firmware index, 4 only the RAM address, 5 none.
        /// checkVerify and checkErase are not in the reset list, so each case sets them itself;
        /// case 5 leaves checkErase as the previous mode set it.
        /// </summary>
        private void SwitchFlashOption(int mode)
        {
            textFlashIO.IsEnabled = false;
            textFlashPin.IsEnabled = false;
            textOffset.IsEnabled = false;
            textAddress.IsEnabled = false;
            textFwIdx.IsEnabled = false;
            comboBoxFlashIO.IsEnabled = false;
            comboBoxFlashPin.IsEnabled = false;
            textBoxOffset.IsEnabled = false;
            textBoxAddress.IsEnabled = false;
            comboBoxFwIdx.IsEnabled = false;
            switch (mode)
            {
                case 0:
                    textFlashIO.IsEnabled = true;
                    textFlashPin.IsEnabled = true;
                    textOffset.IsEnabled = true;
                    comboBoxFlashIO.IsEnabled = true;
                    comboBoxFlashPin.IsEnabled = true;
                    textBoxOffset.IsEnabled = true;
                    checkVerify.IsEnabled = true;
                    checkErase.IsEnabled = true;
                    break;
                case 1:
                case 3:
                    textFlashIO.IsEnabled = true;
                    textFlashPin.IsEnabled = true;
                    comboBoxFlashIO.IsEnabled = true;
                    comboBoxFlashPin.IsEnabled = true;
                    checkVerify.IsEnabled = true;
                    checkErase.IsEnabled = false;
                    break;
                case 2:
                    textFlashIO.IsEnabled = true;
                    textFlashPin.IsEnabled = true;
                    textFwIdx.IsEnabled = true;
                    comboBoxFlashIO.IsEnabled = true;
                    comboBoxFlashPin.IsEnabled = true;
                    comboBoxFwIdx.IsEnabled = true;
                    checkVerify.IsEnabled = true;
                    checkErase.IsEnabled = false;
                    break;
                case 4:
                    textAddress.IsEnabled = true;
                    textBoxAddress.IsEnabled = true;
                    checkVerify.IsEnabled = true;
                    checkErase.IsEnabled = false;
                    break;
                case 5:
                    is_verify = false;
                    checkVerify.IsChecked = false;
                    checkVerify.IsEnabled = false;
                    break;
            }
        }
        private void onModeChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while the XAML is still loading, before the other controls
            // exist.
            if (this.IsInitialized)
            {
                SwitchFlashOption(comboBoxMode.SelectedIndex);
            }
        }

        /// <summary>
        /// Opens the chosen port at normal_baudrate with 2 s timeouts and flushes both buffers; on
        /// failure the error is logged and the port left closed.
        /// </summary>
        private void consoleInit()
        {
            try
            {
                if(serialPort != null)
                {
                    serialPort.Close();
                }
                
                serialPort = new SerialPort(comboBoxPort.SelectedItem.ToString(), normal_baudrate, Parity.None, 8, StopBits.One);
                serialPort.ReadTimeout = 2000;
                serialPort.WriteTimeout = 2000;
                if (!serialPort.IsOpen)
                {
                    serialPort.Open();
                }
                serialPort.DiscardInBuffer();
                serialPort.DiscardOutBuffer();
            }
            catch (Exception exc)
            {
                DebugMessage("UART Open: " + exc.Message);
                serialPort.Close();
                syncUARTstatus();
            }

        }

        private void syncUARTstatus()
        {
            // Workers call this too, and comboBoxPort can only be read on the UI thread.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new Action(syncUARTstatus));
                return;
            }
            // is_console_on mirrors whether the shared port was open at the time of this call.
            if (serialPort.IsOpen == false)
            {
                is_console_on = false;
                if (comboBoxPort.SelectedItem != null)
                {
                    DebugMessage(comboBoxPort.SelectedItem.ToString() + " Closed");
                }
            }
            else
            {
                is_console_on = true;
                if (comboBoxPort.SelectedItem != null)
                {
                    DebugMessage(comboBoxPort.SelectedItem.ToString() + " Opened");
                }
            }
        }
        /// <summary>
        /// Joins incoming text into lines: removes every \r, sends everything up to the last \n to
        /// UartConsoleRecv and keeps the tail in line_buffer. E.g. ab\r\ncd gives line ab and
        /// buffer cd; a later e\n gives cde and an empty buffer. Runs on the serial port's event
        /// thread.
        /// </summary>
        void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort sp = (SerialPort)sender;

            int a;
            a = serialPort.BytesToRead;


            read_data = "NULL";
            read_data = sp.ReadExisting();
            string data = read_data;


            if (line_buffer != null)
            {
                data = line_buffer + data;
            }
            data = string.Join("", data.Split('\r'));

            // replace \r with empty string
            int i = data.LastIndexOf('\n');
            if (i < 0)
            {
                line_buffer = data; //maintains unfinished line so it can checked in the next iteration (when more data is read)
            }
            else
            {
                line_buffer = data.Substring(i + 1, data.Length - i - 1);
                data = data.Substring(0, i);
                UartConsoleRecv(data);
            }
        }
        /// <summary>
        /// Sends seras (sector range, mode 0) or ceras (whole chip, mode 1) and waits for the
        /// answer with a 60 s read timeout, restoring 2000 ms on every exit. Download mode 1
        /// expects the OK pair; modes 2 and 3 first get the command echoed, so the bytes after the
        /// echo must be the prompt sequence or the OK pair. Mode 4 reads no answer. Returns 0 or
        /// -1.
        /// </summary>
        private int Erase_progress(int erase_mode)
        {
            string command = null;
            switch (erase_mode)
            {
                case 0:
                    {
                        if (string.IsNullOrEmpty(erase_flash_offset) || (string.IsNullOrEmpty(erase_flash_length)))
                        {
                            DebugMessage("ERASE: invalid offset or length value.");
                            return -1; ;
                        }
                        else
                        {
                            command = "seras " + erase_flash_offset + " " + erase_flash_length + " " + flash_io + " " + flash_pin + "\n";
                        }
                        // Erase works on whole 4 KB sectors, so an unaligned start is logged as
                        // its rounded-down sector, e.g. 0x1800 shows 0x1000.
                        if ((Convert.ToInt32(erase_flash_offset, 16) % 0x1000) > 0)
                        {
                            Int32 start_offset = (System.Convert.ToInt32(erase_flash_offset, 16) / 0x1000) * 0x1000;
                            DebugMessage("ERASE: start addrss will be 0x" + System.Convert.ToString(start_offset, 16));
                        }
                        break;
                    }
                case 1:
                    {
                        command = "ceras " + flash_io + " " + flash_pin + "\n";
                        break;
                    }
            }
            try
            {
                serialPort.ReadTimeout = 60000;
                serialPort.Write(command);
            }
            catch (TimeoutException exc)
            {
                DebugMessage("ERASE: " + exc.Message);
                serialPort.ReadTimeout = 2000;
                return -1;
            }

            if (download_mode == 1)
            {
                byte[] buf = new byte[16];
                try
                {
                    serial_block_read(buf, 2);
                }
                catch (TimeoutException exc)
                {
                    DebugMessage("ERASE: " + exc.Message);
                    serialPort.ReadTimeout = 2000;
                    return -1;
                }
                if ((buf[0] == 0x4f) && (buf[1] == 0x4b)) // ok
                {

                }
                else
                {
                    DebugMessage("ERASE: ACK not correct");
                    serialPort.ReadTimeout = 2000;
                    return -1;
                }
            }
            else if ((download_mode == 2) || (download_mode == 3))
            {
                int echo_len;

                if (erase_mode == 0)
                {
                    // echo_len + 8 bytes are read into this 64-byte buffer, so a seras command of
                    // up to 56 characters fits.
                    echo_len = command.Length;
                    byte[] erase_8735_buff = new byte[64];
                    try
                    {
                        serial_block_read(erase_8735_buff, echo_len + 8);
                    }
                    catch (TimeoutException exc)
                    {
                        DebugMessage("ERASE: " + exc.Message);
                        serialPort.ReadTimeout = 2000;
                        return -1;
                    }
                    // Fails only when neither the prompt sequence nor the OK pair follows the
                    // echo.
                    if (((erase_8735_buff[echo_len + 1] != 0x24) || (erase_8735_buff[echo_len + 2] != 0x38) || (erase_8735_buff[echo_len + 3] != 0x37) || (erase_8735_buff[echo_len + 4] != 0x31) || (erase_8735_buff[echo_len + 5] != 0x30) || (erase_8735_buff[echo_len + 6] != 0x63) || (erase_8735_buff[echo_len + 7] != 0x3e)) && ((erase_8735_buff[echo_len + 1] != 0x4f) || (erase_8735_buff[echo_len + 2] != 0x4b)))
                    {
                        DebugMessage("ERASE: ACK not correct");
                        serialPort.ReadTimeout = 2000;
                        return -1;
                    }
                }
                else if (erase_mode == 1)
                {
                    // E.g. ceras 0 0 plus its newline is 10 characters: 18 bytes are read, and
                    // indexes 11 to 17 hold the answer that follows the echo.
                    echo_len = command.Length;
                    byte[] erase_8735_buff = new byte[32];
                    try
                    {
                        serial_block_read(erase_8735_buff, echo_len + 8);
                    }
                    catch (TimeoutException exc)
                    {
                        DebugMessage("ERASE: " + exc.Message);
                        serialPort.ReadTimeout = 2000;
                        return -1;
                    }
                    if (((erase_8735_buff[echo_len + 1] != 0x24) || (erase_8735_buff[echo_len + 2] != 0x38) || (erase_8735_buff[echo_len + 3] != 0x37) || (erase_8735_buff[echo_len + 4] != 0x31) || (erase_8735_buff[echo_len + 5] != 0x30) || (erase_8735_buff[echo_len + 6] != 0x63) || (erase_8735_buff[echo_len + 7] != 0x3e)) && ((erase_8735_buff[echo_len + 1] != 0x4f) || (erase_8735_buff[echo_len + 2] != 0x4b)))
                    {
                        DebugMessage("ERASE: ACK not correct");
                        serialPort.ReadTimeout = 2000;
                        return -1;
                    }
                }
            }
            serialPort.ReadTimeout = 2000;
            return 0;

        }

        /// <summary>
        /// Checks an erase by asking the device to hash the erased span and comparing with the
        /// SHA-256 of the same number of 0xFF bytes, the value erased flash reads as. Chip erase
        /// uses the image file's length; sector erase uses the erase offset and length. Modes 2 and
        /// 3 skip the check and return true.
        /// </summary>
        private bool VerifyAfterErase(int erase_mode, bool is_cmd)
        {
            bool verify = true;
            byte[] file_ff = null;
            byte[] hash_ff = null;
            long img_len = 0;
            DebugMessage("Hash Verify enabled");
            if((download_mode == 2) || (download_mode == 3))
            {
                return verify;
            }
            if (erase_mode == 1)
            {
                try
                {
                    FileInfo info;
                    if (is_cmd)
                    {
                        info = new FileInfo(CMD_textfile_read(CMD_setting_txtfilepath, 2));
                        if (CMD_textfile_read(CMD_setting_txtfilepath, 2) == "None")
                        {
                            verify = false;
                            Console.WriteLine("    Err: please add image file for hash verification of chip erase");
                            return verify;                           
                        }
                            
                    }
                    else
                    {
                        if (String.IsNullOrEmpty(textBoxFilename.Text))
                        {
                            verify = false;
                            DebugMessage("Err: please add image file for hash verification of chip erase");
                            return verify;
                        }
                        info = new FileInfo(textBoxFilename.Text);

                        if (info.Exists == false)
                        {
                            verify = false;
                            DebugMessage("Err: File not found");
                            return verify;
                        }
                    }

                    img_len = info.Length;
                    file_ff = new byte[info.Length];
                    for (int i = 0; i < file_ff.Length; ++i)
                    {
                        file_ff[i] = 0xFF;
                    }
                    var sha256 = new SHA256Managed();
                    var hash = sha256.ComputeHash(file_ff);
                    hash_ff = hash;
                    DebugMessage("Hash checking");
                    Console.WriteLine("    Hash checking");
                    int ret_hash = hash_verification(hash_ff, (int)img_len);

                    if (ret_hash != 0)
                    {
                        verify = false;
                        
                    }
                }
                catch (Exception exc)
                {
                    DebugMessage(exc.ToString());
                    verify = false;
                    return verify;
                }


            }
            else if (erase_mode == 0)
            {
                if (is_cmd)
                {
                    erase_flash_offset = CMD_textfile_read(CMD_setting_txtfilepath, 14);
                    erase_flash_length = CMD_textfile_read(CMD_setting_txtfilepath, 16);
                }
                else
                {
                    erase_flash_offset = textBoxEraseOffset.Text;
                    erase_flash_length = textBoxEraseLength.Text;
                }

                string hex_0x = "0x", hex_0X = "0X";
                int size;
                // A length containing 0x or 0X is hex, anything else decimal; e.g. 0x2000 and 8192
                // both build 8192 bytes of 0xFF.
                if(erase_flash_length.Contains(hex_0x) || erase_flash_length.Contains(hex_0X))
                {
                    file_ff = new byte[Convert.ToInt32(erase_flash_length, 16)];
                    size = Convert.ToInt32(erase_flash_length, 16);
                }
                else
                {
                    file_ff = new byte[Convert.ToInt32(erase_flash_length, 10)];
                    size = Convert.ToInt32(erase_flash_length, 10);
                }

                for (int i = 0; i < file_ff.Length; ++i)
                {
                    file_ff[i] = 0xFF;
                }
                var sha256 = new SHA256Managed();
                var hash = sha256.ComputeHash(file_ff);
                hash_ff = hash;

                DebugMessage("Hash checking");
                Console.WriteLine("    Hash checking");
                // size is passed on as decimal text even when the user typed hex.
                int ret_hash = hash_verification_withAddr(hash_ff, size.ToString(), erase_flash_offset);
                if (ret_hash != 0)
                {
                    verify = false;
                    
                }
            }
            return verify;

        }

        /// <summary>
        /// Runs an erase synchronously on the UI thread: copy the controls, connect, erase, verify
        /// when ticked, send disc in download mode 1 only, then close the port and show the result.
        /// The window stays busy for as long as the erase wait lasts, up to 60 s.
        /// </summary>
        private void EraseClick(object sender, RoutedEventArgs e)
        {
            labelResult.Visibility = Visibility.Hidden;
            buttonErase.IsEnabled = false;
            InvalidateVisual();

            baudrate_str = comboBoxBaud.Text;
            parity_idx = comboBoxParity.SelectedIndex;
            handshake_idx = comboBoxFlowCtrl.SelectedIndex;
            erase_mode_sel = comboBoxEraseMode.SelectedIndex;
            flash_io = comboBoxFlashIO.SelectedIndex;
            flash_pin = comboBoxFlashPin.SelectedIndex;
            erase_flash_offset = textBoxEraseOffset.Text;
            erase_flash_length = textBoxEraseLength.Text;
            connect_timeout = cbConnectTimeout.Text;
            interval = cbInterval.Text;

            bool verify_chk = true;


            if (comboBoxPort.SelectedItem != null)
            {
                port_name = comboBoxPort.SelectedItem.ToString();
            }
            else
            {
                MessageBox.Show("please select COM first. ");
                buttonErase.IsEnabled = true;
                return;
            }

            if (connection_start() != 0)
            {
                serialPort.Close();
                syncUARTstatus();
                buttonErase.IsEnabled = true;
                ShowResult(false);
            }
            else
            {
                if (Erase_progress(erase_mode_sel) != 0)
                {
                    serialPort.Close();
                    buttonErase.IsEnabled = true;
                    ShowResult(false);
                    return;
                }
                else
                {
                    if (checkVerify.IsChecked.Value)
                    {
                        verify_chk = VerifyAfterErase(erase_mode_sel, false);

                    }
                    if (download_mode == 1)
                    {
                        if (disconnect() < 0)
                        {
                            DebugMessage("Disconnect error");
                            serialPort.Close();
                            syncUARTstatus();
                            buttonErase.IsEnabled = true;
                            ShowResult(false);
                            return;
                        }
                    }
                    serialPort.Close();
                    DebugMessage("Disconnect");
                    if (verify_chk)
                    {
                        DebugMessage("ERASE: Success");
                        ShowResult(true);
                    }
                    else
                    {
                        DebugMessage("ERASE: Fail");
                        ShowResult(false);
                    }
                    buttonErase.IsEnabled = true;
                    InvalidateVisual();
                }
            }
        }

        /// <summary>
        /// Starts a flash read on read_worker. Offset and length come from the erase boxes, and the
        /// flash size picks the sector offset used by ReadFlash's setup erase. The Read button is
        /// hidden until the click sequence handled at the end of this class.
        /// </summary>
        private void ReadClick(object sender, RoutedEventArgs e)
        {
            flash_io = comboBoxFlashIO.SelectedIndex;
            flash_pin = comboBoxFlashPin.SelectedIndex;
            read_flash_offset = textBoxEraseOffset.Text;
            read_flash_length = textBoxEraseLength.Text;

            baudrate_str = comboBoxBaud.Text;
            parity_idx = comboBoxParity.SelectedIndex;
            handshake_idx = comboBoxFlowCtrl.SelectedIndex;
            connect_timeout = cbConnectTimeout.Text;
            interval = cbInterval.Text;

            // Rejects an empty offset or length, and an offset that is only the 0x prefix.
            if (!(!(read_flash_offset == "") && !(read_flash_length == "")) || (read_flash_offset == "0x"))
            {
                System.Windows.MessageBox.Show("Please set correct flash offset and length", "Wraning");
                return;
            }
            else
            {
                // Each flash size index selects a fixed sector offset for ReadFlash's setup seras;
                // indexes outside 0 to 5 fall back to the 2M value.
                switch (comboBoxFlashSize.SelectedIndex)
                {
                    case 0: //2M
                        seras_flash_offset = "0x981FF000";
                        break;
                    case 1: //32M
                        seras_flash_offset = "0x99FFF000";
                        break;
                    case 2: //16M
                        seras_flash_offset = "0x98FFF000";
                        break;
                    case 3: //8M
                        seras_flash_offset = "0x987FF000";
                        break;
                    case 4: //4M
                        seras_flash_offset = "0x983FF000";
                        break;
                    case 5: //1M
                        seras_flash_offset = "0x980FF000";
                        break;
                    default: // 2M
                        seras_flash_offset = "0x981FF000";
                        break;
                }
            }

            is_read = true;
            buttonRead.IsEnabled = false;
            labelResult.Visibility = Visibility.Hidden;
            progressXmodem.Value = 0;


            if (comboBoxPort.SelectedItem != null)
            {
                port_name = comboBoxPort.SelectedItem.ToString();
            }
            else
            {
                MessageBox.Show("please select COM first. ");
                buttonRead.IsEnabled = true;
                return;
            }

            if (connection_start() != 0)
            {
                serialPort.Close();
                syncUARTstatus();
                buttonRead.IsEnabled = true;
                ShowResult(false);
            }
            else
            {
                is_read = false;
                // The worker is built once and reused; read_worker_RunWorkerCompleted clears it so
                // the next click builds a fresh one.
                if (read_worker == null)
                {
                    read_worker = new BackgroundWorker();
                    read_worker.WorkerReportsProgress = true;
                    read_worker.DoWork += new DoWorkEventHandler(read_worker_DoWork);
                    read_worker.ProgressChanged += new ProgressChangedEventHandler(read_worker_ProgressChanged);
                    read_worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(read_worker_RunWorkerCompleted);
                    read_worker.WorkerSupportsCancellation = false;
                }
                read_worker.RunWorkerAsync();
            }
        }
        private void read_worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            progressXmodem.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// Closes the port if it is still open and sets the bar to 100 even after a failed read.
        /// </summary>
        private void read_worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (serialPort.IsOpen == true)
            {
                serialPort.Close();
            }
            progressXmodem.Value = 100;

            read_worker = null;
            buttonRead.IsEnabled = true;
        }

        /// <summary>
        /// A failed read closes the port directly; a good read still needs disc to succeed before
        /// the run counts as finished.
        /// </summary>
        private void read_worker_DoWork(object sender, DoWorkEventArgs e)
        {
            if (ReadFlash() != 0)
            {
                DebugMessage("Flash read fail!");
                ShowResult(false);
                serialPort.Close();
            }
            else if (disconnect() < 0)
            {
                DebugMessage("Disconnect error");
                serialPort.Close();
                syncUARTstatus();
                this.Dispatcher.Invoke((Action)(() => buttonRead.IsEnabled = true));
                ShowResult(false);
            }
            else
            {
                DebugMessage("Disconnect");
            }
            
        }

        /// <summary>
        /// Reads flash as text dumps and saves the raw bytes to a file named after the offset.
        /// Steps: ping, a one-sector seras whose 6-byte reply must end in the OK pair, a DW of
        /// length/4 words, then polling lines until all bytes arrive or the round budget runs out.
        /// Returns 0 on success, -1 on any failure.
        /// </summary>
        private int ReadFlash()
        {
            try
            {
                UInt32 read_offset = 0, read_length = 0;
                byte[] offset = new byte[3];
                string str;
                // Offset is hex text, length decimal bytes; dividing by 4 gives the word count,
                // e.g. 4096 bytes give 1024 words.
                read_offset = Convert.ToUInt32(read_flash_offset, 16);
                read_length = Convert.ToUInt32(read_flash_length) / 4;
                // Only the low 24 bits of the offset are kept and added to the dump base, e.g.
                // offset 0x2000 gives address text 98083000.
                offset[0] = (byte)(read_offset & 0xFF);
                offset[1] = (byte)((read_offset & 0xFFFF) >> 8);
                offset[2] = (byte)((read_offset & 0xFFFFFF) >> 16);

                string offset_bit = string.Format("{0:x}", (Convert.ToUInt32((offset[0]) + (offset[1] << 8) + (offset[2] << 16)) + 0X98081000));

                string length_bit = read_length.ToString();

                //Get Status
                DebugMessage("Flash read is processing...");

                string ping_command = "ping\n";
                try
                {
                    serialPort.Write(ping_command);
                }
                catch (TimeoutException exc)
                {
                    DebugMessage("ping Config: " + exc.Message);
                    return -1;
                }


                // The 6-byte reply is read next; bytes 4 and 5 must be the OK pair before the dump
                // is requested.
                string config_command = "seras " + seras_flash_offset + " 0x1000 " + flash_io + " " + flash_pin + "\n";
                try
                {
                    serialPort.Write(config_command);
                }
                catch (TimeoutException exc)
                {
                    DebugMessage("UART Config: " + exc.Message);
                    return -1;
                }

                byte[] sectors_buff = new byte[6];
                try
                {
                    serial_block_read(sectors_buff, sectors_buff.Length);
                }
                catch (TimeoutException exc)
                {
                    DebugMessage("UART Config: " + exc.Message);
                    return -1;
                }

                if ((sectors_buff[4] == 0x4f) && (sectors_buff[5] == 0x4b))
                {
                    string command = "DW " + offset_bit + " " + length_bit + "\n";
                    serialPort.Write(command);
                }
                else
                {
                    DebugMessage("Flash initialized failed");
                    return -1;
                }

                List<byte> dataList = new List<byte>();
                // Polling budget: 40 rounds up to 10 KB, else (words*3)/1024*4 rounds, tripled
                // below 1000000 baud. E.g. 40960 bytes is 10240 words, giving 120 rounds, or 360
                // at 460800 baud. Each round waits up to 20 ms plus reading time.
                int loop_all = ((int)(read_length * 4) / 1024) > 10 ? ((int)(read_length * 3) / 1024 * 4) : 40;
                if(serialPort.BaudRate < 1000000)
                {
                    loop_all *= 3;
                }

                int loop_all_copy = loop_all;
                int total_completed = 0;

                try
                {
                    while (true)
                    {
                        receivedEvent.WaitOne(TimeSpan.FromMilliseconds(20));
                        while (serialPort.BytesToRead != 0)//wait data recv complete.
                        {
                            //Get one line by uart
                            str = serialPort.ReadLine();
                            if (str == "")
                            {
                            }
                            else
                            {
                                // Each line is split on spaces; its first token is skipped and
                                // every other token is hex data converted by HexStringToBytes.
                                var strArray = stringToArray(str.ToString());
                                for (var i = 0; i < strArray.Length; i++)
                                {
                                    for (int j = 1; j < strArray[i].Length; j++)
                                    {
                                        byte[] spitHexBytes = HexStringToBytes(strArray[i][j]);
                                        for (int n = 0; n < spitHexBytes.Length; n++)
                                            dataList.Add(spitHexBytes[n]);
                                        total_completed += spitHexBytes.Length;
                                    }
                                }
                            }

                        }

                        loop_all -= 1;
                        if (loop_all == 0)
                        {
                            break;
                        }

                        // Percentage of bytes received, e.g. 2048 of 4096 bytes with read_length
                        // 1024 gives 50.
                        read_worker.ReportProgress(total_completed * 100 / (int)read_length / 4);

                        // Stops early once exactly the requested byte count has arrived; otherwise
                        // the round budget ends the loop.
                        if(total_completed == ((int)(read_length * 4)))
                        {
                            break;
                        }
                    }
                }
                catch
                {
                    return -1;
                }

                // The file is written to the current directory, e.g. offset 0x2000 writes
                // 0x2000.bin, replacing any file of that name.
                string fileName = string.Format("0x{0:x}", read_offset)+ ".bin";
                using (BinaryWriter writer = new BinaryWriter(File.Open(fileName, FileMode.Create)))
                {
                    if (dataList != null)
                    {
                        for (int i = 0; i < dataList.Count; i++)
                        {
                            writer.Write(dataList[i]);
                        }
                    }
                    else
                        return -1;

                    writer.Close();
                }
                DebugMessage("Flash read done!");
                ShowResult(true);
                return 0;
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.ToString());
                return -1;
            }
        }


        /// <summary>
        /// Converts hex text to bytes, taking pairs from the end, so the order is reversed:
        /// 12345678 gives 78 56 34 12. null or empty text returns null, and a trailing odd
        /// character is ignored.
        /// </summary>
        private byte[] HexStringToBytes(string hexString)
        {
            if (hexString == null || hexString.Equals(""))
            {
                return null;
            }
            hexString = hexString.ToUpper();

            int length = hexString.Length / 2;
            char[] hexChars = hexString.ToCharArray();
            byte[] d = new byte[length];
            int sum = 0;
            for (int i = length; i > 0; i--)
            {
                int pos = i * 2 - 1;
                d[sum] = (byte)(charToByte(hexChars[pos - 1]) << 4 | charToByte(hexChars[pos]));
                sum += 1;
            }
            return d;

        }

        /// <summary>
        /// Maps 0 to 9 and A to F onto 0 to 15; the caller uppercases first, and other characters
        /// are not checked.
        /// </summary>
        private byte charToByte(char c)
        {
            if (c >= 'A' && c <= 'F')
                return (byte)(c - 'A' + 10);
            else return (byte)(c - '0');
        }
        /// <summary>
        /// Splits text into non-empty lines and each line into non-empty space-separated tokens.
        /// </summary>
        private string[][] stringToArray(string lstString)
        {
            string[] arrayTmp = lstString.Split(new char[2] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            string[][] array = arrayTmp.Select(x => x.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).ToArray();
            return array;
        }

        /// <summary>
        /// Makes the board ready for download at the chosen baud. Opens at normal_baudrate, detects
        /// the mode, reads the flash pin and checks the baud; modes 2 and 3 then return 0, while
        /// modes 1 and 4 send the watchdog and ucfg commands and reopen at the download baud, mode
        /// 1 also pinging first and waiting for OK. Returns 0, -1, or -2 when a flash status tool
        /// already got its answer.
        /// </summary>
        private int connection_start()
        {
            byte[] buf = new byte[16];

            try
            {
                if (serialPort != null)
                {
                    serialPort.Close();
                }
                serialPort = new SerialPort(port_name, normal_baudrate, Parity.None, 8, StopBits.One);
                serialPort.ReadTimeout = 2000;
                serialPort.WriteTimeout = 2000;
                if (!serialPort.IsOpen)
                {
                    serialPort.Open();
                }
                serialPort.DiscardInBuffer();
                serialPort.DiscardOutBuffer();
            }
            catch (Exception exc)
            {
                DebugMessage("UART Open: " + exc.Message);
                return -1;
            }

            string config_command = null;
            download_mode = select_download_mode(false);
            // Runs on the UI thread because the pin combo box is updated; bw_DoWork also calls
            // this method for mode 4, from its worker thread.
            this.Dispatcher.Invoke((Action)(() =>
            {
                if (FlashPinSelect())
                {
                    comboBoxFlashPin.SelectedIndex = flashPinSel;
                    flash_pin = flashPinSel;
                }
                else
                {
                    flash_pin = comboBoxFlashPin.SelectedIndex;
                    DebugMessage("Flash Pin: failed.");
                    DebugMessage("Flash Pin: use selected flash pin to download or erase");
                }
            }));

            if (string.IsNullOrEmpty(baudrate_str) || (checkBaudRateAvail(baudrate_str) == false))
            {
                DebugMessage("UART Config: baud rate not correct");
                MessageBox.Show("UART Config: baud rate not correct");
                return -1;
            }

            // For the flash status tools, fsget or fsset is first tried on the console as it is;
            // if the answer arrives the job is done and -2 tells the caller not to start the
            // worker. Without an answer, setup continues and the worker sends the command after
            // the loader.
            if (is_flash_unlock == true)
            {
                if (is_reset == false)
                {
                    string flashstatus_cmd = "fsget "+flash_io+" "+flash_pin+"\n";
                    serialPort.Write("\r\n");
                    serialPort.Write(flashstatus_cmd);
                    Thread.Sleep(100);
                    String Data;
                    Data = serialPort.ReadExisting();
                    if (Data.Contains("fsgets"))
                    {
                        check_flash_status_res = Data.Substring(Data.IndexOf("fsgets") + 7, 10);
                        tbFlashStatus.Text = check_flash_status_res;
                        DebugMessage("Flash status is " + check_flash_status_res);
                        is_flash_unlock = false;
                        return -2;
                    }
                }
                else 
                {
                    string flashstatus_cmd = "fsset " + set_flash_status + " " + flash_io + " " + flash_pin + "\n";
                    serialPort.Write("\r\n");
                    serialPort.Write(flashstatus_cmd);
                    Thread.Sleep(1000);
                    String Data;
                    Data = serialPort.ReadExisting();
                    if (Data.Contains("fssets"))
                    {
                        String Result;
                        Result = Data.Substring(Data.IndexOf("fssets") + 7, 10);
                        set_flash_status_res = Result;
                        lbResetResult.Content = Result;
                        DebugMessage("After reset, the flash status is " + Result);
                        is_reset = false;
                        is_flash_unlock = false;
                        return -2;
                    }
                }
            }

            if ((download_mode == 2) || (download_mode == 3))
            {
                return 0;
            }
            else if ((download_mode == 1) || (download_mode == 4))
            {
                //WDT close and PING
                if (download_mode == 1)//in mode 2\3 , flashloader only set 115200
                {
                    // Ping retries split connect_timeout into interval-long waits. E.g. timeout 5
                    // and interval 2: 3 tries, the last with a 1 s timeout; timeout 4 and interval
                    // 2: 2 tries of 2 s. An interval of 0 throws on the division.
                    serialPort.ReadTimeout = System.Convert.ToInt32(interval) * 1000;
                    int ping_times;
                    int ping_index = 0;
                    bool check_again = (System.Convert.ToInt32(connect_timeout) % System.Convert.ToInt32(interval)) != 0;
                    if (check_again == false)
                    {
                        ping_times = System.Convert.ToInt32(connect_timeout) / System.Convert.ToInt32(interval);
                    }
                    else
                    {
                        ping_times = System.Convert.ToInt32(connect_timeout) / System.Convert.ToInt32(interval) + 1;
                    }

                    while (ping_times != 0)
                    {
                        if (ping() == 0)
                            break;
                        ping_times--;
                        ping_index++;
                        DebugMessage("[ping] try " + ping_index + " times");
                        if (check_again && (ping_times == 1))
                        {
                            serialPort.ReadTimeout = (System.Convert.ToInt32(connect_timeout) % System.Convert.ToInt32(interval) * 1000);
                        }
                        
                    }
                    // ping_times reaches 0 only when every try failed.
                    if (ping_times == 0)
                    {
                        DebugMessage("PING: fail");
                        return -1;
                    }

                }


                serialPort.ReadTimeout = 2000;

                // Sent in both modes 1 and 4; its two reply bytes are read and discarded.
                string wdtclose_command = "EW 40002800 7EFFFFFF\n";
                try
                {
                    serialPort.Write(wdtclose_command);
                    serialPort.Read(buf, 0, 2);
                }
                catch (TimeoutException exc)
                {
                    DebugMessage("WDT Config: " + exc.Message);
                    return -1;
                }
                //UART config
                config_command = "ucfg " + baudrate_str + " " + parity_idx + " " + handshake_idx + "\n";
                // ucfg switches the device's UART to the chosen baud, parity and flow control; the
                // device then answers at the new settings, which is why the port is rebuilt below
                // before the OK is read.
                try
                {
                    serialPort.Write(config_command);
                }
                catch (TimeoutException exc)
                {
                    DebugMessage("UART Config: " + exc.Message);
                    return -1;
                }
            }
            else
            {
                DebugMessage("Err: Select Download Mode");
                return -1;
            }
            // Gives the device 100 ms to apply ucfg before the host side switches.
            Thread.Sleep(100);

            // Rebuilds the port with the download baud, parity and RTS handshake so it matches the
            // ucfg just sent.
            serialPort.Close();
            serialPort = new SerialPort(port_name, Convert.ToInt32 (baudrate_str), parity_table[parity_idx], 8, StopBits.One);
            serialPort.ReadTimeout = serial_timeout;
            serialPort.WriteTimeout = serial_timeout;
            if (handshake_idx == 1)
            {
                serialPort.Handshake = Handshake.RequestToSend;
            }
            serialPort.Open();

            // Only mode 1 sends the OK pair after ucfg.
            if (download_mode == 1)
            {
                try
                {
                    serial_block_read(buf, 2);
                }
                catch (TimeoutException exc)
                {
                    DebugMessage("UART Config: " + exc.Message);
                    return -1;
                }
                if ((buf[0] == 0x4f) && (buf[1] == 0x4b)) // ok
                {

                }
                else
                {
                    DebugMessage("UART Config: ACK not correct");
                    return -1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Erase mode 1 (whole chip) needs no offset or length, so both boxes are disabled; mode 0
        /// enables them.
        /// </summary>
        private void SwitchFlashEraseOption(int mode)
        {
            
            textBoxEraseOffset.IsEnabled = true;
            textBoxEraseLength.IsEnabled = true;
            switch (mode)
            {
                case 0:
                    break;

                case 1:
                    textBoxEraseOffset.IsEnabled = false;
                    textBoxEraseLength.IsEnabled = false;
                    break;
            }
        }

        private void onEraseModeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.IsInitialized)
            {
                SwitchFlashEraseOption(comboBoxEraseMode.SelectedIndex);
            }
        }

        /// <summary>
        /// Saves the window state to setting.xml in the exact element order __load_setting expects;
        /// skipped for CMD runs. Combo boxes are stored by index and check boxes as True or False
        /// text.
        /// </summary>
        private void onClosed(object sender, EventArgs e)
        {
            if (is_CMD == false)
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.OmitXmlDeclaration = true;
                settings.NewLineOnAttributes = true;
                XmlWriter writer = XmlWriter.Create("setting.xml", settings);

                writer.WriteStartElement("info");

                string ver = version_major + "." +
                             version_minor + "." +
                             version_patch;
                writer.WriteElementString("version", ver);
                var filePath = Process.GetCurrentProcess().MainModule.FileName;
                // The build stamp is the last write time of the executable's file name looked up
                // in the current directory.
                DateTime lastModified = System.IO.File.GetLastWriteTime(System.IO.Path.GetFileName(filePath));
                writer.WriteElementString("build", lastModified.ToString());

                writer.WriteStartElement("setting");

                writer.WriteStartElement("hs_firmware");
                writer.WriteElementString("hsfilename", textBoxFilename.Text);
                writer.WriteElementString("hsaddress", textBoxAddress.Text);
                writer.WriteEndElement();

                writer.WriteElementString("mode", comboBoxMode.SelectedIndex.ToString());

                writer.WriteStartElement("flash_opt");
                writer.WriteElementString("flashIO", comboBoxFlashIO.SelectedIndex.ToString());
                writer.WriteElementString("flashPin", comboBoxFlashPin.SelectedIndex.ToString());
                writer.WriteElementString("fwidx", comboBoxFwIdx.SelectedIndex.ToString());
                writer.WriteElementString("offset", textBoxOffset.Text);
                writer.WriteEndElement();


                writer.WriteStartElement("uart_opt");
                writer.WriteElementString("port", comboBoxPort.SelectedIndex.ToString());
                writer.WriteElementString("baudrate", comboBoxBaud.Text);
                writer.WriteElementString("parity", comboBoxParity.SelectedIndex.ToString());
                writer.WriteElementString("flowctrl", comboBoxFlowCtrl.SelectedIndex.ToString());
                writer.WriteEndElement();


                writer.WriteStartElement("download_setting");
                // The setting read at start is saved back, so a forced flashloader mode (4) is kept
                // even when this session never connected.
                writer.WriteElementString("download_mode", download_mode_setting.ToString());
                writer.WriteElementString("connect_timeout_idx", cbConnectTimeout.SelectedIndex.ToString());
                writer.WriteElementString("interval_idx", cbInterval.SelectedIndex.ToString());
                writer.WriteEndElement();

                writer.WriteStartElement("erase_opt");
                writer.WriteElementString("eraseoffset", textBoxEraseOffset.Text);
                writer.WriteElementString("eraselength", textBoxEraseLength.Text);
                writer.WriteElementString("erasemode", comboBoxEraseMode.SelectedIndex.ToString());
                writer.WriteEndElement();

                // Saved from the keep system data box, which the download click reads into
                // is_skip_sys_data.
                writer.WriteElementString("keep_sys_data", checkSkipSysData.IsChecked.ToString());


                writer.WriteElementString("verify", checkVerify.IsChecked.ToString());
                writer.WriteElementString("erase", checkErase.IsChecked.ToString());

                writer.WriteStartElement("customize");
                writer.WriteElementString("serialtimeout", serial_timeout.ToString());
                writer.WriteElementString("normalbaud", normal_baudrate.ToString());
                writer.WriteEndElement();

                writer.WriteStartElement("encrypt_tool");
                writer.WriteElementString("ipaddress", tbIpAddress.Text);
                writer.WriteElementString("port", tbPort.Text);
                writer.WriteElementString("CApath", tbCAPath.Text);
                writer.WriteElementString("IsGivenKeys", rbGivenKeys.IsChecked.ToString());
                writer.WriteElementString("IsSSLAuthen", rbSSLAuthen.IsChecked.ToString());
                writer.WriteElementString("EncKey", tbEncKey.Text);
                writer.WriteElementString("HashKey", tbHashKey.Text);
                writer.WriteElementString("IsProgram", cbProgram.IsChecked.ToString());
                writer.WriteElementString("PartOffset", tbPartOffset.Text);
                writer.WriteElementString("BootOffset", tbBootOffset.Text);
                writer.WriteElementString("BootLength", tbBootLen.Text);

                writer.WriteEndElement();

                writer.WriteEndElement();

                writer.WriteEndElement();

                writer.Flush();
                writer.Close();
            }
        }

        /// <summary>
        /// Fills systemData from the controls: creates a 4096-byte all-0xFF buffer on first use,
        /// then writes byte 8 from the OTA trigger controls, byte 0x21 from the flash mode, bytes
        /// 0x24 and 0x25 from the flash ID (low byte first) and byte 0x27 from the flash size. All
        /// other bytes keep what was loaded or 0xFF.
        /// </summary>
        private void generate_sysdata()
        {
            uint flash_id;
            byte last_boot_idx;

            if (systemData == null)
            {
                systemData = new byte[4096];
                for (int i = 0; i < 4096; i++)//as empty, wide read un-access region won't get segment Exception
                    systemData[i] = 0xff;
            }


            // Bit layout: pin index in the low bits, port in bit 5, level in bit 7, bit 6 kept
            // from the old byte. E.g. pin 3, port 1, level 1 over 0xFF gives 0x40|3|0x20|0x80 =
            // 0xE3. Unchecked writes 0xFF, which updateSystemDataOnUI reads as disabled.
            if (checkOldOTAtrigger.IsChecked == true)
            {
                last_boot_idx = (byte)(systemData[8] & 0x40);
                last_boot_idx |= (byte)(comboBoxPin.SelectedIndex);
                last_boot_idx |= (byte)(comboBoxFlashPort.SelectedIndex << 5);
                last_boot_idx |= (byte)(comboBoxLevel.SelectedIndex << 7);
                systemData[8] = last_boot_idx;
            }
            else
            {
                systemData[8] = (0xFF);
            }

            switch (comboBoxFlashMode.SelectedIndex)
            {
                case 0:
                    systemData[0x21] = 0xFF;
                    break;
                case 1:
                    systemData[0x21] = 0x7F;
                    break;
                case 2:
                    systemData[0x21] = 0x3F;
                    break;
                case 3:
                    systemData[0x21] = 0x1F;
                    break;
                case 4:
                    systemData[0x21] = 0x0F;
                    break;
                case 5:
                    systemData[0x21] = 0x07;
                    break;
            }

            // An empty ID becomes 0xFFFF; e.g. 0x1234 stores 0x34 at 0x24 and 0x12 at 0x25.
            if (string.IsNullOrEmpty(textBoxFlashID.Text))
            {
                textBoxFlashID.Text = "0xFFFF";
            }
            flash_id = System.Convert.ToUInt32(textBoxFlashID.Text, 16);
            systemData[0x24] = (byte)(flash_id & 0xFF);
            systemData[0x25] = (byte)((flash_id >> 8) & 0xFF);

            // Indexes 0 to 5 map to 255, 127, 63, 31, 15 and 3; updateSystemDataOnUI maps these
            // back, and other indexes leave the byte as it was.
            switch (comboBoxFlashSize.SelectedIndex)
            {
                case 0:
                    systemData[0x27] = 255;
                    break;
                case 1:
                    systemData[0x27] = 127;
                    break;
                case 2:
                    systemData[0x27] = 63;
                    break;
                case 3:
                    systemData[0x27] = 31;
                    break;
                case 4:
                    systemData[0x27] = 15;
                    break;
                case 5:
                    systemData[0x27] = 3;
                    break;

            }
        }

        /// <summary>
        /// Inverse of generate_sysdata, decoding the same bytes into the controls. Byte 8 equal to
        /// 0xFF unchecks the trigger; otherwise pin is bits 0 to 4, port bit 5 and level bit 7,
        /// e.g. 0xE3 gives 3, 1 and 1. Unknown mode or size bytes leave those combo boxes
        /// unchanged.
        /// </summary>
        public void updateSystemDataOnUI()
        {
            byte last_boot_idx;
            uint flash_id;


            last_boot_idx = systemData[8];
            if (last_boot_idx == 0xff)
            {
                checkOldOTAtrigger.IsChecked = false;
                comboBoxPin.SelectedIndex = 0;
                comboBoxFlashPort.SelectedIndex = 0;
                comboBoxLevel.SelectedIndex = 0;
            }
            else
            {
                checkOldOTAtrigger.IsChecked = true;
                comboBoxPin.SelectedIndex = last_boot_idx & 0x1f;
                comboBoxFlashPort.SelectedIndex = (last_boot_idx & 0x20) >> 5;
                comboBoxLevel.SelectedIndex = (last_boot_idx & 0x80) >> 7;
            }



            switch (systemData[0x21])
            {
                case 0xFF:
                    comboBoxFlashMode.SelectedIndex = 0;
                    break;
                case 0x7F:
                    comboBoxFlashMode.SelectedIndex = 1;
                    break;
                case 0x3F:
                    comboBoxFlashMode.SelectedIndex = 2;
                    break;
                case 0x1F:
                    comboBoxFlashMode.SelectedIndex = 3;
                    break;
                case 0x0F:
                    comboBoxFlashMode.SelectedIndex = 4;
                    break;
                case 0x07:
                    comboBoxFlashMode.SelectedIndex = 5;
                    break;
            }
            flash_id = systemData[0x24] + ((uint)systemData[0x25] << 8);
            textBoxFlashID.Text = "0x" + Convert.ToString(flash_id, 16).ToUpper();
            switch (systemData[0x27])
            {
                case 0xFF:
                    comboBoxFlashSize.SelectedIndex = 0;
                    break;
                case 0x7F:
                    comboBoxFlashSize.SelectedIndex = 1;
                    break;
                case 0x3F:
                    comboBoxFlashSize.SelectedIndex = 2;
                    break;
                case 0x1F:
                    comboBoxFlashSize.SelectedIndex = 3;
                    break;
                case 0x0F:
                    comboBoxFlashSize.SelectedIndex = 4;
                    break;
                case 0x03:
                    comboBoxFlashSize.SelectedIndex = 5;
                    break;

            }
        }

        /// <summary>
        /// Loads a system data file with one Read of up to 4096 bytes, so a shorter file leaves the
        /// remaining bytes as they were, zero in a new buffer, and then shows the result in the
        /// controls.
        /// </summary>
        private void buttonLoad_Click(object sender, RoutedEventArgs e)
        {

            OpenFileDialog fd = new OpenFileDialog();
            fd.FileName = "system.bin";

            if (fd.ShowDialog() == true)
            {
                textBoxSysBin.Text = fd.FileName;
                fd.InitialDirectory = System.IO.Path.GetDirectoryName(fd.FileName);

                using (Stream stream = File.Open(fd.FileName, FileMode.Open))
                {
                    if (systemData == null)
                    {
                        systemData = new byte[4096];
                    }
                    stream.Read(systemData, 0, 4096);

                    updateSystemDataOnUI();
                    stream.Close();
                }
            }
        }

        /// <summary>
        /// Regenerates systemData from the controls before handing it to Form2 with base address 0
        /// and this window as parent.
        /// </summary>
        private void buttonEdit_Click(object sender, RoutedEventArgs e)
        {

            generate_sysdata();

            table = new Form2();
            table.SetMemoryBuffer(systemData);
            table.SetBaseAddr(0);
            table.SetParentForm(this);
            table.Show();

        }

        /// <summary>
        /// Regenerates from the controls first, so unsaved control changes are included, then
        /// writes exactly 0x1000 bytes.
        /// </summary>
        private void buttonSave_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog fd = new SaveFileDialog();
            fd.FileName = "system.bin";
            if (fd.ShowDialog() == true)
            {
                generate_sysdata();

                using (BinaryWriter writer = new BinaryWriter(new FileStream((fd.FileName), FileMode.Create)))
                {
                    writer.Write(systemData, 0, 0x1000);
                    writer.Close();
                }

            }
        }

        /// <summary>
        /// Appends one binary to the output image: pads with 0xFF until waddr reaches the hex start
        /// address, then copies the file in 1024-byte blocks and advances waddr. An empty address
        /// appends right after the previous binary; an address below waddr adds no padding.
        /// </summary>
        void concat_image(string image_path, string iamge_addr, ref uint waddr, BinaryWriter bw)
        {
            Stream sr;
            UInt32 iaddr;
            int read_len;
            byte[] buffer = new byte[1024];
            byte fill_data = 0xFF;

            sr = File.Open(image_path, FileMode.Open);

            if (iamge_addr != "")
            {
                iaddr = Convert.ToUInt32(iamge_addr, 16);
                while (waddr < iaddr)
                {
                    bw.Write(fill_data);
                    waddr++;
                }
            }
            read_len = sr.Read(buffer, 0, 1024);
            while (read_len != 0)
            {
                bw.Write(buffer, 0, read_len);
                waddr += (UInt32)read_len;
                read_len = sr.Read(buffer, 0, 1024);
            }
            sr.Close();

        }
        /// <summary>
        /// Worker body for Generate; the whole write is marshalled onto the UI thread with
        /// Dispatcher.Invoke because it reads check boxes and text boxes, so the window is busy
        /// while it runs. Binaries are written in order Bin1 to Bin10, the order
        /// buttonGenerate_Click's overlap check assumes.
        /// </summary>
        private void ImageGenerate(object sender, DoWorkEventArgs e)
        {
            uint waddr = 0;
            this.Dispatcher.Invoke((Action)(() =>
            {
                using (BinaryWriter bw = new BinaryWriter(new FileStream((string)e.Argument, FileMode.Create)))
                {
                    if (checkBoxBin1.IsChecked == true)
                    {
                        concat_image(textBoxBin1.Text, textBoxOffset1.Text, ref waddr, bw);
                    }
                    if (checkBoxBin2.IsChecked == true)
                    {
                        concat_image(textBoxBin2.Text, textBoxOffset2.Text, ref waddr, bw);
                    }
                    if (checkBoxBin3.IsChecked == true)
                    {
                        concat_image(textBoxBin3.Text, textBoxOffset3.Text, ref waddr, bw);
                    }
                    if (checkBoxBin4.IsChecked == true)
                    {
                        concat_image(textBoxBin4.Text, textBoxOffset4.Text, ref waddr, bw);
                    }
                    if (checkBoxBin5.IsChecked == true)
                    {
                        concat_image(textBoxBin5.Text, textBoxOffset5.Text, ref waddr, bw);
                    }
                    if (checkBoxBin6.IsChecked == true)
                    {
                        concat_image(textBoxBin6.Text, textBoxOffset6.Text, ref waddr, bw);
                    }
                    if (checkBoxBin7.IsChecked == true)
                    {
                        concat_image(textBoxBin7.Text, textBoxOffset7.Text, ref waddr, bw);
                    }
                    if (checkBoxBin8.IsChecked == true)
                    {
                        concat_image(textBoxBin8.Text, textBoxOffset8.Text, ref waddr, bw);
                    }
                    if (checkBoxBin9.IsChecked == true)
                    {
                        concat_image(textBoxBin9.Text, textBoxOffset9.Text, ref waddr, bw);
                    }
                    if (checkBoxBin10.IsChecked == true)
                    {
                        concat_image(textBoxBin10.Text, textBoxOffset10.Text, ref waddr, bw);
                    }

                    bw.Flush();
                    bw.Close();
                }            
            }));
        }

        /// <summary>
        /// Toggles the row's path box and browse button; the offset box is enabled only when it was
        /// disabled and is not read-only, and disabled otherwise.
        /// </summary>
        private void checkBoxBin1_Click(object sender, RoutedEventArgs e)
        {
            if (textBoxBin1.IsEnabled == false)
                textBoxBin1.IsEnabled = true;
            else
                textBoxBin1.IsEnabled = false;
            if (buttonBrowseBin1.IsEnabled == false)
                buttonBrowseBin1.IsEnabled = true;
            else
                buttonBrowseBin1.IsEnabled = false;
            if (textBoxOffset1.IsEnabled == false && textBoxOffset1.IsReadOnly == false)
                textBoxOffset1.IsEnabled = true;
            else
                textBoxOffset1.IsEnabled = false;

        }

        private void checkBoxBin2_Click(object sender, RoutedEventArgs e)
        {
            if (textBoxBin2.IsEnabled == false)
                textBoxBin2.IsEnabled = true;
            else
                textBoxBin2.IsEnabled = false;
            if (buttonBrowseBin2.IsEnabled == false)
                buttonBrowseBin2.IsEnabled = true;
            else
                buttonBrowseBin2.IsEnabled = false;
            if (textBoxOffset2.IsEnabled == false && textBoxOffset2.IsReadOnly == false)
                textBoxOffset2.IsEnabled = true;
            else
                textBoxOffset2.IsEnabled = false;
        }

        private void checkBoxBin3_Click(object sender, RoutedEventArgs e)
        {
            if (textBoxBin3.IsEnabled == false)
                textBoxBin3.IsEnabled = true;
            else
                textBoxBin3.IsEnabled = false;
            if (buttonBrowseBin3.IsEnabled == false)
                buttonBrowseBin3.IsEnabled = true;
            else
                buttonBrowseBin3.IsEnabled = false;
            if (textBoxOffset3.IsEnabled == false && textBoxOffset3.IsReadOnly == false)
                textBoxOffset3.IsEnabled = true;
            else
                textBoxOffset3.IsEnabled = false;
        }

        private void checkBoxBin4_Click(object sender, RoutedEventArgs e)
        {
            if (textBoxBin4.IsEnabled == false)
                textBoxBin4.IsEnabled = true;
            else
                textBoxBin4.IsEnabled = false;
            if (buttonBrowseBin4.IsEnabled == false)
                buttonBrowseBin4.IsEnabled = true;
            else
                buttonBrowseBin4.IsEnabled = false;
            if (textBoxOffset4.IsEnabled == false && textBoxOffset4.IsReadOnly == false)
                textBoxOffset4.IsEnabled = true;
            else
                textBoxOffset4.IsEnabled = false;
        }

        private void checkBoxBin5_Click(object sender, RoutedEventArgs e)
        {
            if (textBoxBin5.IsEnabled == false)
                textBoxBin5.IsEnabled = true;
            else
                textBoxBin5.IsEnabled = false;
            if (buttonBrowseBin5.IsEnabled == false)
                buttonBrowseBin5.IsEnabled = true;
            else
                buttonBrowseBin5.IsEnabled = false;
            if (textBoxOffset5.IsEnabled == false && textBoxOffset5.IsReadOnly == false)
                textBoxOffset5.IsEnabled = true;
            else
                textBoxOffset5.IsEnabled = false;
        }

        private void checkBoxBin6_Click(object sender, RoutedEventArgs e)
        {
            if (textBoxBin6.IsEnabled == false)
                textBoxBin6.IsEnabled = true;
            else
                textBoxBin6.IsEnabled = false;
            if (buttonBrowseBin6.IsEnabled == false)
                buttonBrowseBin6.IsEnabled = true;
            else
                buttonBrowseBin6.IsEnabled = false;
            if (textBoxOffset6.IsEnabled == false && textBoxOffset6.IsReadOnly == false)
                textBoxOffset6.IsEnabled = true;
            else
                textBoxOffset6.IsEnabled = false;
        }

        private void checkBoxBin7_Click(object sender, RoutedEventArgs e)
        {
            if (textBoxBin7.IsEnabled == false)
                textBoxBin7.IsEnabled = true;
            else
                textBoxBin7.IsEnabled = false;
            if (buttonBrowseBin7.IsEnabled == false)
                buttonBrowseBin7.IsEnabled = true;
            else
                buttonBrowseBin7.IsEnabled = false;
            if (textBoxOffset7.IsEnabled == false && textBoxOffset7.IsReadOnly == false)
                textBoxOffset7.IsEnabled = true;
            else
                textBoxOffset7.IsEnabled = false;
        }

        private void checkBoxBin8_Click(object sender, RoutedEventArgs e)
        {
            if (textBoxBin8.IsEnabled == false)
                textBoxBin8.IsEnabled = true;
            else
                textBoxBin8.IsEnabled = false;
            if (buttonBrowseBin8.IsEnabled == false)
                buttonBrowseBin8.IsEnabled = true;
            else
                buttonBrowseBin8.IsEnabled = false;
            if (textBoxOffset8.IsEnabled == false && textBoxOffset8.IsReadOnly == false)
                textBoxOffset8.IsEnabled = true;
            else
                textBoxOffset8.IsEnabled = false;
        }

        private void checkBoxBin9_Click(object sender, RoutedEventArgs e)
        {
            if (textBoxBin9.IsEnabled == false)
                textBoxBin9.IsEnabled = true;
            else
                textBoxBin9.IsEnabled = false;
            if (buttonBrowseBin9.IsEnabled == false)
                buttonBrowseBin9.IsEnabled = true;
            else
                buttonBrowseBin9.IsEnabled = false;
            if (textBoxOffset9.IsEnabled == false && textBoxOffset9.IsReadOnly == false)
                textBoxOffset9.IsEnabled = true;
            else
                textBoxOffset9.IsEnabled = false;
        }

        private void checkBoxBin10_Click(object sender, RoutedEventArgs e)
        {
            if (textBoxBin10.IsEnabled == false)
                textBoxBin10.IsEnabled = true;
            else
                textBoxBin10.IsEnabled = false;
            if (buttonBrowseBin10.IsEnabled == false)
                buttonBrowseBin10.IsEnabled = true;
            else
                buttonBrowseBin10.IsEnabled = false;
            if (textBoxOffset10.IsEnabled == false && textBoxOffset10.IsReadOnly == false)
                textBoxOffset10.IsEnabled = true;
            else
                textBoxOffset10.IsEnabled = false;
        }

        /// <summary>
        /// A cancelled dialog leaves FileName empty, so the path box keeps its text.
        /// </summary>
        private void buttonBrowseBin1_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();

            ofd.ShowDialog();
            if (string.IsNullOrEmpty(ofd.FileName)) // cancel,empty
            {
                return;
            }
            textBoxBin1.Text = ofd.FileName;
        }

        private void buttonBrowseBin2_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();

            ofd.ShowDialog();
            if (string.IsNullOrEmpty(ofd.FileName)) // cancel,empty
            {
                return;
            }
            textBoxBin2.Text = ofd.FileName;
        }

        private void buttonBrowseBin3_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();

            ofd.ShowDialog();
            if (string.IsNullOrEmpty(ofd.FileName)) // cancel,empty
            {
                return;
            }
            textBoxBin3.Text = ofd.FileName;
        }

        private void buttonBrowseBin4_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();

            ofd.ShowDialog();
            if (string.IsNullOrEmpty(ofd.FileName)) // cancel,empty
            {
                return;
            }
            textBoxBin4.Text = ofd.FileName;
        }

        private void buttonBrowseBin5_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();

            ofd.ShowDialog();
            if (string.IsNullOrEmpty(ofd.FileName)) // cancel,empty
            {
                return;
            }
            textBoxBin5.Text = ofd.FileName;
        }

        private void buttonBrowseBin6_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();

            ofd.ShowDialog();
            if (string.IsNullOrEmpty(ofd.FileName)) // cancel,empty
            {
                return;
            }
            textBoxBin6.Text = ofd.FileName;
        }

        private void buttonBrowseBin7_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();

            ofd.ShowDialog();
            if (string.IsNullOrEmpty(ofd.FileName)) // cancel,empty
            {
                return;
            }
            textBoxBin7.Text = ofd.FileName;
        }

        private void buttonBrowseBin8_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();

            ofd.ShowDialog();
            if (string.IsNullOrEmpty(ofd.FileName)) // cancel,empty
            {
                return;
            }
            textBoxBin8.Text = ofd.FileName;
        }

        private void buttonBrowseBin9_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();

            ofd.ShowDialog();
            if (string.IsNullOrEmpty(ofd.FileName)) // cancel,empty
            {
                return;
            }
            textBoxBin9.Text = ofd.FileName;
        }

        private void buttonBrowseBin10_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();

            ofd.ShowDialog();
            if (string.IsNullOrEmpty(ofd.FileName)) // cancel,empty
            {
                return;
            }
            textBoxBin10.Text = ofd.FileName;
        }

        /// <summary>
        /// Accepts empty text, which means append after the previous binary, or anything
        /// Convert.ToUInt32 parses as hex, with or without 0x.
        /// </summary>
        private bool flash_addr_validate(string str)
        {
            uint flash_addr;
            if (str == "")
                return true;
            try
            {
                flash_addr = Convert.ToUInt32(str, 16);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Where Generate places a ticked Bin: its hex offset, or prev_end (the end of the previous
        /// ticked Bin) when the box is empty, since concat_image then appends the binary directly.
        /// </summary>
        private long bin_start(string offset, long prev_end)
        {
            // E.g. offset 2000 returns 0x2000 whatever prev_end is; non-hex text would throw,
            // which is why flash_addr_validate runs first.
            if (offset == "")
                return prev_end;
            return Convert.ToUInt32(offset, 16);
        }
        /// <summary>
        /// Checks the Generate settings before writing: every ticked binary must exist, its offset
        /// must parse, ticked binaries may not overlap in order, and the end must fit the chosen
        /// flash size. Only then is generate_worker started with the output path.
        /// </summary>
        private void buttonGenerate_Click(object sender, EventArgs e)
        {
            SaveFileDialog fd = new SaveFileDialog();
            fd.FileName = "flash.bin";
            long flash_offset = 0;
            Int64 MB;
            if (fd.ShowDialog() == true)
            {
                if (checkBoxBin1.IsChecked == true && !File.Exists(textBoxBin1.Text))
                {
                    MessageBox.Show("Bin1 file doesn't exist!");
                    return;
                }
                if (checkBoxBin2.IsChecked == true && !File.Exists(textBoxBin2.Text))
                {
                    MessageBox.Show("Bin2 file doesn't exist!");
                    return;
                }
                if (checkBoxBin3.IsChecked == true && !File.Exists(textBoxBin3.Text))
                {
                    MessageBox.Show("Bin3 file doesn't exist!");
                    return;
                }
                if (checkBoxBin4.IsChecked == true && !File.Exists(textBoxBin4.Text))
                {
                    MessageBox.Show("Bin4 file doesn't exist!");
                    return;
                }
                if (checkBoxBin5.IsChecked == true && !File.Exists(textBoxBin5.Text))
                {
                    MessageBox.Show("Bin5 file doesn't exist!");
                    return;
                }
                if (checkBoxBin6.IsChecked == true && !File.Exists(textBoxBin6.Text))
                {
                    MessageBox.Show("Bin6 file doesn't exist!");
                    return;
                }
                if (checkBoxBin7.IsChecked == true && !File.Exists(textBoxBin7.Text))
                {
                    MessageBox.Show("Bin7 file doesn't exist!");
                    return;
                }
                if (checkBoxBin8.IsChecked == true && !File.Exists(textBoxBin8.Text))
                {
                    MessageBox.Show("Bin8 file doesn't exist!");
                    return;
                }
                if (checkBoxBin9.IsChecked == true && !File.Exists(textBoxBin9.Text))
                {
                    MessageBox.Show("Bin9 file doesn't exist!");
                    return;
                }
                if (checkBoxBin10.IsChecked == true && !File.Exists(textBoxBin10.Text))
                {
                    MessageBox.Show("Bin10 file doesn't exist!");
                    return;
                }
                CheckBox[] bin_checks = { checkBoxBin1, checkBoxBin2, checkBoxBin3, checkBoxBin4, checkBoxBin5, checkBoxBin6, checkBoxBin7, checkBoxBin8, checkBoxBin9, checkBoxBin10 };
                TextBox[] bin_offsets = { textBoxOffset1, textBoxOffset2, textBoxOffset3, textBoxOffset4, textBoxOffset5, textBoxOffset6, textBoxOffset7, textBoxOffset8, textBoxOffset9, textBoxOffset10 };
                for (int i = 0; i < 10; i++)
                {
                    if (bin_checks[i].IsChecked == true && !flash_addr_validate(bin_offsets[i].Text))
                    {
                        MessageBox.Show("Bin" + (i + 1) + " offset is not a valid hex address!");
                        return;
                    }
                }
                // The flash size index picks the capacity in bytes, 2M (0x200000) by default.
                switch (comboBoxFlashSize.SelectedIndex)
                {
                    case 1: //32M
                        flashSize = 0x2000000;
                        break;
                    case 2: //16M
                        flashSize = 0x1000000;
                        break;
                    case 3: //8M
                        flashSize = 0x800000;
                        break;
                    case 4: //4M
                        flashSize = 0x400000;
                        break;
                    case 5: //1M
                        flashSize = 0x100000;
                        break;
                    default: // 2M
                        flashSize = 0x200000;
                        break;

                }
                // flash_offset tracks where the previous ticked binary ends. E.g. Bin1 at 0 with
                // 0x3000 bytes ends at 0x3000; Bin2 at offset 2000 then starts below that and is
                // refused, while Bin2 with an empty offset starts at 0x3000.
                if (checkBoxBin1.IsChecked == true)
                {
                    FileInfo info = new FileInfo(textBoxBin1.Text);
                    flash_offset = bin_start(textBoxOffset1.Text, flash_offset) + info.Length;
                }
                if (checkBoxBin2.IsChecked == true)
                {
                    FileInfo info = new FileInfo(textBoxBin2.Text);
                    if (flash_offset > bin_start(textBoxOffset2.Text, flash_offset))
                    {
                        MessageBox.Show("Bin2 overlapped by previous bin!");
                        return;
                    }

                    flash_offset = bin_start(textBoxOffset2.Text, flash_offset) + info.Length;
                }
                if (checkBoxBin3.IsChecked == true)
                {
                    FileInfo info = new FileInfo(textBoxBin3.Text);
                    if (flash_offset > bin_start(textBoxOffset3.Text, flash_offset))
                    {
                        MessageBox.Show("Bin3 overlapped by previous bin!");
                        return;
                    }
                    flash_offset = bin_start(textBoxOffset3.Text, flash_offset) + info.Length;
                }
                if (checkBoxBin4.IsChecked == true)
                {
                    FileInfo info = new FileInfo(textBoxBin4.Text);
                    if (flash_offset > bin_start(textBoxOffset4.Text, flash_offset))
                    {
                        MessageBox.Show("Bin4 overlapped by previous bin!");
                        return;
                    }
                    flash_offset = bin_start(textBoxOffset4.Text, flash_offset) + info.Length;
                }
                if (checkBoxBin5.IsChecked == true)
                {
                    FileInfo info = new FileInfo(textBoxBin5.Text);
                    if (flash_offset > bin_start(textBoxOffset5.Text, flash_offset))
                    {
                        MessageBox.Show("Bin5 overlapped by previous bin!");
                        return;
                    }
                    flash_offset = bin_start(textBoxOffset5.Text, flash_offset) + info.Length;
                }
                if (checkBoxBin6.IsChecked == true)
                {
                    FileInfo info = new FileInfo(textBoxBin6.Text);
                    if (flash_offset > bin_start(textBoxOffset6.Text, flash_offset))
                    {
                        MessageBox.Show("Bin6 overlapped by previous bin!");
                        return;
                    }
                    flash_offset = bin_start(textBoxOffset6.Text, flash_offset) + info.Length;
                }
                if (checkBoxBin7.IsChecked == true)
                {
                    FileInfo info = new FileInfo(textBoxBin7.Text);
                    if (flash_offset > bin_start(textBoxOffset7.Text, flash_offset))
                    {
                        MessageBox.Show("Bin7 overlapped by previous bin!");
                        return;
                    }
                    flash_offset = bin_start(textBoxOffset7.Text, flash_offset) + info.Length;
                }
                if (checkBoxBin8.IsChecked == true)
                {
                    FileInfo info = new FileInfo(textBoxBin8.Text);
                    if (flash_offset > bin_start(textBoxOffset8.Text, flash_offset))
                    {
                        MessageBox.Show("Bin8 overlapped by previous bin!");
                        return;
                    }
                    flash_offset = bin_start(textBoxOffset8.Text, flash_offset) + info.Length;
                }
                if (checkBoxBin9.IsChecked == true)
                {
                    FileInfo info = new FileInfo(textBoxBin9.Text);
                    if (flash_offset > bin_start(textBoxOffset9.Text, flash_offset))
                    {
                        MessageBox.Show("Bin9 overlapped by previous bin!");
                        return;
                    }
                    flash_offset = bin_start(textBoxOffset9.Text, flash_offset) + info.Length;
                }
                if (checkBoxBin10.IsChecked == true)
                {
                    FileInfo info = new FileInfo(textBoxBin10.Text);
                    if (flash_offset > bin_start(textBoxOffset10.Text, flash_offset))
                    {
                        MessageBox.Show("Bin10 overlapped by previous bin!");
                        return;
                    }
                    flash_offset = bin_start(textBoxOffset10.Text, flash_offset) + info.Length;
                }
                // E.g. an end of 0x210000 with 2M selected reports 2MB and stops before anything
                // is written.
                if (flash_offset > flashSize)
                {
                    MB = flashSize / 0x100000;
                    MessageBox.Show("Image size(" + flash_offset + "Byte) larger than Flash Size(" + MB + "MB)!");
                    return;
                }

                if (generate_worker == null)
                {
                    generate_worker = new BackgroundWorker();
                    generate_worker.DoWork += new DoWorkEventHandler(ImageGenerate);
                    generate_worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(generate_worker_RunWorkerCompleted);
                }
                // A click while the worker is still running only writes a console line.
                if (!generate_worker.IsBusy)
                {
                    buttonGenerate.IsEnabled = false;
                    generate_worker.RunWorkerAsync(fd.FileName);
                }
                else
                {
                    Console.WriteLine("    generate worker is busy");
                }
            }
        }

        /// <summary>
        /// Re-enables Generate whether or not the write succeeded.
        /// </summary>
        private void generate_worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (buttonGenerate.IsEnabled == false)
            {
                buttonGenerate.IsEnabled = true;
            }
        }

        /// <summary>
        /// Every CMD_ method reads its settings through this path, so it must be set before any of
        /// them runs.
        /// </summary>
        public void set_setting_path(string setting_path)
        {
            CMD_setting_txtfilepath = setting_path;
        }
        public void CMD_textfile_update(string newText, string fileName, int line_to_edit)
        {
            string[] lines = System.IO.File.ReadAllLines(fileName);
            lines[line_to_edit - 1] = newText;
            System.IO.File.WriteAllLines(fileName, lines);
        }

        public bool Create_setting_txtfile(String path)
        {
            try
            {
                // OpenOrCreate does not truncate, so an existing longer file keeps its extra bytes
                // after the new text.
                FileStream fs = new FileStream(path, FileMode.OpenOrCreate);
                StreamWriter sw = new StreamWriter(fs);
                for (int i = 0; i < 34; ++i)
                {
                    if (i == 0)
                        sw.WriteLine("#Image File Path#");
                    else if (i == 2)
                        sw.WriteLine("#Mode selection#");
                    else if (i == 3)
                        sw.WriteLine("0");
                    else if (i == 4)
                        sw.WriteLine("#Flash IO selection#");
                    else if (i == 5)
                        sw.WriteLine("0");
                    else if (i == 6)
                        sw.WriteLine("#Flash offset#");
                    else if (i == 7)
                        sw.WriteLine("0x00000000");
                    else if (i == 8)
                        sw.WriteLine("#Image File Length#");
                    else if (i == 10)
                        sw.WriteLine("#Flash Erase Mode#");
                    else if (i == 12)   
                        sw.WriteLine("#Flash sector erase offset#");
                    else if (i == 14)
                        sw.WriteLine("#Flash sector erase offset Length#");
                    else if (i == 16)
                        sw.WriteLine("#Flash Pin#");
                    else if (i == 17)
                        sw.WriteLine("0");
                    else if (i == 18)
                        sw.WriteLine("#Baudrate#");
                    else if (i == 19)
                        sw.WriteLine("1000000");
                    else if (i == 20)
                        sw.WriteLine("#Hash Verify#");
                    else if (i == 21)
                        sw.WriteLine("0");
                    else if (i == 22)
                        sw.WriteLine("#Chip Erase#");
                    else if (i == 23)
                        sw.WriteLine("0");
                    else if (i == 24)
                        sw.WriteLine("#Keep System Data#");
                    else if (i == 25)
                        sw.WriteLine("0");
                    else if (i == 26)
                        sw.WriteLine("#Flash Status#");
                    else if (i == 27)
                        sw.WriteLine("0x00000000");
                    else if (i == 28)
                        sw.WriteLine("#Connect timeout#");
                    else if (i == 29)
                        sw.WriteLine("2");
                    else if (i == 30)
                        sw.WriteLine("#Interval#");
                    else if (i == 31)
                        sw.WriteLine("2");
                    else if (i == 32)
                        sw.WriteLine("#Download Mode#");
                    else if (i == 33)
                        sw.WriteLine("1");
                    else
                        sw.WriteLine("None");
                }

                sw.Close();
                fs.Close();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Create setting file failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Copies the settings file to newName_CMD_download_setting.txt in the current directory,
        /// replacing any earlier copy, and returns the new path.
        /// </summary>
        public string CMD_recreate_setting_textfile(string oldName, string newName)
        {
            string path = Environment.CurrentDirectory + "\\" + newName + "_CMD_download_setting.txt"; ;
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            File.Copy(oldName, path);
            return path;
        }

        /// <summary>
        /// Same copy-and-replace as CMD_recreate_setting_textfile, for the device file name.
        /// </summary>
        public string CMD_recreate_device_setting_file(string oldName, string newName)
        {
            string path = Environment.CurrentDirectory + "\\" + newName + "_CMD_download_device.txt"; ;
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            File.Copy(oldName, path);
            return path;
        }

        /// <summary>
        /// Returns one 1-based line; the file is read again on every call, and a line past the end
        /// throws.
        /// </summary>
        public string CMD_textfile_read(string fileName, int line_to_read)
        {
            string[] lines = System.IO.File.ReadAllLines(fileName);
            return lines[line_to_read - 1];
        }
        /// <summary>
        /// Port names found by CMD_scandevice, in discovery order, at most 15.
        /// </summary>
        public string[] CMD_device = new string[15];

        /// <summary>
        /// Like scandevice, but logs to the console and also records each found name in CMD_device.
        /// </summary>
        public void CMD_scandevice()
        {
            int i = 0;
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("\\\\localhost\\root\\CIMv2", "SELECT * FROM Win32_PnPEntity");
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    string portname;
                    try
                    {
                        if (queryObj["Caption"].ToString().Contains("COM"))
                        {
                            portname = queryObj["Caption"].ToString();
                            string str1, str2;
                            str1 = "(";
                            str2 = ")";
                            int from = portname.LastIndexOf(str1) + str1.Length;
                            int to = portname.LastIndexOf(str2);
                            portname = portname.Substring(from, to - from);
                            comboBoxPort.Items.Add(portname);
                            CMD_device[i] = portname;
                            i++;
                            Console.WriteLine("    Found port: " + portname);

                        }
                    }
                    catch
                    {

                    }

                }

                Button b = new Button();
                b.Content = "rescan";
                b.Click += Rescan_Click;
                b.Background = new SolidColorBrush(Colors.White);
                b.Height -= 2;
                comboBoxPort.Items.Add(b);

            }
            catch (ManagementException exc)
            {
                Console.WriteLine("   An error occurred while querying for WMI data: " + exc.Message);
            }
        }

        /// <summary>
        /// Opens the CMD port at normal_baudrate and attaches DataReceivedHandler so device output
        /// reaches the console list; CMD_connection_start later replaces serialPort with an
        /// instance that has no such handler.
        /// </summary>
        private void CMD_consoleInit()
        {
            try
            {
                if(serialPort != null)
                {
                    serialPort.Close();
                }
                
                serialPort = new SerialPort(CMD_portName, normal_baudrate, Parity.None, 8, StopBits.One);
                serialPort.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandler);
                serialPort.ReadTimeout = 2000;
                serialPort.WriteTimeout = 2000;
                if (!serialPort.IsOpen)
                {
                    serialPort.Open();
                }
                serialPort.DiscardInBuffer();
                serialPort.DiscardOutBuffer();
            }
            catch (Exception exc)
            {
                Console.WriteLine("    UART Open: " + exc.Message);
                serialPort.Close();
                syncUARTstatus();
            }

        }

        private int CMD_connection_start()
        {
            byte[] buf = new byte[16];

            try
            {
                if (serialPort != null)
                {
                    serialPort.Close();
                }
                serialPort = new SerialPort(CMD_portName, normal_baudrate, Parity.None, 8, StopBits.One);
                serialPort.ReadTimeout = 2000;
                serialPort.WriteTimeout = 2000;
                if (!serialPort.IsOpen)
                {
                    serialPort.Open();
                }
                serialPort.DiscardInBuffer();
                serialPort.DiscardOutBuffer();
            }
            catch (Exception exc)
            {
                Console.WriteLine("    UART Open: " + exc.Message);
                return -1;
            }

            string config_command = null;
            download_mode = select_download_mode(true);

            // Called directly rather than through the dispatcher, since this path does not touch
            // the pin combo box.
            if(FlashPinSelect())
            {
                flash_pin = flashPinSel;
                CMD_textfile_update(flash_pin.ToString(), CMD_setting_txtfilepath, 18);
            }
            else
            {
                flash_pin = Int32.Parse(CMD_textfile_read(CMD_setting_txtfilepath, 18));
                Console.WriteLine("    Get Flash Pin failed");
                Console.WriteLine("    Use flash pin users set: " + flash_pin);
            }
            if ((download_mode == 2) || (download_mode == 3))
            {
                return 0;
            }
            else if ((download_mode == 1) || (download_mode == 4))
            {
                //WDT close and PING
                if (download_mode == 1)//in mode 2\3 , flashloader only set 115200
                {
                    serialPort.ReadTimeout = Convert.ToInt32(interval) * 1000;
                    int ping_times;
                    int ping_index = 0;
                    bool check_again = (Convert.ToInt32(connect_timeout) % Convert.ToInt32(interval)) != 0;
                    if (check_again == false)
                    {
                        ping_times = Convert.ToInt32(connect_timeout) / Convert.ToInt32(interval);
                    }
                    else
                    {
                        ping_times = Convert.ToInt32(connect_timeout) / Convert.ToInt32(interval) + 1;
                    }

                    while (ping_times != 0)
                    {
                        if (ping() == 0)
                            break;
                        ping_times--;
                        ping_index++;
                        Console.WriteLine("    [ping] try " + ping_index + " times");
                        if (check_again && (ping_times == 1))
                        {
                            serialPort.ReadTimeout = (Convert.ToInt32(connect_timeout) % Convert.ToInt32(interval) * 1000);
                        }
                    }
                    if (ping_times == 0)
                    {
                        Console.WriteLine("    PING: fail");
                        return -1;
                    }

                }


                serialPort.ReadTimeout = 2000;

                string wdtclose_command = "EW 40002800 7EFFFFFF\n";
                try
                {
                    serialPort.Write(wdtclose_command);
                    serialPort.Read(buf, 0, 2);
                }
                catch (TimeoutException exc)
                {
                    Console.WriteLine("    WDT Config: " + exc.Message);
                    return -1;
                }
                //UART config
                config_command = "ucfg " + CMD_textfile_read(CMD_setting_txtfilepath, 20) + " 0 0" + "\n";
                try
                {
                    serialPort.Write(config_command);
                }
                catch (TimeoutException exc)
                {
                    Console.WriteLine("    UART Config: " + exc.Message);
                    return -1;
                }
            }
            else
            {
                Console.WriteLine("    Err: Select Download Mode");
                return -1;
            }
            Thread.Sleep(100);

            serialPort.Close();

            // The baud is checked here, after the probe port is closed, so a bad value fails with
            // no port open.
            if ((CMD_textfile_read(CMD_setting_txtfilepath, 20) == "None") || (checkBaudRateAvail(CMD_textfile_read(CMD_setting_txtfilepath, 20)) == false))
            {
                Console.WriteLine("    UART Config: baud rate not correct");
                return -1;
            }
            // CMD runs always use parity None and set no RTS handshake.
            serialPort = new SerialPort(CMD_portName, Convert.ToInt32 (CMD_textfile_read(CMD_setting_txtfilepath, 20)), parity_table[0], 8, StopBits.One);
            serialPort.ReadTimeout = serial_timeout;
            serialPort.WriteTimeout = serial_timeout;
            serialPort.Open();

            if (download_mode == 1)
            {
                try
                {
                    serial_block_read(buf, 2);
                }
                catch (TimeoutException exc)
                {
                    Console.WriteLine("    UART Config: " + exc.Message);
                    return -1;
                }
                if ((buf[0] == 0x4f) && (buf[1] == 0x4b)) // ok
                {

                }
                else
                {
                    Console.WriteLine("    UART Config: ACK not correct");
                    return -1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Keeps CMD_if_downloadable at 0 for one second after the worker ends, then closes the
        /// port and sets it to 1.
        /// </summary>
        private void CMD_bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            CMD_if_downloadable = 0;
            Thread.Sleep(1000);

            Console.WriteLine("    WORKER: complete   ");

            bw = null;
            serialPort.Close();
            CMD_if_downloadable = 1;
        }
        /// <summary>
        /// Set once the final transfer of a CMD run has been sent, before its hash check runs.
        /// </summary>
        public bool is_download_complete = false;
        /// <summary>
        /// CMD counterpart of bw_DoWork with console output; the chip erase already ran in
        /// CMD_download, so it is not repeated here. An exception is logged and Result keeps the
        /// value it had before the exception.
        /// </summary>
        private void CMD_bw_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                var ret = 0;
                var len_round = 0;
                var left_len = 0;
                e.Result = 0;
                Console.WriteLine("    PG: start");


                FileInfo info = new FileInfo(filename_hs);
                image_len = info.Length;
                image_len_left = image_len;
                if (flash_offset_valid == 0)
                {
                    flash_offset_int = 0;
                }
                else
                {
                    flash_offset_int = System.Convert.ToInt32(flash_offset, 16);
                }

                if ((download_mode == 4) && (mode_sel != 5))
                {
                    ret = PG_progress("Floader", address_hs, 0, 0, true);
                    if (ret < 0)
                    {
                        Console.WriteLine("    PG error: \nAbort downloading");
                        e.Result = -1;
                        return;
                    }
                    int ret1 = CMD_connection_start();
                    if (ret1 != 0)
                    {
                        e.Result = -1;
                        return;
                    }
                }

                if ((mode_sel == 0) && ((is_skip_sys_data == true) || (is_skip_wifi_cal == true)))
                {
                    if((download_mode == 2) || (download_mode == 3))
                    {
                        is_verify = false;
                    }

                    if ((flash_offset_int >= 0) && (flash_offset_int < 0x1000))
                    {

                        
                        left_len = 0x1000 - (flash_offset_int);
                        if (image_len_left > left_len)
                        {
                            len_round = left_len;
                        }
                        else
                        {
                            len_round = System.Convert.ToInt32(image_len_left);
                        }
                        Console.WriteLine("Start partition table download");
                        ret = PG_progress(filename_hs, address_hs, 0, len_round, true);
                        if (ret < 0)
                        {
                            Console.WriteLine("    PG error: \nAbort downloading");
                            e.Result = -1;
                            return;
                        }
                        if (is_verify == true)
                        {
                            Console.WriteLine("    Partition Hash checking");
                            int ret_hash = hash_verification(hash_partition_table, len_round);
                            if (ret_hash != 0)
                            {
                                Console.WriteLine("    Hash error: \nAbort downloading");
                                e.Result = -1;
                                return;
                            }
                        }


                        image_len_left -= len_round;

                        if (image_len_left <= 0)
                        {
                            return;
                        }
                        flash_offset = "1000";
                        flash_offset_int = 0x1000;

                    }

                    if ((flash_offset_int >= 0x1000) && (flash_offset_int < 0x2000))
                    {

                        left_len = 0x1000 - ((flash_offset_int) % 0x1000);
                        if (image_len_left > left_len)
                        {
                            len_round = left_len;
                        }
                        else
                        {
                            len_round = System.Convert.ToInt32(image_len_left);
                        }
                        if (is_skip_sys_data == false)
                        {
                            Console.WriteLine("\nStart system data download");
                            ret = PG_progress(filename_hs, address_hs, System.Convert.ToInt32(image_len) - System.Convert.ToInt32(image_len_left), len_round, true);
                            if (ret < 0)
                            {
                                Console.WriteLine("    PG error: \nAbort downloading");
                                e.Result = -1;
                                return;
                            }
                            if (is_verify == true)
                            {
                                Console.WriteLine("    System Hash checking");
                                int ret_hash = hash_verification(hash_system_data, len_round);
                                if (ret_hash != 0)
                                {
                                    Console.WriteLine("    Hash error: \nAbort downloading");
                                    e.Result = -1;
                                    return;
                                }
                            }
                        }
                        image_len_left -= len_round;

                        if (image_len_left <= 0)
                        {
                            return;
                        }
                        flash_offset = "2000";
                        flash_offset_int = 0x2000;
                    }

                    if ((flash_offset_int >= 0x2000) && (flash_offset_int < 0x3000))
                    {

                        left_len = 0x1000 - ((flash_offset_int) % 0x1000);
                        if (image_len_left > left_len)
                        {
                            len_round = left_len;
                        }
                        else
                        {
                            len_round = System.Convert.ToInt32(image_len_left);
                        }

                        if (is_skip_wifi_cal == false)
                        {
                            Console.WriteLine("\nStart calibration data download");
                            ret = PG_progress(filename_hs, address_hs, System.Convert.ToInt32(image_len) - System.Convert.ToInt32(image_len_left), len_round, true);
                            if (ret < 0)
                            {
                                Console.WriteLine("    PG error: \nAbort downloading");
                                e.Result = -1;
                                return;
                            }
                            if (is_verify == true)
                            {
                                Console.WriteLine("    Calibration Hash checking");
                                int ret_hash = hash_verification(hash_calibration_data, len_round);
                                if (ret_hash != 0)
                                {
                                    Console.WriteLine("    Hash error: \nAbort downloading");
                                    e.Result = -1;
                                    return;
                                }
                            }
                        }
                        image_len_left -= len_round;

                        if (image_len_left <= 0)
                        {
                            return;
                        }
                        flash_offset = "3000";
                        flash_offset_int = 0x3000;
                    }

                    Console.WriteLine("\nStart other part download");
                    ret = PG_progress(filename_hs, address_hs, System.Convert.ToInt32(image_len) - System.Convert.ToInt32(image_len_left), System.Convert.ToInt32(image_len_left), true);
                    if (ret < 0)
                    {
                        Console.WriteLine("    PG error: \nAbort downloading");
                        e.Result = -1;
                        return;
                    }
                    is_download_complete = true;
                    if (is_verify == true)
                    {
                        Console.WriteLine("    Others Hash checking");
                        int ret_hash = hash_verification(hash_others, System.Convert.ToInt32(image_len_left));
                        if (ret_hash != 0)
                        {
                            Console.WriteLine("    Hash error: \nAbort downloading");
                            e.Result = -1;
                            return;
                        }
                    }
                    string ucfg_cmd = "ucfg " + normal_baudrate + " 0 0\n";
                    serialPort.Write(ucfg_cmd);
                    serialPort.BaudRate = normal_baudrate;
                    Thread.Sleep(100);
                }
                else
                {
                    if((download_mode == 2) || (download_mode == 3))
                    {
                        is_verify = false;
                    }

                    ret = PG_progress(filename_hs, address_hs, 0, 0, true);
                    if ((ret < 0) && (mode_sel != 4))
                    {
                        Console.WriteLine("    PG error: \nAbort downloading");
                        e.Result = -1;
                        return;
                    }
                    is_download_complete = true;
                    if (is_verify == true)
                    {
                        Console.WriteLine("    Hash checking");
                        int ret_hash = hash_verification(hash_hs, ret);
                        if (ret_hash != 0)
                        {
                            Console.WriteLine("    Hash error: \nAbort downloading");
                            e.Result = -1;
                            return;
                        }
                    }
                    string ucfg_cmd = "ucfg " + normal_baudrate + " 0 0\n";
                    serialPort.Write(ucfg_cmd);
                    serialPort.BaudRate = normal_baudrate;
                    Thread.Sleep(100);
                }
                
                if (is_flash_unlock == true)
                {
                    if (disconnect() < 0)
                    {
                        Console.WriteLine("    Disconnect error");
                        serialPort.Close();
                        syncUARTstatus();
                        ShowResult(false);
                        is_flash_unlock = false;
                        return;
                    }
                    if (is_reset == false)
                    {
                        Thread.Sleep(1000);
                        String Data;
                        Data = serialPort.ReadExisting();
                        Thread.Sleep(10);
                        string flashstatus_cmd = "fsget " + flash_io + " " + flash_pin + "\n";
                        serialPort.Write(flashstatus_cmd);
                        Thread.Sleep(500);
                        Data = serialPort.ReadExisting();
                        if (Data.Contains("fsgets") == false)
                        {
                            Console.WriteLine("    Flash status Error: cannot get flash status correctly.");
                        }
                        else
                        {
                            check_flash_status_res = Data.Substring(Data.IndexOf("fsgets") + 7, 10);
                            Console.WriteLine("    Flash status is " + check_flash_status_res);
                            is_flash_unlock = false;
                        }
                    }
                    else // Reset flash status
                    {
                        Thread.Sleep(1000);
                        String Data;
                        Data = serialPort.ReadExisting();
                        Thread.Sleep(10);
                        string flashstatus_cmd = "fsset " + set_flash_status + " " + flash_io + " " + flash_pin + "\n";
                        serialPort.Write(flashstatus_cmd);
                        Thread.Sleep(500);
                        Data = serialPort.ReadExisting();
                        if (Data.Contains("fssets") == false)
                        {
                            Console.WriteLine("    Flash status Error: cannot set flash status correctly.");
                        }
                        else
                        {
                            String Result;
                            Result = Data.Substring(Data.IndexOf("fssets") + 7, 10);
                            Console.WriteLine("    After reset, the flash status is " + Result);
                            set_flash_status_res = Result;
                            is_flash_unlock = false;
                        }
                    }
                    is_flash_unlock = false;
                }

                e.Result = 0;
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
            }
        }

        /// <summary>
        /// Keeps the last percentage in CMD_count for code outside the window.
        /// </summary>
        private void CMD_bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            CMD_count = e.ProgressPercentage;
        }

        /// <summary>
        /// Public status for CMD runs: CMD_count is the last progress percentage,
        /// CMD_if_downloadable is 0 after a failed setup and during the settle second, 1 when a
        /// worker was started or finished, and CMD_if_eraseable drops to 0 after an erase run.
        /// </summary>
        public double CMD_count = 0;
        public int CMD_if_downloadable = 1;
        public int CMD_if_eraseable = 1;

        /// <summary>
        /// Exact, case-sensitive match against the port names the system reports.
        /// </summary>
        public bool CMD_checkcom_available(string portName)
        {
            string[] port_Name = SerialPort.GetPortNames();

            bool checkIfPortAvailable = false;

            foreach (string port in port_Name)
            {
                if (port == portName)
                {
                    checkIfPortAvailable = true;
                    return checkIfPortAvailable;
                }
            }
            return checkIfPortAvailable;
        }

        /// <summary>
        /// Exact text match against baud_table, e.g. 921600 passes while 921,600 or 9600 fail.
        /// </summary>
        public bool checkBaudRateAvail(string baudRateSet)
        {
            bool checkBaudRateAvailabe = false;
            foreach(int item_baudrate in baud_table)
            {
               if(item_baudrate.ToString() == baudRateSet)
                {
                    checkBaudRateAvailabe = true;
                    return checkBaudRateAvailabe;
                }
            }
            return checkBaudRateAvailabe;
        }



        /// <summary>
        /// Accepts only text equal to some item's ToString in the interval combo box.
        /// </summary>
        public bool CMD_checkIntervalAvail(string interval)
        {
            string[] Interval = new string[cbInterval.Items.Count];
            bool checkIntervalAvailabe = false;

            for (int i = 0; i < cbInterval.Items.Count; i++)
            {
                Interval[i] = cbInterval.Items[i].ToString();
                if (interval == Interval[i])
                {
                    checkIntervalAvailabe = true;
                    return checkIntervalAvailabe;
                }
            }
            return checkIntervalAvailabe;
        }

        public bool CMD_checkConnectTimeoutAvail(string ConnectTimeout)
        {
            string[] connecttimeout = new string[cbConnectTimeout.Items.Count];
            bool checkConnectTimeoutnAvailabe = false;

            for (int i = 0; i < cbConnectTimeout.Items.Count; i++)
            {
                connecttimeout[i] = cbConnectTimeout.Items[i].ToString();
                if (ConnectTimeout == connecttimeout[i])
                {
                    checkConnectTimeoutnAvailabe = true;
                    return checkConnectTimeoutnAvailabe;
                }
            }
            return checkConnectTimeoutnAvailabe;
        }

        /// <summary>
        /// CMD downloads accept only modes 1 and 4 as text.
        /// </summary>
        public bool CMD_checkDownloadModeAvail(string DownloadMode)
        {
            string[] DL_mode = {"1","4"};
            bool checkDownloadModeAvailabe = false;

            for (int i = 0; i < DL_mode.Length; i++)
            {
                if (DownloadMode == DL_mode[i])
                {
                    checkDownloadModeAvailabe = true;
                    return checkDownloadModeAvailabe;
                }
            }
            return checkDownloadModeAvailabe;
        }

        /// <summary>
        /// Accepts digits only and a value below the pin combo box's item count, e.g. 2 passes with
        /// four items and -1 fails the digit test.
        /// </summary>
        public bool CMD_checkFlash_PinAvail(string flash_pin)
        {
            bool checkFlashPinAvailabe = false;
            if(flash_pin.All(char.IsDigit))
            {
                if(int.Parse(flash_pin)>=0 && int.Parse(flash_pin) < comboBoxFlashPin.Items.Count)
                {
                    checkFlashPinAvailabe = true;
                    return checkFlashPinAvailabe;  
                }
            }

            return checkFlashPinAvailabe;
        }

        public void CMD_download()
        {
            for (int i = 0; i < 8; i++)
            {
                if (CMD_textfile_read(CMD_setting_txtfilepath, i + 1) == "None") // no image file
                {
                    Console.WriteLine("    Err: CMD_download_setting.txt");
                    CMD_if_downloadable = 0;
                    return;
                }
            }
            filename_hs = CMD_textfile_read(CMD_setting_txtfilepath, 2);
            mode_sel = Int32.Parse(CMD_textfile_read(CMD_setting_txtfilepath, 4));
            flash_io = Int32.Parse(CMD_textfile_read(CMD_setting_txtfilepath, 6));
            flash_pin = Int32.Parse(CMD_textfile_read(CMD_setting_txtfilepath, 18));
            fw_idx = 0;
            flash_offset = CMD_textfile_read(CMD_setting_txtfilepath, 8);
            if (flash_offset == "None")
            {
                flash_offset_valid = 0;
                flash_offset_int = 0;
            }
            else
            {
                flash_offset_valid = 1;
                flash_offset_int = System.Convert.ToInt32(flash_offset, 16);
            }
            baudrate_str = CMD_textfile_read(CMD_setting_txtfilepath, 20);
            parity_idx = 0;
            handshake_idx = 0;
            connect_timeout = CMD_textfile_read(CMD_setting_txtfilepath, 30);
            interval = CMD_textfile_read(CMD_setting_txtfilepath, 32);
            if (Int32.Parse(CMD_textfile_read(CMD_setting_txtfilepath, 22)) == 0)
            {
                is_verify = false;
            }
            else if (Int32.Parse(CMD_textfile_read(CMD_setting_txtfilepath, 22)) == 1)
            {
                is_verify = true;
            }
            else
            {
                Console.WriteLine("    the format of hash_verify is wrong.");
            }
            if (Int32.Parse(CMD_textfile_read(CMD_setting_txtfilepath, 24)) == 0)
            {
                is_erase = false;
            }
            else if (Int32.Parse(CMD_textfile_read(CMD_setting_txtfilepath, 24)) == 1)
            {
                is_erase = true;
            }
            else
            {
                Console.WriteLine("    the format of chip_erase is wrong.");
            }
            if (Int32.Parse(CMD_textfile_read(CMD_setting_txtfilepath, 26)) == 0)
            {
                is_skip_sys_data = false;
            }
            else if (Int32.Parse(CMD_textfile_read(CMD_setting_txtfilepath, 26)) == 1)
            {
                is_skip_sys_data = true;
            }
            else
            {
                Console.WriteLine("    the format of keep_sys_data is wrong.");
            }
            is_skip_wifi_cal = false;

            if (filename_hs == "")
            {
                Console.WriteLine("    file name cannot be empty!");
            }
            else
            {
                CMD_scandevice();
                // An empty port name stops the run before any port is opened.
                if(CMD_portName == "")
                {
                    Console.WriteLine("    Err: port name is not correct.");
                    CMD_if_downloadable = 0;
                }
                else
                {
                    CMD_consoleInit();
                    syncUARTstatus();

                    if (CMD_connection_start() != 0)
                    {
                        Console.WriteLine("    Err: connection_start   ");
                        serialPort.Close();
                        syncUARTstatus();
                        CMD_if_downloadable = 0;
                    }
                    else
                    {
                        if((download_mode == 2) || (download_mode == 3))
                        {
                            is_verify = false;
                        }

                        if (is_verify == true)
                        {
                            Console.WriteLine("    Hash Verify enabled");
                            // computeHash(1, true) reads path, mode and offset from the settings
                            // file again.
                            computeHash(1, true);
                        }
                        if (is_erase == true)
                        {
                            Console.WriteLine("    Flash Erase enabled");
                            // The CMD erase runs here, before the worker starts, and blocks the
                            // caller until the device answers.
                            if (Erase_progress(1) != 0)
                            {
                                serialPort.Close();
                                syncUARTstatus();
                                CMD_if_downloadable = 0;
                                return;
                            }
                        }
                        
                        bw = new BackgroundWorker();
                        bw.WorkerReportsProgress = true;
                        bw.DoWork += new DoWorkEventHandler(CMD_bw_DoWork);
                        bw.ProgressChanged += new ProgressChangedEventHandler(CMD_bw_ProgressChanged);
                        bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(CMD_bw_RunWorkerCompleted);
                        bw.RunWorkerAsync();
                        
                        CMD_if_downloadable = 1;
                    }
                }

            }
        }

        public void CMD_erase()
        {
            for (int i = 2; i < 8; i++)
            {
                if (CMD_textfile_read(CMD_setting_txtfilepath, i + 1) == "None") // no image file
                {
                    Console.WriteLine("    Err: erase setting, CMD_download_setting.txt");
                    return;
                }
            }
            erase_mode_sel = Int32.Parse(CMD_textfile_read(CMD_setting_txtfilepath, 12));
            flash_io = Int32.Parse(CMD_textfile_read(CMD_setting_txtfilepath, 6));
            connect_timeout = CMD_textfile_read(CMD_setting_txtfilepath, 30);
            interval = CMD_textfile_read(CMD_setting_txtfilepath, 32);
            erase_flash_offset = CMD_textfile_read(CMD_setting_txtfilepath, 14);
            erase_flash_length = CMD_textfile_read(CMD_setting_txtfilepath, 16); ;

            bool verify_chk = true;

            CMD_scandevice();

            if (CMD_connection_start() != 0)
            {
                serialPort.Close();
                syncUARTstatus();
            }
            else
            {
                if (CMD_erase_progress(erase_mode_sel) != 0)
                {
                    serialPort.Close();
                    return;
                }
                else
                {
                    if (Int32.Parse(CMD_textfile_read(CMD_setting_txtfilepath, 22)) == 1)
                    {
                        verify_chk = VerifyAfterErase(erase_mode_sel, true);
                    }
                    if (download_mode == 1)
                    {
                        if (disconnect() < 0)
                        {
                            Console.WriteLine("    Disconnect error");
                            serialPort.Close();
                            syncUARTstatus();
                            return;
                        }
                    }
                    serialPort.Close();
                    Console.WriteLine("    Disconnect");
                    if (verify_chk)
                    {
                        Console.WriteLine("    ERASE: Success");
                    }
                    else
                    {
                        Console.WriteLine("    ERASE: Fail");
                    }
                    CMD_if_eraseable = 0;
                }
            }


        }
        /// <summary>
        /// Like Erase_progress, but always expects the two-byte OK pair after the command and keeps
        /// the port's current read timeout.
        /// </summary>
        private int CMD_erase_progress(int erase_mode)
        {
            string command = null;
            switch (erase_mode)
            {
                case 0:
                    {
                        if (string.IsNullOrEmpty(erase_flash_offset) || (string.IsNullOrEmpty(erase_flash_length)))
                        {
                            Console.WriteLine("    ERASE: invalid offset or length value.");
                            return -1; ;
                        }
                        else
                        {
                            command = "seras " + erase_flash_offset + " " + erase_flash_length + " " + flash_io + " " + flash_pin + "\n";
                        }
                        if ((Convert.ToInt32(erase_flash_offset, 16) % 0x1000) > 0)
                        {
                            Int32 start_offset = (System.Convert.ToInt32(erase_flash_offset, 16) / 0x1000) * 0x1000;
                            Console.WriteLine("    ERASE: start addrss will be 0x" + System.Convert.ToString(start_offset, 16));
                        }
                        break;
                    }
                case 1:
                    {
                        command = "ceras " + flash_io + " " + flash_pin + "\n";
                        break;
                    }
            }
            try
            {
                serialPort.Write(command);
            }
            catch (TimeoutException exc)
            {
                Console.WriteLine("    ERASE: " + exc.Message);
                return -1;
            }

            byte[] buf = new byte[16];
            try
            {
                serial_block_read(buf, 2);
            }
            catch (TimeoutException exc)
            {
                Console.WriteLine("    ERASE: " + exc.Message);
                return -1;
            }
            if ((buf[0] == 0x4f) && (buf[1] == 0x4b)) // ok
            {

            }
            else
            {
                Console.WriteLine("    ERASE: ACK not correct");
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Reads the flash status for a CMD caller: sets the flash status fields (mode_sel 5,
        /// flashloader file, 1000000 baud, 2 s timeout and interval) and, when connection_start did
        /// not already answer, starts CMD_bw_DoWork, whose final fsget prints the status.
        /// </summary>
        public void CMD_Get_Flash_Status()
        {
            is_flash_unlock = true;
            is_reset = false;


            filename_hs = Environment.CurrentDirectory + "\\Flash Reset\\imgtool_flashloader_amebaz2.bin";
            address_hs = "";
            mode_sel = 5;
            flash_io = 0;
            fw_idx = 0;
            baudrate_str = "1000000";
            parity_idx = 0;
            handshake_idx = 0;

            flash_offset_valid = 0;
            flash_offset_int = 0;
            is_verify = false;
            is_erase = false;
            is_skip_wifi_cal = false;
            is_skip_sys_data = false;
            connect_timeout = "2";
            interval = "2";
            
            CMD_scandevice();
            if (CMD_portName == "")
            {
                Console.WriteLine("    Err: port name is not correct.");
                CMD_if_downloadable = 0;
            }
            else
            {
                CMD_consoleInit();
                syncUARTstatus();

                int ret = CMD_connection_start();
                if(ret == -2)
                {
                    Console.WriteLine("    Err: connection_start   ");
                    serialPort.Close();
                    syncUARTstatus();
                    CMD_if_downloadable = 0;
                }
                else if (ret != 0)
                {
                    Console.WriteLine("    Err: connection_start   ");
                    serialPort.Close();
                    syncUARTstatus();
                    CMD_if_downloadable = 0;
                }
                else if ((download_mode == 2) || (download_mode == 3))
                {
                    Console.WriteLine("    Reset flash failed: \nPlease make sure the chip is in download mode.");
                    CMD_if_downloadable = 0;
                }
                else
                {
                    bw = new BackgroundWorker();
                    bw.WorkerReportsProgress = true;
                    bw.DoWork += new DoWorkEventHandler(CMD_bw_DoWork);
                    bw.ProgressChanged += new ProgressChangedEventHandler(CMD_bw_ProgressChanged);
                    bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(CMD_bw_RunWorkerCompleted);
                    bw.RunWorkerAsync();

                    CMD_if_downloadable = 1;
                }

            }
        }

        /// <summary>
        /// Same as CMD_Get_Flash_Status, but is_reset makes the worker send fsset with
        /// flash_status, which must be exactly 10 characters, e.g. 0x00000000.
        /// </summary>
        public void CMD_Reset_Flash_Status(string flash_status)
        {
            is_flash_unlock = true;
            is_reset = true;

            filename_hs = Environment.CurrentDirectory + "\\Flash Reset\\imgtool_flashloader_amebaz2.bin";
            address_hs = "";
            mode_sel = 5;
            flash_io = 0;
            fw_idx = 0;
            baudrate_str = "1000000";
            parity_idx = 0;
            handshake_idx = 0;

            flash_offset_valid = 0;
            flash_offset_int = 0;
            is_verify = false;
            is_erase = false;
            is_skip_wifi_cal = false;
            is_skip_sys_data = false;
            connect_timeout = "2";
            interval = "2";

            set_flash_status = flash_status;
            if(set_flash_status.Length != 10)
            {
                Console.WriteLine("    Set Flash Status Err: The format of flash status is wrong.");
                CMD_if_downloadable = 0;
            }
            else
            {
                CMD_scandevice();
                if (CMD_portName == "")
                {
                    Console.WriteLine("    Err: port name is not correct.");
                    CMD_if_downloadable = 0;
                }
                else
                {
                    CMD_consoleInit();
                    syncUARTstatus();
                    int ret = CMD_connection_start();
                    if (ret == -2)
                    {
                        Console.WriteLine("    Err: connection_start   ");
                        serialPort.Close();
                        syncUARTstatus();
                        CMD_if_downloadable = 0;
                    }
                    else if (ret != 0)
                    {
                        Console.WriteLine("    Err: connection_start   ");
                        serialPort.Close();
                        syncUARTstatus();
                        CMD_if_downloadable = 0;
                    }
                    else if ((download_mode == 2) || (download_mode == 3))
                    {
                        Console.WriteLine("    Reset flash failed: \nPlease make sure the chip is in download mode.");
                        CMD_if_downloadable = 0;
                    }
                    else
                    {
                        bw = new BackgroundWorker();
                        bw.WorkerReportsProgress = true;
                        bw.DoWork += new DoWorkEventHandler(CMD_bw_DoWork);
                        bw.ProgressChanged += new ProgressChangedEventHandler(CMD_bw_ProgressChanged);
                        bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(CMD_bw_RunWorkerCompleted);
                        bw.RunWorkerAsync();

                        CMD_if_downloadable = 1;
                    }
                }

            }
        }

        /// <summary>
        /// Reads characters until endchar arrives, including it in read_string; a timeout or other
        /// error returns false with its message.
        /// </summary>
        private bool block_read_program(SerialPort serial_port, char endchar, out string read_string, out string error_msg)
        {
            read_string = "";
            error_msg = "";
            char rc;
            try
            {
                do
                {
                    rc = (char)serial_port.ReadChar();
                    read_string += rc;
                } while (rc != endchar);
            }
            catch (Exception e)
            {
                error_msg = e.Message;
                return false;
            }
            return true;
        }
        /// <summary>
        /// Reads exactly size characters; on error returns false, with the characters read so far
        /// left in read_string.
        /// </summary>
        private bool block_read_program(SerialPort serial_port, int size, out string read_string, out string error_msg)
        {
            read_string = "";
            error_msg = "";
            char[] rc = new char[size];
            try
            {
                for (int i = 0; i < size; i++)
                {
                    rc[i] = (char)serial_port.ReadChar();
                    read_string += rc[i];
                }
            }
            catch (Exception e)
            {
                error_msg = e.Message;
                return false;
            }
            return true;
        }




        private void BtEncrypt_Click(object sender, RoutedEventArgs e)
        {
        }
        private void BtLoadCA_Click(object sender, RoutedEventArgs e)
        {

        }

        private void RbGivenKeys_Checked(object sender, RoutedEventArgs e)
        {
        }

        private void RbSSLAuthen_Checked(object sender, RoutedEventArgs e)
        {
        }

        private void TbSecurity_Update()
        {
        }

        private void BtProgram_Click(object sender, RoutedEventArgs e)
        {
        }
        private void CbProgram_Click(object sender, RoutedEventArgs e)
        {
            TbSecurity_Update();
        }


        //----- Flash Reset------//
        private void ComboBoxFlashIO_MouseEnter(object sender, MouseEventArgs e)
        {
            // The IO hint shows while the pointer is over the combo box; the MouseLeave handler
            // hides it again.
            lbFlashIOInfo.Visibility = Visibility.Visible;
        }

        private void ComboBoxFlashPin_MouseEnter(object sender, MouseEventArgs e)
        {
            lbFlashPinInfo.Visibility = Visibility.Visible;
        }

        private void ComboBoxFlashPin_MouseLeave(object sender, MouseEventArgs e)
        {
            lbFlashPinInfo.Visibility = Visibility.Hidden;
        }

        private void ComboBoxFlashIO_MouseLeave(object sender, MouseEventArgs e)
        {
            lbFlashIOInfo.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// GUI flash status read: same setup as a download but with mode_sel 5 and the flashloader
        /// file, so the worker sends uboot, uploads the loader by XModem and then runs fsget. If
        /// connection_start already got the status (-2), no worker starts.
        /// </summary>
        private void BtFlashCheck_Click(object sender, RoutedEventArgs e)
        {
            is_cancel_download = false;
            is_flash_unlock = true;
            is_reset = false;

            filename_hs = Environment.CurrentDirectory + "\\Flash Reset\\imgtool_flashloader_amebaz2.bin";
            address_hs = "";
            mode_sel = 5;
            flash_io = comboBoxFlashIO.SelectedIndex;
            flash_pin = comboBoxFlashPin.SelectedIndex;
            fw_idx = comboBoxFwIdx.SelectedIndex;
            baudrate_str = comboBoxBaud.Text;
            parity_idx = comboBoxParity.SelectedIndex;
            handshake_idx = comboBoxFlowCtrl.SelectedIndex;
            
            is_verify = false;
            is_erase = false;
            is_skip_wifi_cal = false;
            is_skip_sys_data = false;
            connect_timeout = "2";
            interval = "2";
            
            flash_offset = textBoxOffset.Text;
            flash_offset_valid = 0;
            flash_offset_int = 0;

            if (comboBoxPort.SelectedItem != null)
            {
                port_name = comboBoxPort.SelectedItem.ToString();
            }
            else
            {
                MessageBox.Show("please select COM first. ");
                buttonDownload.IsEnabled = true;
                return;
            }

            if (comboBoxPort.SelectedIndex != (comboBoxPort.Items.Count - 1))
            {
                consoleInit();
                syncUARTstatus();

            }
            else
            {
                DebugMessage("Select UART Port first!");
                buttonDownload.IsEnabled = true;
                return;
            }
            int ret = connection_start();
            // -2 means the status was read during connection_start and is already on screen.
            if(ret == -2)
            {
                serialPort.Close();
                syncUARTstatus();
            }
            else if (ret != 0)
            {
                serialPort.Close();
                syncUARTstatus();
                buttonDownload.IsEnabled = true;
                ShowResult(false);
            }
            else if ((download_mode == 2) || (download_mode == 3))
            {
                DebugMessage("Check Flash status failed: \nPlease make sure the chip is in download mode.");
            }
            else
            {
                bw = new BackgroundWorker();
                bw.WorkerReportsProgress = true;
                bw.DoWork += new DoWorkEventHandler(bw_DoWork);
                bw.ProgressChanged += new ProgressChangedEventHandler(bw_ProgressChanged);
                bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
                bw.RunWorkerAsync();
            }
        }

        /// <summary>
        /// GUI flash status write: like BtFlashCheck_Click, but with is_reset set, so the
        /// 10-character value from tbResetResult is sent with fsset.
        /// </summary>
        private void BtResetFlash_Click(object sender, RoutedEventArgs e)
        {
            is_cancel_download = false;
            is_flash_unlock = true;
            is_reset = true;

            filename_hs = Environment.CurrentDirectory + "\\Flash Reset\\imgtool_flashloader_amebaz2.bin";
            address_hs = "";
            mode_sel = 5;
            flash_io = comboBoxFlashIO.SelectedIndex;
            flash_pin = comboBoxFlashPin.SelectedIndex;
            fw_idx = comboBoxFwIdx.SelectedIndex;
            baudrate_str = comboBoxBaud.Text;
            parity_idx = comboBoxParity.SelectedIndex;
            handshake_idx = comboBoxFlowCtrl.SelectedIndex;

            is_verify = false;
            is_erase = false;
            is_skip_wifi_cal = false;
            is_skip_sys_data = false;
            connect_timeout = "2";
            interval = "2";

            flash_offset = textBoxOffset.Text;
            set_flash_status = tbResetResult.Text;
            // The value must be exactly 10 characters, e.g. 0x00000000.
            if (set_flash_status.Length != 10)
            {
                MessageBox.Show("The format of flash status is wrong.");
            }
            else
            {
                if (string.IsNullOrEmpty(textBoxOffset.Text))
                {
                    flash_offset_valid = 0;
                    flash_offset_int = 0;
                }
                else
                {
                    flash_offset_valid = 1;
                    flash_offset_int = System.Convert.ToInt32(flash_offset, 16);
                }

                if (comboBoxPort.SelectedItem != null)
                {
                    port_name = comboBoxPort.SelectedItem.ToString();
                }
                else
                {
                    MessageBox.Show("please select COM first. ");
                    buttonDownload.IsEnabled = true;
                    return;
                }

                if (comboBoxPort.SelectedIndex != (comboBoxPort.Items.Count - 1))
                {
                    consoleInit();
                    syncUARTstatus();

                }
                else
                {
                    DebugMessage("Select UART Port first!");
                    buttonDownload.IsEnabled = true;
                    return;

                }

                int ret = connection_start();
                if (ret == -2)
                {
                    serialPort.Close();
                    syncUARTstatus();
                }
                else if (ret != 0)
                {
                    serialPort.Close();
                    syncUARTstatus();
                    buttonDownload.IsEnabled = true;
                    ShowResult(false);
                }
                else if ((download_mode == 2) || (download_mode == 3))
                {
                    DebugMessage("Reset flash failed: \nPlease make sure the chip is in download mode.");
                }
                else
                {
                    bw = new BackgroundWorker();
                    bw.WorkerReportsProgress = true;
                    bw.DoWork += new DoWorkEventHandler(bw_DoWork);
                    bw.ProgressChanged += new ProgressChangedEventHandler(bw_ProgressChanged);
                    bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
                    bw.RunWorkerAsync();
                }
            }
        }

        /// <summary>
        /// The timeout and interval boxes can be edited only while the download setting box is
        /// ticked.
        /// </summary>
        private void CheckDownloadSetting_Unchecked(object sender, RoutedEventArgs e)
        {
            cbConnectTimeout.IsEnabled = false;
            cbInterval.IsEnabled = false;
        }

        private void CheckDownloadSetting_Checked(object sender, RoutedEventArgs e)
        {
            cbConnectTimeout.IsEnabled = true;
            cbInterval.IsEnabled = true;
        }

        /// <summary>
        /// Click counters for the hidden Read button: three left clicks on the offset label and
        /// four right clicks on the length label reveal it, and a click on the erase mode label
        /// hides it and resets both counters.
        /// </summary>
        int offset_click_count = 0;
        int length_click_count = 0;
        bool is_offset_unlocked = false, is_length_unlocked = false;
        private void textEraseMode_MouseDown(object sender, MouseButtonEventArgs e)
        {
            offset_click_count = 0;
            length_click_count = 0;
            is_offset_unlocked = false;
            is_length_unlocked = false;
            buttonRead.Visibility = Visibility.Hidden;
        }

        private void textEraseLength_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.RightButton == MouseButtonState.Pressed)
            {
                length_click_count++;
                // The button appears only on a right click of the length label once both unlocks
                // hold, so if the offset clicks come last, one more length right click is needed.
                if (length_click_count == 4)
                {
                    is_length_unlocked = true;
                }
                if (is_offset_unlocked && is_length_unlocked)
                {
                    buttonRead.Visibility = Visibility.Visible;
                }
            }
        }

        private void textEraseOffset_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                offset_click_count++;
                // Clicks past 3 keep the unlock, since only the count reaching exactly 3 sets it
                // and only the erase mode label clears it.
                if (offset_click_count == 3)
                {
                    is_offset_unlocked = true;
                }
            }
        }
    }
}
