/*
 * Main window of a tool that flashes firmware into up to eight chips at once, one serial port per
 * row. The constructor builds eight rows of port box, open button, progress bar and status label,
 * and hands each row's widgets, plus the shared settings and counter labels, to that row's
 * BinSender. Choosing a HEX file parses it into the static segment table that the downloaders
 * read, and choosing a key file passes its path to every BinSender. Opening a row's port starts a
 * background download thread for that row index, and the same button closes it.
 */
namespace multiple_downloard
{
    using System;
    using System.Drawing;
    using System.IO;
    using System.IO.Ports;
    using System.Threading;
    using System.Windows.Forms;

    public partial class Form1 : Form
    {
        /// <summary>
        /// Row count. It sizes every per-row array here and the window height in
        /// InitializeComponent: 130 + 36 * 8 = 418 pixels.
        /// </summary>
        public const int PortNum = 8;

        /// <summary>
        /// Static: one port and one BinSender per row, indexed by the row number that the download
        /// thread receives.
        /// </summary>
        public static SerialPort[] serialports = new SerialPort[PortNum];
        public static BinSender[] bs = new BinSender[PortNum];

        /// <summary>
        /// The firmware: up to 10 segments, their data back to back in bin_buff.
        /// </summary>
        public static byte[] bin_buff = new byte[0];
        /// <summary>
        /// Total bytes in bin_buff, equal to the sum of the segment lengths.
        /// </summary>
        public static UInt32 bin_len;
        /// <summary>
        /// start_addr[k] and len[k] describe segment k, and unused entries stay zero. load_hex_file
        /// replaces both as whole arrays.
        /// </summary>
        public static UInt32[] start_addr = new UInt32[10];
        public static UInt32[] len = new UInt32[10];

        /// <summary>
        /// Static counters shared by every row.
        /// </summary>
        public static int pass_count;
        public static int fail_count;
        /// <summary>
        /// True only when config.ini has DOWNLOAD NEW_MAC_WRITE_FLASH set to exactly "1". It is
        /// read once, in the constructor.
        /// </summary>
        public static bool NewMacWriteFlash;

        /// <summary>
        /// Per-row controls, internal so that the tests can type a port name and click a row's
        /// button.
        /// </summary>
        internal ComboBox[] port_combox = new ComboBox[PortNum];
        internal Button[] port_button = new Button[PortNum];
        internal Label[] port_status = new Label[PortNum];

        /// <summary>
        /// config.ini in the current folder at construction time. Every BinSender gets this same
        /// path.
        /// </summary>
        string ini_path = System.IO.Directory.GetCurrentDirectory() + @"\config.ini";

