/*
 * Builds a two-column window whose controls are bound to application settings, and flashes board
 * images from those settings on a worker thread. iMXLib events and Flash's status text reach the
 * controls only through Post, which queues them on the window's thread. Flash first reads and
 * size-checks every chosen file. It then asks the board for its version, downloads and starts the
 * RTK when no model comes back, initialises the flash, erases and programs each image in row
 * order, and resets the board. The TopazConnected handler sets topazConnected, and Flash resets it
 * before the RTK download so that it can wait for the board to come back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Topaz_Flasher.Properties;

namespace Topaz_Flasher
{
    /// <summary>
    /// The program's only window: the images to flash, the board's state and the Flash button.
    /// Each control is bound to its setting, and the settings are saved when the window closes.
    /// </summary>
    class MainForm : Form
    {
        /// <summary>
        /// One iMXLib serves both the event handlers wired below and Flash on its worker thread; it
        /// is disposed with the window.
        /// </summary>
        private readonly iMXLib imx = new iMXLib();
        /// <summary>
        /// Set on every TopazConnected event, so it stays set from an earlier attach until Flash
        /// resets it.
        /// </summary>
        private readonly ManualResetEvent topazConnected = new ManualResetEvent(false);
        /// <summary>
        /// Two columns, so each Add call fills exactly one row.
        /// </summary>
        private readonly TableLayoutPanel table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill };
        private readonly Label connection = new Label { AutoSize = true };
        private readonly ProgressBar progress = new ProgressBar { Width = 400 };
        private readonly Label status = new Label { AutoSize = true };
        private readonly Button flash = new Button { Text = "Flash", AutoSize = true };

        public MainForm()
        {
            Text = "Topaz Flasher";
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            // Each Row pairs a check box bound to a bool setting with a text box bound to a path
            // setting: caption, check setting, file setting.
            Row("XLDR", "FlashXLDR", "XLDR");
            Row("EBOOT", "FlashEBOOT", "EBOOT");
            Row("NK", "FlashNK", "NK");
            Row("Splash", "FlashSplash", "Splash");
            Row("Custom file", "FlashCustom", "CustomFile");
            // Maximum uint.MaxValue keeps the value within the range of a uint flash offset.
            NumericUpDown address = new NumericUpDown { Hexadecimal = true, Maximum = uint.MaxValue, Width = 120 };
            Add(new Label { Text = "Custom address", AutoSize = true }, Bind(address, "Value", "Address"));
            Row("RTK", "UseRTK", "RTK");
            ComboBox bootSource = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            // The names come in value order, so the SelectedIndex bound to BootSource equals the
            // enum value: 0 is BOOT_NAND and 1 is BOOT_SDMMC.
            bootSource.Items.AddRange(Enum.GetNames(typeof(BOOT_SOURCE)));
            Add(new Label { Text = "Boot source", AutoSize = true }, Bind(bootSource, "SelectedIndex", "BootSource"));
            Add(Check("Verify", "VerifyFlash"), Check("BI swap", "BISwap"));
            Add(connection, progress);
            Add(flash, status);
            Controls.Add(table);

            // Only the connect and disconnect events change this afterwards.
            connection.Text = imx.Connected ? "Connected" : "Not connected";
            imx.TopazConnected += () => { topazConnected.Set(); Post(() => connection.Text = "Connected"); };
            imx.TopazDisconnected += () => Post(() => connection.Text = "Not connected");
            // The percentage is cast to int for the bar's default 0-100 range.
            imx.Progress += percentage => Post(() => progress.Value = (int)percentage);
            flash.Click += (sender, e) =>
            {
                // The button stays disabled until the worker posts back, so a second click cannot
                // start a second flash.
                flash.Enabled = false;
                // IsBackground lets the process exit if the window closes mid-flash; Flash's
                // return value is dropped because Report has already shown it.
                new Thread(() => { Flash(); Post(() => flash.Enabled = true); }) { IsBackground = true }.Start();
            };
            FormClosed += (sender, e) => Settings.Default.Save();
            Disposed += (sender, e) => imx.Dispose();
        }

        void Row(string text, string checkSetting, string fileSetting)
        {
            Add(Check(text, checkSetting), Bind(new TextBox { Width = 400 }, "Text", fileSetting));
        }

        CheckBox Check(string text, string setting)
        {
            return Bind(new CheckBox { Text = text, AutoSize = true }, "Checked", setting);
        }

        /// <summary>
        /// formattingEnabled converts between the control property and the setting's type, such as
        /// NumericUpDown's decimal Value; OnPropertyChanged writes each change to the setting at
        /// once.
        /// </summary>
        T Bind<T>(T control, string property, string setting) where T : Control
        {
            control.DataBindings.Add(property, Settings.Default, setting, true, DataSourceUpdateMode.OnPropertyChanged);
            return control;
        }

        /// <summary>
        /// The table fills left to right, row by row, so calls must come in pairs and in display
        /// order.
        /// </summary>
        void Add(Control left, Control right)
        {
            table.Controls.Add(left);
            table.Controls.Add(right);
        }

        /// <summary>
        /// BeginInvoke needs the window's handle to exist and returns without waiting, so the
        /// worker never blocks on the UI thread.
        /// </summary>
        void Post(Action action)
        {
            BeginInvoke(action);
        }

        /// <summary>
        /// Returning the text lets each exit of Flash report and return in one statement.
        /// </summary>
        string Report(string text)
        {
            Post(() => status.Text = text);
            return text;
        }

        /// <summary>
        /// Flashes the checked images as the settings give them and returns the status it ends
        /// with. It blocks, so the window runs it off the UI thread.
        /// </summary>
        internal string Flash()
        {
            Settings s = Settings.Default;
            // The boot source picks the layout: for BOOT_SDMMC, XLDR sits at 0x400 and NK at
            // 0xFD400; for BOOT_NAND, EBOOT sits at 0x20000.
            FlashAddresses addresses = new FlashAddresses((BOOT_SOURCE)s.BootSource);
            // Rows are read and checked in this order, and images are written in it; uint.MaxValue
            // marks a row without a size limit.
            var rows = new[]
            {
                (Name: "RTK", Use: s.UseRTK, Path: s.RTK, Offset: 0u, MaxSize: uint.MaxValue),
                (Name: "XLDR", Use: s.FlashXLDR, Path: s.XLDR, Offset: addresses.XldrOffset, MaxSize: addresses.XldrMaxSize),
                (Name: "EBOOT", Use: s.FlashEBOOT, Path: s.EBOOT, Offset: addresses.EbootOffset, MaxSize: addresses.EbootMaxSize),
                (Name: "NK", Use: s.FlashNK, Path: s.NK, Offset: addresses.NkOffset, MaxSize: addresses.NkMaxSize),
                (Name: "Splash", Use: s.FlashSplash, Path: s.Splash, Offset: addresses.SplashImageOffset, MaxSize: addresses.SplashImageMaxSize),
                (Name: "Custom file", Use: s.FlashCustom, Path: s.CustomFile, Offset: s.Address, MaxSize: uint.MaxValue),
            };

            // Every file is read before anything is sent.
            byte[] rtk = null;
            var images = new List<(string Name, uint Offset, uint EraseSize, byte[] Data)>();
            foreach (var row in rows.Where(row => row.Use))
            {
                // The first problem returns before anything reaches the board, so a bad later row
                // also stops the earlier rows.
                if (string.IsNullOrEmpty(row.Path))
                    return Report(row.Name + ": no file chosen");
                byte[] data;
                try
                {
                    data = File.ReadAllBytes(row.Path);
                }
                catch (Exception e)
                {
                    return Report(row.Name + ": cannot read " + row.Path + ": " + e.Message);
                }
                // Example: a 4097-byte XLDR against the NAND limit of 4096 stops here.
                if (data.Length > row.MaxSize)
                    return Report(row.Name + ": " + data.Length + " bytes is more than its " + row.MaxSize + " bytes");
                // The RTK goes into board memory, not flash, so it is kept out of the images list.
                if (row.Name == "RTK")
                    rtk = data;
                else    // The custom file has no area of its own: only its length is erased.
                    images.Add((row.Name, row.Offset, row.MaxSize == uint.MaxValue ? (uint)data.Length : row.MaxSize, data));
            }

            if (!imx.Connected)
                return Report("The Topaz board is not connected");
            // A false return means no answer; a null model means the ROM kernel runs.
            if (!imx.GetRKLVersion(out string model, out int mxType))
                return Report("The board does not answer");
            if (model == null)
            {
                // The ROM kernel runs: the RTK has to be downloaded and started first.
                if (rtk == null)
                    return Report("The board runs its ROM kernel: it needs its RTK");
                Report("Downloading the RTK");
                // Without this reset, an event left over from the first attach would release the
                // wait at once.
                topazConnected.Reset();
                // The RTK goes to the layout's CSP_BASE_ADDRESS; the short-circuit skips Jump2Rak
                // when the download fails.
                if (!imx.DownloadImage(addresses.CSP_BASE_ADDRESS, rtk) || !imx.Jump2Rak())
                    return Report("RTK: download failed");
                // The wait's result is ignored, because the version query after it decides.
                topazConnected.WaitOne(5000);
                if (!imx.GetRKLVersion(out model, out mxType) || model == null)
                    return Report("RTK: the RAM kernel did not start");
            }

            if (!imx.InitFlash())
                return Report("The flash could not be initialised");
            imx.EnableBISwap = s.BISwap;

            // A failure stops the loop and leaves the later images unwritten.
            foreach (var image in images)
            {
                Report("Writing " + image.Name);
                if (!imx.EraseFlash(image.Offset, image.EraseSize))
                    return Report(image.Name + ": erase failed");
                if (!imx.ProgramFlash(image.Offset, image.Data, s.VerifyFlash))
                    return Report(image.Name + ": program failed");
            }
            imx.Reset();
            // Only the flashed images are named, not the RTK: for example, "Done: Topaz flashed
            // with XLDR, NK, Custom file".
            return Report("Done: " + model + " flashed with " + string.Join(", ", images.Select(image => image.Name)));
        }
    }
}
