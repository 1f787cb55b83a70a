namespace multiple_downloard.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;

    /// <summary>
    /// A work folder with config.ini and sbl.bin as the current folder, the main window shown
    /// (a button's click needs a visible form), and chip stand-ins on pseudo-terminals.
    /// </summary>
    public sealed class Bench : IDisposable
    {
        public readonly string dir = Path.Combine(Path.GetTempPath(), "multiple_downloard_" + Guid.NewGuid().ToString("N"));
        public Form1 form;
        readonly List<Process> chips = new List<Process>();
        int opened;

        public Bench(params string[] settings)
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(bin, "config.ini"), Path.Combine(dir, "config.ini"));
            File.Copy(Path.Combine(bin, "sbl.bin"), Path.Combine(dir, "sbl.bin"));
            Directory.SetCurrentDirectory(dir);
            // settings: "SECTION KEY VALUE"
            foreach (string s in settings)
            {
                string[] v = s.Split(' ');
                new Operini().WriteIni(v[0], v[1], v[2], Ini);
            }
        }

        public string Ini { get { return dir + @"\config.ini"; } }

        public string Log
        {
            get
            {
                string path = Path.Combine(dir, "log", DateTime.Now.ToString("MMdd") + ".log");
                try
                {
                    // Under WriteLog's own lock, so that the program's writes are not refused meanwhile.
                    lock (DownloadLog.log_locker)
                        return File.ReadAllText(path);
                }
                catch (IOException)
                {
                    return ""; // not written yet: the next look reads it
                }
            }
        }

        public Form1 Show()
        {
            form = new Form1();
            form.Show();
            return form;
        }

        /// <summary>
        /// Starts a stand-in serving count chips; their images go to folder name. With bad, flash
        /// write number bad reaches the stand-in garbled.
        /// </summary>
        public string Chips(string name, int count, int bad = 0)
        {
            string port = Path.Combine(dir, name + ".tty");
            Directory.CreateDirectory(Path.Combine(dir, name));
            chips.Add(Process.Start(new ProcessStartInfo("python3",
                string.Format("\"{0}\" \"{1}\" {2} \"{3}\" {4}", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "chip.py"), port, count, Path.Combine(dir, name), bad))
                { UseShellExecute = false }));
            Assert(Wait(() => File.Exists(port), 10), "chip stand-in did not start");
            return port;
        }

        /// <summary>
        /// Waits until the stand-in name has saved the image of its chip number chip.
        /// </summary>
        public bool Flashed(string name, int chip)
        {
            return Wait(() => File.Exists(Path.Combine(dir, name, "chip" + chip + ".bin")));
        }

        public byte[] Image(string name, int chip)
        {
            return File.ReadAllBytes(Path.Combine(dir, name, "chip" + chip + ".bin"));
        }

        /// <summary>
        /// Types the port into row i and clicks its button, as a user does.
        /// </summary>
        public void Open(int row, string port)
        {
            form.port_combox[row].Text = port;
            form.port_button[row].PerformClick();
            opened++;
        }

        /// <summary>
        /// Pumps the window's messages until done() or the timeout.
        /// </summary>
        public static bool Wait(Func<bool> done, int seconds = 60)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!done())
            {
                if (sw.Elapsed.TotalSeconds > seconds)
                    return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        static void Assert(bool ok, string why)
        {
            if (!ok)
                throw new Exception(why);
        }

        /// <summary>
        /// Intel HEX text of the segments, 16 bytes a record.
        /// </summary>
        public static string Hex(uint[] addrs, byte[][] datas)
        {
            StringBuilder sb = new StringBuilder();
            for (int s = 0; s < addrs.Length; s++)
                for (int off = 0; off < datas[s].Length; off += 16)
                {
                    uint a = addrs[s] + (uint)off;
                    Record(sb, 4, 0, new byte[] { (byte)(a >> 24), (byte)(a >> 16) });
                    Record(sb, 0, (ushort)a, datas[s].Skip(off).Take(16).ToArray());
                }
            Record(sb, 1, 0, new byte[0]);
            return sb.ToString();
        }

        static void Record(StringBuilder sb, byte type, ushort addr, byte[] data)
        {
            byte[] rec = new byte[] { (byte)data.Length, (byte)(addr >> 8), (byte)addr, type }.Concat(data).ToArray();
            sb.Append(':').Append(BitConverter.ToString(rec).Replace("-", "")).AppendFormat("{0:X2}\r\n", (byte)-rec.Sum(b => b));
        }

        /// <summary>
        /// Firmware of two segments over 256 bytes, the first not on a page, loaded through the
        /// window; returns the flash image a chip should end with.
        /// </summary>
        public byte[] LoadFirmware()
        {
            Random rnd = new Random(1);
            uint[] addrs = { 0x18002010, 0x18010000 };
            byte[][] datas = { new byte[600], new byte[300] };
            rnd.NextBytes(datas[0]);
            rnd.NextBytes(datas[1]);
            File.WriteAllText(Path.Combine(dir, "fw.hex"), Hex(addrs, datas));
            Assert(form.load_hex_file(Path.Combine(dir, "fw.hex")), "firmware refused");
            byte[] image = Enumerable.Repeat((byte)0xFF, 0x80000).ToArray();
            for (int s = 0; s < addrs.Length; s++)
                Array.Copy(datas[s], 0, image, addrs[s] - 0x18000000, datas[s].Length);
            return image;
        }

        /// <summary>
        /// Closes the open ports through their buttons and waits for their threads to end, at
        /// serial_close or at a fault.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (form != null)
                {
                    foreach (Button b in form.port_button)
                        if (b.Text == "关闭")
                            b.PerformClick();
                    Wait(() => Log.Split('\n').Count(l => l.Contains("serial close") || l.Contains("Download FSM ERR")) >= opened, 10);
                    form.Hide();
                }
            }
            finally
            {
                foreach (Process p in chips)
                    p.Kill();
                Directory.SetCurrentDirectory(Path.GetTempPath());
                Directory.Delete(dir, true);
            }
        }
    }
}