        public Form1()
        {
            InitializeComponent();
            // Lets the download threads, which hold these controls, change them without WinForms
            // raising InvalidOperationException for cross-thread access when a debugger is
            // attached.
            Control.CheckForIllegalCrossThreadCalls = false;
            // Selects 115200, the first item. port_button_Click converts this box's Text to the
            // baud rate, and a DropDownList has empty text until something is selected.
            bandrate_combox.SelectedIndex = 0;

            Operini op = new Operini();
            NewMacWriteFlash = op.ReadIni("DOWNLOAD", "NEW_MAC_WRITE_FLASH", ini_path) == "1";

            // Every BinSender gets sbl.bin from the start folder as its bootloader.
            string bootloader_file = System.IO.Directory.GetCurrentDirectory() + @"\sbl.bin";
            for (int i = 0; i < PortNum; i++)
            {
                // Rows start at y = 125 and sit 36 pixels apart, so row 7 is at 377.
                int y = 125 + 36 * i;
                port_combox[i] = new ComboBox();
                port_combox[i].Location = new Point(10, y);
                port_combox[i].Size = new Size(160, 23);
                // Port names are listed only once, here. The box stays editable, so a name that
                // was not present at start can still be typed.
                port_combox[i].Items.AddRange(SerialPort.GetPortNames());
                port_button[i] = new Button();
                port_button[i].Location = new Point(180, y - 2);
                port_button[i].Size = new Size(70, 27);
                port_button[i].Text = "打开";
                // The shared click handler reads the row index back from Tag.
                port_button[i].Tag = i;
                port_button[i].Click += new EventHandler(port_button_Click);
                ProgressBar progressbar = new ProgressBar();
                progressbar.Location = new Point(260, y);
                progressbar.Size = new Size(360, 23);
                port_status[i] = new Label();
                port_status[i].Location = new Point(630, y + 3);
                port_status[i].Size = new Size(140, 20);
                Controls.AddRange(new Control[] { port_combox[i], port_button[i], progressbar, port_status[i] });

                serialports[i] = new SerialPort();
                // The key path stays empty until set_key_file is called.
                bs[i] = new BinSender(bootloader_file, "");
                bs[i].progressbar = progressbar;
                bs[i].downloard_status = port_status[i];
                bs[i].button = port_button[i];
                // The baud box, BLE checkbox and four count labels are the same objects for every
                // row.
                bs[i].bandrate_combox = bandrate_combox;
                bs[i].ble_addr_checkbox = ble_addr_checkbox;
                bs[i].pass_count_label = pass_count_label;
                bs[i].fail_count_label = fail_count_label;
                bs[i].key_use_count_label = key_use_count_label;
                bs[i].key_unuse_count_label = key_unuse_count_label;
                bs[i].keyfile_path = "";
                bs[i].ini_path = ini_path;
            }
        }

