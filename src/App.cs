/*
 * Runs the firmware downloader either as a WPF window or as a console command tool. With no
 * arguments it detaches from the console and starts the GUI. With arguments it creates a
 * MainWindow that is never shown and uses it as the engine for one lowercased command, which Main
 * dispatches on its first word. Settings live in text files of alternating header and value lines:
 * a default file in the current directory, which also records the added port, and one file per
 * added port. Each handler validates its arguments, writes values into a settings file, points the
 * window at that file, starts an operation, and then polls or sleeps until it ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;


namespace FirmwareDownloader {
    
    
    /// <summary>
    /// App
    /// </summary>
    public partial class App : System.Windows.Application {
        
        /// <summary>
        /// Appended to the uppercased port name by PortSettingPath, so port com3 maps to
        /// COM3_CMD_download_setting.txt in the current directory.
        /// </summary>
        private const string SettingFileSuffix = "_CMD_download_setting.txt";
        private const string AddDeviceFirstMessage = "    Please add device first.";
        private const string ArgumentsErrorMessage = "    Arguments Error : Please refer to -help.";
        
        /// <summary>
        /// Template for a new default settings file, with a header line followed by a value line.
        /// The numeric positions passed to CMD_textfile_read and CMD_textfile_update match the
        /// 1-based value lines here: 2 is the image path, 4 is the mode, and so on up to 36, the
        /// port name. A "None" at 36 is how handlers detect that no device has been added.
        /// </summary>
        private static readonly string[] DefaultSettingLines = {
            "#Image File Path#",
            "None",
            "#Mode selection#",
            "0",
            "#Flash IO selection#",
            "0",
            "#Flash offset#",
            "0x00000000",
            "#Image File Length#",
            "None",
            "#Flash Erase Mode#",
            "None",
            "#Flash sector erase offset#",
            "None",
            "#Flash sector erase offset Length#",
            "None",
            "#Flash Pin#",
            "0",
            "#Baudrate#",
            "1000000",
            "#Hash Verify#",
            "0",
            "#Chip Erase#",
            "0",
            "#Keep System Data#",
            "0",
            "#Flash Status#",
            "0x00000000",
            "#Connect Timeout#",
            "2",
            "#Interval#",
            "2",
            "#Download Mode#",
            "1",
            "#Port Name#",
            "None"
        };
        
        /// <summary>
        /// Printed line by line by RunHelp; the "\r\n" prefixes add a blank line before each
        /// section.
        /// </summary>
        private static readonly string[] HelpLines = {
            "usage:",
            "\r\nFor normal download:",
            "    -show [device|setting]",
            "        E.g. -show device",
            "    -set image <path>",
            "        E.g. -set image D:\\test\\flash_is.bin",
            "    -set mode <mode number>",
            "            <mode number> 0 : Program flash memory",
            "        E.g. -set mode 0",
            "    -set flash_io <flash_io options>",
            "            <flash_io options> 0 : One IO",
            "        E.g. -set flash_io 0",
            "    -set flash_offset <offset address>",
            "        E.g. -set flash_offset 0x00000000",
            "    -set flash_pin <flash_pin>",
            "        E.g. -set flash_pin 0",
            "    -set baudrate <baudrate>",
            "        E.g. -set baudrate 1000000",
            "    -set hash_verify <hash_verify options>",
            "        E.g. -set hash_verify 1",
            "    -set chip_erase <chip_erase options>",
            "        E.g. -set chip_erase 1",
            "    -set keep_sys_data <keep_sys_data options>",
            "        E.g. -set keep_sys_data 1",
            "    -set connect_timeout <seconds>",
            "        E.g. -set connect_timeout 2",
            "    -set interval <seconds>",
            "        E.g. -set interval 2",
            "    -scan device",
            "    -add device <device>",
            "        E.g. -add device COM1",
            "    -erase [sector <offect> <length(byte)> | chip]",
            "        E.g. -erase sector 0x00000000 0x00000000",
            "        E.g. -erase chip",
            "    -download",
            "    -set download_mode <download_mode>",
            "        E.g. -set download_mode 1",
            "    -get flash_status",
            "        E.g. -get flash_status",
            "    -set flash_status <register value>",
            "        E.g. -set flash_status 0x00000000",
            "\r\nFor multiple download:",
            "    -show COM1 <setting>",
            "        E.g. -show COM1 setting",
            "    -set COM1 image <path>",
            "        E.g. -set COM1 image D:\\test\\flash_is.bin",
            "    -set COM1 mode <mode number>",
            "            <mode number> 0 : Program flash memory",
            "        E.g. -set COM1 mode 0",
            "    -set COM1 flash_io <flash_io options>",
            "            <flash_io options> 0 : One IO",
            "        E.g. -set COM1 flash_io 0",
            "    -set COM1 flash_offset <offset address>",
            "        E.g. -set COM1 flash_offset 0x00000000",
            "    -set COM1 flash_pin <flash_pin>",
            "        E.g. -set COM1 flash_pin 0",
            "    -set COM1 baudrate <baudrate>",
            "        E.g. -set COM1 baudrate 1000000",
            "    -set COM1 hash_verify <hash_verify options>",
            "        E.g. -set COM1 hash_verify 1",
            "    -set COM1 chip_erase <chip_erase options>",
            "        E.g. -set COM1 chip_erase 1",
            "    -set COM1 keep_sys_data <keep_sys_data options>",
            "        E.g. -set COM1 keep_sys_data 1",
            "    -set COM1 connect_timeout <seconds>",
            "        E.g. -set COM1 connect_timeout 2",
            "    -set COM1 interval <seconds>",
            "        E.g. -set COM1 interval 2",
            "    -scan device",
            "    -add device <device>",
            "        E.g. -add device COM1",
            "    -erase COM1 [sector <offect> <length(byte)> | chip]",
            "        E.g. -erase COM1 sector 0x00000000 0x00000000",
            "        E.g. -erase COM1 chip",
            "    -download COM1",
            "    -download COM1 -set [option1] <value> -set [option2] <value> ......",
            "         E.g. -download COM1 -set image test.bin -set baudrate 115200 -set hash_verify 1",
            "    -set COM1 download_mode <download_mode>",
            "        E.g. -set COM1 download_mode 1",
            "    -get COM1 flash_status",
            "        E.g. -get COM1 flash_status",
            "    -set COM1 flash_status <register value>",
            "        E.g. -set COM1 flash_status 0x00000000"
        };
        
        /// <summary>
        /// Detaches the process from the console it was started from; only the GUI branch calls it.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "FreeConsole")]
        private static extern bool FreeConsole();
        
        /// <summary>
        /// WPF requires the entry thread to be single-threaded apartment, for both the GUI and the
        /// hidden-window command path.
        /// </summary>
        [STAThread]
        public static void Main(string[] args) {
            // No arguments means GUI mode: the console is released and the normal WPF application
            // loop runs until the window closes.
            if (args.Length == 0) {
                FreeConsole();
                App app = new App();
                app.InitializeComponent();
                app.Run();
                return;
            }
            
            // Command mode borrows MainWindow's methods and state without showing it; is_CMD is
            // set before any handler runs.
            MainWindow window = new MainWindow();
            window.is_CMD = true;
            string defaultPath = Environment.CurrentDirectory + "\\CMD_download_setting.txt";
            // Written only when missing, so settings and the added port saved by earlier runs
            // persist across invocations.
            if (!File.Exists(defaultPath)) {
                CreateDefaultSettingFile(defaultPath);
            }
            // Every argument is lowercased, including port names and file paths, so all
            // comparisons below use lowercase literals. Port names are uppercased again where a
            // file name or port is built.
            for (int index = 0; index < args.Length; index++) {
                args[index] = args[index].ToLower();
            }
            
            // Starts as true, so an unrecognised first argument prints nothing and still closes
            // the window.
            bool completed = true;
            if (args[0] == "-help") {
                completed = RunHelp(args);
            } else if (args[0] == "-get") {
                completed = RunGet(window, args, defaultPath);
            } else if (args[0] == "-set") {
                completed = RunSet(window, args, defaultPath);
            } else if (args[0] == "-scan") {
                completed = RunScan(window, args);
            } else if (args[0] == "-add") {
                completed = RunAdd(window, args, defaultPath);
            } else if (args[0] == "-show") {
                completed = RunShow(window, args, defaultPath);
            } else if (args[0] == "-erase") {
                completed = RunErase(window, args, defaultPath);
            } else if (args[0] == "-download") {
                completed = RunDownload(window, args, defaultPath);
            }
            // The window is closed only when a handler returns true; argument and missing-device
            // errors return false and skip the Close call.
            if (completed) {
                window.Close();
            }
        }
        
        /// <summary>
        /// OpenOrCreate does not truncate, which is acceptable because Main calls this only when
        /// the file does not exist.
        /// </summary>
        private static void CreateDefaultSettingFile(string path) {
            using (FileStream stream = new FileStream(path, FileMode.OpenOrCreate))
            using (StreamWriter writer = new StreamWriter(stream)) {
                foreach (string line in DefaultSettingLines) {
                    writer.WriteLine(line);
                }
            }
        }
        
        /// <summary>
        /// Arguments are already lowercased, so "COM1" typed by the user matches here as "com1".
        /// </summary>
        private static bool IsPortArgument(string argument) {
            return argument.Substring(0, 3) == "com";
        }
        
        /// <summary>
        /// Uppercases the port, so lowercased arguments and the uppercased name used by AddDevice
        /// resolve to the same file.
        /// </summary>
        private static string PortSettingPath(string port) {
            return Environment.CurrentDirectory + "\\" + port.ToUpper() + SettingFileSuffix;
        }
        
        /// <summary>
        /// Any extra argument after -help prints only the short usage line and returns false.
        /// </summary>
        private static bool RunHelp(string[] args) {
            if (args.Length != 1) {
                Console.WriteLine("usage: -help");
                return false;
            }
            foreach (string line in HelpLines) {
                Console.WriteLine(line);
            }
            return true;
        }
        
        /// <summary>
        /// Accepts either "-get flash_status", which targets the port stored at position 36 of the
        /// default file, or "-get comN flash_status", which needs that port's settings file created
        /// by -add. The port is set on the window before the operation starts.
        /// </summary>
        private static bool RunGet(MainWindow window, string[] args, string defaultPath) {
            string settingPath;
            if (args.Length == 2 && args[1] == "flash_status") {
                if (window.CMD_textfile_read(defaultPath, 36) == "None") {
                    Console.WriteLine(AddDeviceFirstMessage);
                    return false;
                }
                window.CMD_portName = window.CMD_textfile_read(defaultPath, 36);
                settingPath = defaultPath;
            } else if (args.Length == 3 && args[2] == "flash_status" && IsPortArgument(args[1])) {
                settingPath = PortSettingPath(args[1]);
                if (!File.Exists(settingPath)) {
                    Console.WriteLine(AddDeviceFirstMessage);
                    return false;
                }
                window.CMD_portName = args[1];
            } else {
                Console.WriteLine(ArgumentsErrorMessage);
                return false;
            }
            Console.WriteLine("    Start getting flash status...");
            window.set_setting_path(settingPath);
            // The flag is cleared before the operation starts, so a stale true cannot end
            // WaitForCompletion at once.
            window.is_download_complete = false;
            window.CMD_Get_Flash_Status();
            // No progress is printed here; the failure text appears only if the window reports
            // CMD_if_downloadable as 0 while polling.
            WaitForCompletion(window, "    Get flash status failed, please check if the chip is in download mode or if secure efuse has been written already or other issues", false, false);
            // Whatever the polling outcome, the command pauses a further 4 seconds before
            // reporting the end.
            Thread.Sleep(4000);
            Console.WriteLine("    End getting flash status");
            return true;
        }
        
        /// <summary>
        /// The per-port form checks that the port's file exists before checking the argument count,
        /// so "-set com9 x" with no file reports the missing device rather than an argument error.
        /// Unknown option names print an error but still return true.
        /// </summary>
        private static bool RunSet(MainWindow window, string[] args, string defaultPath) {
            if (args.Length >= 2 && IsPortArgument(args[1])) {
                string portPath = PortSettingPath(args[1]);
                if (!File.Exists(portPath)) {
                    Console.WriteLine(AddDeviceFirstMessage);
                    return false;
                }
                if (args.Length != 4) {
                    Console.WriteLine(ArgumentsErrorMessage);
                    return false;
                }
                // ApplySetting returns true for every option it recognises, even one with a
                // rejected value. Only flash_status and unknown names fall through.
                if (ApplySetting(window, args[2], args[3], portPath)) {
                    return true;
                }
                if (args[2] == "flash_status") {
                    window.CMD_portName = args[1];
                    // flash_status is kept out of ApplySetting because it stores the value and
                    // also runs an operation on the device.
                    SetFlashStatus(window, portPath, args[3], "    Start setting flash status");
                } else {
                    Console.WriteLine("    Err: Using -set incorrect, please refer to -help.");
                }
                return true;
            }
            
            // The default form is exactly "-set option value" and writes to the default settings
            // file.
            if (args.Length != 3) {
                Console.WriteLine(ArgumentsErrorMessage);
                return false;
            }
            if (ApplySetting(window, args[1], args[2], defaultPath)) {
                return true;
            }
            // Unlike plain settings, setting flash status needs a device, so the port recorded in
            // the default file must not be "None".
            if (args[1] == "flash_status") {
                if (window.CMD_textfile_read(defaultPath, 36) == "None") {
                    Console.WriteLine(AddDeviceFirstMessage);
                    return false;
                }
                window.CMD_portName = window.CMD_textfile_read(defaultPath, 36);
                SetFlashStatus(window, defaultPath, args[2], "    Start setting flash status...");
            } else {
                Console.WriteLine("    Err: Using -set incorrect, please refer to -help.");
            }
            return true;
        }
        
        /// <summary>
        /// Writes one validated option value into the settings file at its fixed position and
        /// prints the result or an error. It returns false only for an option name it does not
        /// know, which lets callers handle flash_status or report misuse. RunSet and
        /// ApplyDownloadOptions both use it.
        /// </summary>
        private static bool ApplySetting(MainWindow window, string option, string value, string path) {
            if (option == "image") {
                // The path must exist and end in ".bin", compared after lowercasing. Both the path
                // and the file's byte length are stored; a 4096-byte file writes "4096" at
                // position 10.
                if (File.Exists(value) && value.EndsWith(".bin")) {
                    window.CMD_textfile_update(value, path, 2);
                    Console.WriteLine("    File path: " + value);
                    string length = new FileInfo(value).Length.ToString();
                    window.CMD_textfile_update(length, path, 10);
                    Console.WriteLine("    File length: " + length);
                } else {
                    Console.WriteLine("    Err: Image bin File doesn't exist");
                }
            } else if (option == "mode") {
                if (value == "0") {
                    window.CMD_textfile_update(value, path, 4);
                    Console.WriteLine("    Mode selection: Program flash memory");
                } else {
                    Console.WriteLine("    Err: Mode selection");
                }
            } else if (option == "flash_io") {
                if (value == "0") {
                    window.CMD_textfile_update(value, path, 6);
                    Console.WriteLine("    Flash IO selection: One IO");
                } else {
                    Console.WriteLine("    Err: Flash IO selection");
                }
            } else if (option == "flash_offset") {
                // The offset is accepted only when the stored mode at position 4 is "0", and the
                // value itself is stored without any format check.
                if (window.CMD_textfile_read(path, 4) == "0") {
                    Console.WriteLine("    Mode: Program flash memory");
                    window.CMD_textfile_update(value, path, 8);
                    Console.WriteLine("    Flash offset: " + value);
                } else {
                    Console.WriteLine("    Err: Please set Mode Program flash memory");
                }
            } else if (option == "flash_pin") {
                if (window.CMD_checkFlash_PinAvail(value)) {
                    window.CMD_textfile_update(value, path, 18);
                    Console.WriteLine("    Flash pin selection: " + value);
                } else {
                    // The allowed range in the message comes from the window's flash pin combo
                    // box; four items give "from 0 to 3".
                    int highestPin = window.comboBoxFlashPin.Items.Count - 1;
                    Console.WriteLine("    Err: flash_pin value should be from 0 to " + highestPin.ToString());
                }
            } else if (option == "baudrate") {
                if (window.checkBaudRateAvail(value)) {
                    window.CMD_textfile_update(value, path, 20);
                    Console.WriteLine("    Baudrate: " + value);
                } else {
                    Console.WriteLine("    Err: the Baudrate value is not available, the available baudrate value are 115200, 460800, 921600, 1000000, 1500000, 2000000, 3000000");
                }
            } else if (option == "hash_verify") {
                if (value == "0" || value == "1") {
                    window.CMD_textfile_update(value, path, 22);
                    Console.WriteLine("    Hash Verify: " + value);
                } else {
                    Console.WriteLine("    Err: hash_verify value should be 0 or 1");
                }
            } else if (option == "chip_erase") {
                if (value == "0" || value == "1") {
                    window.CMD_textfile_update(value, path, 24);
                    Console.WriteLine("    Chip Erase: " + value);
                } else {
                    Console.WriteLine("    Err: chip_erase value should be 0 or 1");
                }
            } else if (option == "keep_sys_data") {
                if (value == "0" || value == "1") {
                    window.CMD_textfile_update(value, path, 26);
                    Console.WriteLine("    Keep System Data: " + value);
                } else {
                    Console.WriteLine("    Err: keep_sys_data value should be 0 or 1");
                }
            } else if (option == "connect_timeout") {
                if (window.CMD_checkConnectTimeoutAvail(value)) {
                    window.CMD_textfile_update(value, path, 30);
                    Console.WriteLine("    Connect Timeout: " + value);
                } else {
                    Console.WriteLine("    Err: Connect Timeout value should be from 1 to 30");
                }
            } else if (option == "interval") {
                if (window.CMD_checkIntervalAvail(value)) {
                    window.CMD_textfile_update(value, path, 32);
                    Console.WriteLine("    Interval: " + value);
                } else {
                    Console.WriteLine("    Err: Interval value is not available.");
                }
            } else if (option == "download_mode") {
                if (window.CMD_checkDownloadModeAvail(value)) {
                    window.CMD_textfile_update(value, path, 34);
                    Console.WriteLine("    Download Mode: " + value);
                } else {
                    Console.WriteLine("    Err: Download Mode value should be 1 or 4");
                }
            } else {
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Stores the requested register value at position 28 before the window is pointed at the
        /// file, then runs the reset and waits like RunGet, with the same fixed 4-second pause. The
        /// value is not parsed here.
        /// </summary>
        private static void SetFlashStatus(MainWindow window, string settingPath, string value, string startMessage) {
            window.CMD_textfile_update(value, settingPath, 28);
            Console.WriteLine(startMessage);
            window.set_setting_path(settingPath);
            window.is_download_complete = false;
            window.CMD_Reset_Flash_Status(value);
            WaitForCompletion(window, "    Set flash status failed, please check if the chip is in download mode or if secure efuse has been written already or other issues", false, false);
            Thread.Sleep(4000);
            Console.WriteLine("    End setting flash status");
        }
        
        /// <summary>
        /// Requires exactly "-scan device". A wrong second word prints an error but still returns
        /// true.
        /// </summary>
        private static bool RunScan(MainWindow window, string[] args) {
            if (args.Length != 2) {
                Console.WriteLine(ArgumentsErrorMessage);
                return false;
            }
            if (args[1] == "device") {
                window.CMD_scandevice();
                Console.WriteLine("    Device scan done");
                // Empty slots of CMD_device are skipped.
                for (int index = 0; index < window.CMD_device.Length; index++) {
                    if (window.CMD_device[index] != null) {
                        Console.WriteLine("    Available device port:    {0}", window.CMD_device[index]);
                    }
                }
            } else {
                Console.WriteLine("    Err: Using -scan incorrect, please refer to -help.");
            }
            return true;
        }
        
        /// <summary>
        /// The port is uppercased before AddDevice, so the stored port name and the file name use
        /// the uppercase form.
        /// </summary>
        private static bool RunAdd(MainWindow window, string[] args, string defaultPath) {
            if (args.Length != 3) {
                Console.WriteLine(ArgumentsErrorMessage);
                return false;
            }
            if (args[1] == "device") {
                args[2] = args[2].ToUpper();
                AddDevice(window, args[2], defaultPath);
            } else {
                Console.WriteLine("    Err: Using -add incorrect, please refer to -help.");
            }
            return true;
        }
        
        /// <summary>
        /// Makes the port the default target by writing it at position 36 of the default file, then
        /// ensures that a per-port settings file exists. An existing per-port file is left
        /// untouched, so its settings survive re-adding. The method returns false only when the
        /// port is unavailable; a failed file creation is reported but still returns true.
        /// </summary>
        private static bool AddDevice(MainWindow window, string port, string defaultPath) {
            if (!window.CMD_checkcom_available(port)) {
                Console.WriteLine("    Err: the com port is not available.");
                return false;
            }
            window.CMD_textfile_update(port, defaultPath, 36);
            string portPath = PortSettingPath(port);
            window.CMD_portName = port;
            if (!File.Exists(portPath)) {
                if (window.Create_setting_txtfile(portPath)) {
                    Console.WriteLine("    " + port.ToUpper() + " setting file " + portPath + " created.");
                } else {
                    Console.WriteLine("    Failed to create setting file for " + port.ToUpper());
                }
            } else {
                Console.WriteLine("    " + port.ToUpper() + " setting file " + portPath + " is already existing.");
            }
            // The confirmation reads back from the default file, showing what was actually stored.
            Console.WriteLine("    Device added: {0}", window.CMD_textfile_read(defaultPath, 36));
            return true;
        }
        
        /// <summary>
        /// Three forms are supported: "-show comN setting" for a port's file, "-show setting" for
        /// the default file, and "-show device" for the port recorded at position 36.
        /// </summary>
        private static bool RunShow(MainWindow window, string[] args, string defaultPath) {
            if (args.Length == 3 && IsPortArgument(args[1])) {
                // This path is built from the lowercased argument without PortSettingPath, so the
                // file name keeps the lowercase port.
                string portPath = Environment.CurrentDirectory + "\\" + args[1] + SettingFileSuffix;
                if (!File.Exists(portPath)) {
                    Console.WriteLine(AddDeviceFirstMessage);
                    return false;
                }
                if (args[2] == "setting") {
                    PrintSettings(window, portPath);
                } else {
                    Console.WriteLine("    Err: Using -show incorrect, please refer to -help.");
                }
            } else if (args.Length == 2 && args[1] == "setting") {
                PrintSettings(window, defaultPath);
            } else if (args.Length == 2 && args[1] == "device") {
                Console.WriteLine("     CMD_download_device");
                Console.WriteLine("     Added device:     {0}", window.CMD_textfile_read(defaultPath, 36));
            } else {
                Console.WriteLine("    Err: Using -show incorrect, please refer to -help.");
            }
            return true;
        }
        
        /// <summary>
        /// Prints the stored values from one settings file. Mode and flash IO are mapped to labels,
        /// with "None" and any other value reported separately. The flash offset is shown only when
        /// the mode is "0", matching the rule ApplySetting uses when storing it.
        /// </summary>
        private static void PrintSettings(MainWindow window, string path) {
            Console.WriteLine("    CMD_download_setting");
            Console.WriteLine("     Image file path:  {0}", window.CMD_textfile_read(path, 2));
            string mode = window.CMD_textfile_read(path, 4);
            if (mode == "0") {
                Console.WriteLine("     Mode:             Program flash memory");
            } else if (mode == "None") {
                Console.WriteLine("     Mode:             None");
            } else {
                Console.WriteLine("     Mode:             Error selection. Please refer to -help");
            }
            string flashIo = window.CMD_textfile_read(path, 6);
            if (flashIo == "0") {
                Console.WriteLine("     Flash IO:         One IO");
            } else if (flashIo == "None") {
                Console.WriteLine("     Flash IO:         None");
            } else {
                Console.WriteLine("     Flash IO:         Error selection. Please refer to -help");
            }
            if (window.CMD_textfile_read(path, 4) == "0") {
                string offset = window.CMD_textfile_read(path, 8);
                if (offset == "None") {
                    Console.WriteLine("     Flash offset:     None");
                } else {
                    Console.WriteLine("     Flash offset:     " + offset);
                }
            }
            Console.WriteLine("     Flash Pin:        " + window.CMD_textfile_read(path, 18));
            Console.WriteLine("     Baudrate:         " + window.CMD_textfile_read(path, 20));
            Console.WriteLine("     Hash Verify:      " + window.CMD_textfile_read(path, 22));
            Console.WriteLine("     Chip Erase:       " + window.CMD_textfile_read(path, 24));
            Console.WriteLine("     Keep System Data: " + window.CMD_textfile_read(path, 26));
            Console.WriteLine("     Set Flash Status: " + window.CMD_textfile_read(path, 28));
            Console.WriteLine("     Connect Timeout:  " + window.CMD_textfile_read(path, 30));
            Console.WriteLine("     Interval:         " + window.CMD_textfile_read(path, 32));
            Console.WriteLine("     Download Mode:    " + window.CMD_textfile_read(path, 34));
        }
        
        /// <summary>
        /// In the per-port form the erase kind follows the port: "comN chip" or "comN sector offset
        /// length". Without a port, the device recorded in the default file is required and the
        /// same kinds follow directly after -erase.
        /// </summary>
        private static bool RunErase(MainWindow window, string[] args, string defaultPath) {
            if (args.Length >= 2 && IsPortArgument(args[1])) {
                string portPath = PortSettingPath(args[1]);
                if (!File.Exists(portPath)) {
                    Console.WriteLine(AddDeviceFirstMessage);
                    return false;
                }
                window.CMD_portName = args[1];
                if (args.Length == 3 && args[2] == "chip") {
                    EraseChip(window, portPath);
                } else if (args.Length == 5 && args[2] == "sector") {
                    EraseSectors(window, portPath, args[3], args[4]);
                } else {
                    Console.WriteLine("    Err: Using -erase, please refer to -help.");
                }
                return true;
            }
            
            if (window.CMD_textfile_read(defaultPath, 36) == "None") {
                Console.WriteLine(AddDeviceFirstMessage);
                return false;
            }
            window.CMD_portName = window.CMD_textfile_read(defaultPath, 36);
            if (args.Length == 2 && args[1] == "chip") {
                EraseChip(window, defaultPath);
            } else if (args.Length == 4 && args[1] == "sector") {
                EraseSectors(window, defaultPath, args[2], args[3]);
            } else {
                Console.WriteLine("    Err: Using -erase, please refer to -help.");
            }
            return true;
        }
        
        /// <summary>
        /// Position 12 set to "1" selects chip erase. No completion is polled; the command waits a
        /// fixed 1 second after CMD_erase returns.
        /// </summary>
        private static void EraseChip(MainWindow window, string settingPath) {
            window.CMD_textfile_update("1", settingPath, 12);
            Console.WriteLine("    Start   Flash Chip Erase");
            window.set_setting_path(settingPath);
            window.CMD_erase();
            Thread.Sleep(1000);
            Console.WriteLine("    End   Flash Chip Erase");
        }
        
        /// <summary>
        /// Position 12 set to "0" selects sector erase, using the offset and length stored at 14
        /// and 16. These strings are saved as typed, with no check that they parse.
        /// </summary>
        private static void EraseSectors(MainWindow window, string settingPath, string offset, string length) {
            window.CMD_textfile_update("0", settingPath, 12);
            window.CMD_textfile_update(offset, settingPath, 14);
            Console.WriteLine("    Flash Sector Erase offset: " + offset);
            window.CMD_textfile_update(length, settingPath, 16);
            Console.WriteLine("    Flash Sector Erase length: " + length);
            Console.WriteLine("    Start   Flash Sector Erase");
            window.set_setting_path(settingPath);
            window.CMD_erase();
            Thread.Sleep(1000);
            Console.WriteLine("    End   Flash Sector Erase");
        }
        
        /// <summary>
        /// There are three forms: "-download comN" uses that port's existing file, plain
        /// "-download" uses the default device, and "-download comN -set ..." first adds the
        /// device, then applies the inline settings to its file, then downloads with progress
        /// clamped to 100.
        /// </summary>
        private static bool RunDownload(MainWindow window, string[] args, string defaultPath) {
            if (args.Length == 2 && IsPortArgument(args[1])) {
                string portPath = PortSettingPath(args[1]);
                if (!File.Exists(portPath)) {
                    Console.WriteLine(AddDeviceFirstMessage);
                    return false;
                }
                window.CMD_portName = args[1];
                Download(window, portPath, false);
            } else if (args.Length == 1) {
                if (window.CMD_textfile_read(defaultPath, 36) == "None") {
                    Console.WriteLine(AddDeviceFirstMessage);
                    return false;
                }
                window.CMD_portName = window.CMD_textfile_read(defaultPath, 36);
                Download(window, defaultPath, false);
            } else if (args.Length > 2 && IsPortArgument(args[1])) {
                // The port is uppercased so AddDevice checks availability, stores the name and
                // builds the file name in the same form PortSettingPath uses.
                args[1] = args[1].ToUpper();
                string portPath = PortSettingPath(args[1]);
                // Adding the device also makes it the default target for later commands. An
                // unavailable port or a malformed option group stops before any download.
                if (!AddDevice(window, args[1], defaultPath) || !ApplyDownloadOptions(window, args, portPath)) {
                    return false;
                }
                Download(window, portPath, true);
            } else {
                Console.WriteLine("    Err: Using -download, please refer to -help.");
            }
            return true;
        }
        
        /// <summary>
        /// Splits the arguments after -download into groups, each starting at a token that begins
        /// with '-' and running up to the next one. Tokens before the first dash, such as the port,
        /// are skipped. Each group must have exactly three tokens. For "com1 -set image a.bin -set
        /// baudrate 115200", com1 is skipped, then two groups are applied. A value that starts with
        /// '-' would begin a new group and fail the count.
        /// </summary>
        private static bool ApplyDownloadOptions(MainWindow window, string[] args, string portPath) {
            List<string> option = new List<string>();
            int index = 1;
            while (index < args.Length) {
                if (args[index].IndexOf('-') != 0) {
                    index++;
                    continue;
                }
                option.Add(args[index]);
                index++;
                while (index < args.Length && args[index].IndexOf('-') != 0) {
                    option.Add(args[index]);
                    index++;
                }
                if (option.Count != 3) {
                    Console.WriteLine("usage: -download COM1 -set image test.bin -set baudrate 115200 -set hash_verify 1");
                    return false;
                }
                // Groups led by anything other than -set are ignored. ApplySetting's result is not
                // checked either, so rejected values or unknown option names leave the stored
                // setting unchanged and the download still runs.
                if (option[0] == "-set") {
                    ApplySetting(window, option[1], option[2], portPath);
                }
                option.Clear();
            }
            return true;
        }
        
        /// <summary>
        /// Same start pattern as the flash status commands, but with progress printing on.
        /// clampProgress is passed through to cap the last printed value at 100; afterwards there
        /// is a fixed 2-second pause.
        /// </summary>
        private static void Download(MainWindow window, string settingPath, bool clampProgress) {
            Console.WriteLine("    Start   Download");
            window.set_setting_path(settingPath);
            window.is_download_complete = false;
            window.CMD_download();
            WaitForCompletion(window, null, true, clampProgress);
            Thread.Sleep(2000);
            Console.WriteLine("    End   Download");
        }
        
        /// <summary>
        /// Polls every 50 ms while CMD_count is at most 100. It stops when CMD_if_downloadable
        /// becomes 0, which prints failureMessage if one was given, when is_download_complete is
        /// set, or when the count passes 100.
        /// </summary>
        private static void WaitForCompletion(MainWindow window, string failureMessage, bool showProgress, bool clampProgress) {
            // Starts at -1 so the first reading, even 0, differs and is printed; after that only
            // changed values are printed.
            double lastProgress = -1;
            while (window.CMD_count <= 100d) {
                if (window.CMD_if_downloadable == 0) {
                    if (failureMessage != null) {
                        Console.WriteLine(failureMessage);
                    }
                    break;
                }
                if (window.is_download_complete) {
                    break;
                }
                Thread.Sleep(50);
                if (showProgress && lastProgress != window.CMD_count) {
                    // The count can pass 100 during the sleep before the loop exits. For example,
                    // 99.5 before the sleep and 101 after prints "%100" when clamped and "%101"
                    // when not. The format places the percent sign before the number.
                    if (clampProgress && window.CMD_count > 100d) {
                        Console.WriteLine("    Downloading --- %{0}", 100);
                    } else {
                        Console.WriteLine("    Downloading --- %{0}", window.CMD_count);
                    }
                    lastProgress = window.CMD_count;
                }
            }
        }
    }
}