        /// <summary>
        /// Reads an Intel HEX file into start_addr, len, bin_buff and bin_len. Each run of
        /// contiguous data is a segment. Returns false, and loads nothing, when a line is not a
        /// record or fails its checksum, or the data does not fit 10 segments of 0x80000 bytes.
        /// </summary>
        public bool load_hex_file(string path)
        {
            UInt32[] seg_addr = new UInt32[10];
            UInt32[] seg_len = new UInt32[10];
            MemoryStream data = new MemoryStream();
            UInt32 base_addr = 0;
            int seg = -1;
            try
            {
                foreach (string text in File.ReadAllLines(path))
                {
                    string line = text.Trim();
                    if (line == "")
                        continue;
                    // Holds the record bytes after the colon. A 43-character line gives 21 bytes:
                    // a count of 16, plus 5 bytes for count, address, type and checksum.
                    byte[] rec = new byte[(line.Length - 1) / 2];
                    byte sum = 0;
                    // Converting before any check means a non-hex character throws, lands in the
                    // catch and returns false.
                    for (int i = 0; i < rec.Length; i++)
                    {
                        rec[i] = Convert.ToByte(line.Substring(1 + i * 2, 2), 16);
                        // Byte addition wraps, so the bytes of a valid record, checksum included,
                        // sum to zero modulo 256.
                        sum += rec[i];
                    }
                    if (line[0] != ':' || line.Length % 2 == 0 || rec.Length != rec[0] + 5 || sum != 0)
                        return false;
                    // The full address is the base from the last 02 or 04 record plus this
                    // record's 16-bit offset; for example, base 0x18000000 and offset 0x2010 give
                    // 0x18002010.
                    UInt32 addr = base_addr + (UInt32)(rec[1] << 8 | rec[2]);
                    // Other record types, end-of-file included, are skipped, and lines after them
                    // are still read.
                    switch (rec[3])
                    {
                        case 0x00:
                            // A new segment opens on the first data record or whenever the address
                            // does not continue the current segment. 16 bytes at 0x18002010
                            // followed by data at 0x18002020 stay in one segment. An eleventh
                            // segment overruns seg_addr and ends in the catch.
                            if (seg < 0 || addr != seg_addr[seg] + seg_len[seg])
                                seg_addr[++seg] = addr;
                            // Only data bytes are kept, appended in file order, so segment k
                            // starts in bin_buff at the sum of the earlier lengths.
                            data.Write(rec, 4, rec[0]);
                            seg_len[seg] += rec[0];
                            if (seg_len[seg] > 0x80000)
                                return false;
                            break;
                        case 0x02:
                            // Extended segment address: the value times 16.
                            base_addr = (UInt32)(rec[4] << 8 | rec[5]) << 4;
                            break;
                        case 0x04:
                            // Extended linear address gives the upper 16 bits; data 18 00 gives
                            // 0x18000000.
                            base_addr = (UInt32)(rec[4] << 8 | rec[5]) << 16;
                            break;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            // A file with no data records is refused.
            if (seg < 0)
                return false;

            // The statics are replaced only after the whole file has parsed, so a refused file
            // leaves the previous firmware loaded.
            start_addr = seg_addr;
            len = seg_len;
            bin_buff = data.ToArray();
            bin_len = (UInt32)bin_buff.Length;
            firmware_size_label.Text = bin_len + " 字节";
            return true;
        }

        private void firmware_button_Click(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "HEX文件|*.hex|所有文件|*.*";
            if (dialog.ShowDialog() != DialogResult.OK)
                return;
            // For a refused file, the textbox and every BinSender keep the previous firmware path.
            if (!load_hex_file(dialog.FileName))
            {
                MessageBox.Show("不是有效的HEX文件: " + dialog.FileName);
                return;
            }
            firmware_textbox.Text = dialog.FileName;
            // Every row downloads the same firmware file.
            for (int i = 0; i < PortNum; i++)
                bs[i].firmware_file = dialog.FileName;
        }

        private void key_button_Click(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            if (dialog.ShowDialog() == DialogResult.OK)
                set_key_file(dialog.FileName);
        }

        /// <summary>
        /// Internal so that callers can set the key file without the dialog. It only records the
        /// path and reads nothing.
        /// </summary>
        internal void set_key_file(string path)
        {
            key_textbox.Text = path;
            for (int i = 0; i < PortNum; i++)
                bs[i].keyfile_path = path;
        }

        /// <summary>
        /// get_addr_form_file reads the list that FILE_COUNT names; the first one is made here.
        /// </summary>
        private void ble_addr_checkbox_CheckedChanged(object sender, EventArgs e)
        {
            // Unchecking does nothing.
            if (!ble_addr_checkbox.Checked)
                return;
            Operini op = new Operini();
            // FILE_COUNT is formatted as two uppercase hex digits, so 1 selects FILE_01 and 10
            // selects FILE_0A. The value must parse as a number.
            string FILE = string.Format("FILE_{0:X2}", Convert.ToUInt16(op.ReadIni("ADDRESS", "FILE_COUNT", ini_path)));
            string addr_path = op.ReadIni("ADDRESS", FILE, ini_path);
            // When the list named in config.ini is missing, Opcsv builds a new one.
            if (!File.Exists(addr_path))
                new Opcsv(addr_path).csv_init_list();
        }

        /// <summary>
        /// Opens the row's port and starts its download thread, or closes it; the thread then ends
        /// through serial_close. BinSender.opserial_close clicks this button too.
        /// </summary>
        private void port_button_Click(object sender, EventArgs e)
        {
            // The row index that the constructor stored in Tag.
            int i = (int)((Button)sender).Tag;
            if (serialports[i].IsOpen)
            {
                // Closing only releases the port and re-enables the row's port box.
                serialports[i].Close();
                port_button[i].Text = "打开";
                port_combox[i].Enabled = true;
                return;
            }
            try
            {
                serialports[i].PortName = port_combox[i].Text;
                // The baud rate is read when the port opens, so changing the box affects only
                // ports opened later.
                serialports[i].BaudRate = Convert.ToInt32(bandrate_combox.Text);
                serialports[i].Open();
            }
            catch (Exception ex)
            {
                MessageBox.Show(port_combox[i].Text + " 打开失败: " + ex.Message);
                return;
            }
            port_button[i].Text = "关闭";
            port_combox[i].Enabled = false;
            // A background thread does not keep the process alive after the window closes. The
            // boxed row index is the thread's argument.
            Thread thread = new Thread(Downloading.loading_thread);
            thread.IsBackground = true;
            thread.Start(i);
        }
    }
}
