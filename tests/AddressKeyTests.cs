/*
 * These tests drive the main window through Bench and its served chips. They check where each
 * chip's BLE address and triple key land in its flash image, and how the address list, config.ini
 * and the key file change. The tests share Form1's static state and the current folder, so the
 * window collection keeps them from running in parallel.
 */
namespace multiple_downloard.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using Xunit;

    [Collection("window")]
    public class AddressKeyTests
    {
        /// <summary>
        /// Follows FILE_COUNT to the current list the same way the checkbox handler does, and
        /// returns the list's lines.
        /// </summary>
        static string[] List(Bench bench)
        {
            Operini op = new Operini();
            string FILE = "FILE_" + Convert.ToUInt16(op.ReadIni("ADDRESS", "FILE_COUNT", bench.Ini)).ToString("X2");
            return File.ReadAllLines(op.ReadIni("ADDRESS", FILE, bench.Ini));
        }

        /// <summary>
        /// The header that BinSender checks, the total and used counts (big-endian), then records
        /// of pid (4), MAC (6) and key (16).
        /// </summary>
        static byte[] KeyFile(Bench bench, int count)
        {
            // 18 header bytes, then 26 bytes per record. Only byte 13, the low byte of the total,
            // is set, so count must fit in one byte, and the used count in bytes 14 to 17 starts
            // at zero.
            byte[] file = new byte[18 + 26 * count];
            new byte[] { 76, 105, 110, 107, 101, 100, 115, 101, 109, 105 }.CopyTo(file, 0);
            file[13] = (byte)count;
            // Record bytes are i*7 truncated to a byte, so byte 18 is 126 and every record
            // differs.
            for (int i = 18; i < file.Length; i++)
                file[i] = (byte)(i * 7);
            File.WriteAllBytes(Path.Combine(bench.dir, "keys.bin"), file);
            // Goes through set_key_file so that every row's BinSender receives the path.
            bench.form.set_key_file(Path.Combine(bench.dir, "keys.bin"));
            return file;
        }

        [Fact]
        public void Checked_box_gives_each_chip_the_next_ordered_address()
        {
            using (Bench bench = new Bench("ADDRESS START_ADDRESS C00000000001"))
            {
                Form1 form = bench.Show();
                byte[] image = bench.LoadFirmware();
                form.ble_addr_checkbox.Checked = true;

                bench.Open(0, bench.Chips("a", 2));
                Assert.True(bench.Flashed("a", 2));

                for (int chip = 1; chip <= 2; chip++)
                {
                    // Chip n expects address c0000000000n stored low byte first at 0x20, and every
                    // other byte equal to the firmware image.
                    new byte[] { (byte)chip, 0, 0, 0, 0, 0xC0 }.CopyTo(image, 0x20);
                    Assert.True(image.SequenceEqual(bench.Image("a", chip)), "chip" + chip);
                }
                string[] list = List(bench);
                Assert.Equal(new[] { "ADDR,STATUS", "c00000000001,PASS", "c00000000002,PASS", "c00000000003,NEW" }, list.Take(4));
                Assert.Equal(1601, list.Length);
                // 1600 addresses from c00000000001 end at c00000000640, so the next start is
                // 0xC00000000001 + 0x640 = c00000000641.
                Assert.Equal("c00000000641", new Operini().ReadIni("ADDRESS", "START_ADDRESS", bench.Ini));
            }
        }

        [Fact]
        public void Used_up_list_is_renewed_and_new_mac_write_flash_moves_the_address()
        {
            using (Bench bench = new Bench("ADDRESS START_ADDRESS 0A0B0C0D0E0F", "ADDRESS FILE_COUNT 1", "DOWNLOAD NEW_MAC_WRITE_FLASH 1"))
            {
                string used = Path.Combine(bench.dir, "used.csv");
                // A list of 1600 PASS rows has no NEW row left, and the test expects FILE_COUNT to
                // move on to a second list.
                File.WriteAllLines(used, new[] { "ADDR,STATUS" }.Concat(Enumerable.Range(0, 1600).Select(i => "c000000000" + (i % 100).ToString("d2") + ",PASS")), System.Text.Encoding.UTF8);
                new Operini().WriteIni("ADDRESS", "FILE_01", used, bench.Ini);
                Form1 form = bench.Show();
                bench.LoadFirmware();
                form.ble_addr_checkbox.Checked = true;

                bench.Open(0, bench.Chips("a", 1));
                Assert.True(bench.Flashed("a", 1));

                // With NEW_MAC_WRITE_FLASH set, the address goes to 0x30 instead of 0x20, still
                // low byte first.
                Assert.Equal(new byte[] { 0x0F, 0x0E, 0x0D, 0x0C, 0x0B, 0x0A }, bench.Image("a", 1).Skip(0x30).Take(6));
                // FILE_COUNT advances to 2, and the new list begins at the configured start
                // address.
                Assert.Equal("2", new Operini().ReadIni("ADDRESS", "FILE_COUNT", bench.Ini));
                Assert.Equal("0a0b0c0d0e0f,PASS", List(bench)[1]);
            }
        }

        [Fact]
        public void Address_list_that_cannot_be_written_fails_the_chip()
        {
            using (Bench bench = new Bench())
            {
                Form1 form = bench.Show();
                bench.LoadFirmware();
                form.ble_addr_checkbox.Checked = true;
                // fail_count is static and may hold counts from earlier tests, so only an increase
                // is checked.
                int fail = Form1.fail_count;
                Operini op = new Operini();
                string path = op.ReadIni("ADDRESS", "FILE_01", bench.Ini);
                // Holding the list open with FileShare.Read makes any write to it fail while the
                // chip is being served.
                using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    bench.Open(0, bench.Chips("a", 1));
                    Assert.True(Bench.Wait(() => Form1.fail_count > fail));
                }

                Assert.True(bench.Flashed("a", 1));
                // The chip is still flashed, but its address bytes at 0x20 stay erased.
                Assert.All(bench.Image("a", 1).Skip(0x20).Take(6), b => Assert.Equal(0xFF, b));
            }
        }

        [Fact]
        public void Lists_made_in_the_same_minute_are_kept_apart()
        {
            using (Bench bench = new Bench())
            {
                // Two lists built back to back must get different paths, and the second continues
                // after the first list's 1600 addresses.
                string first = new Opcsv("").csv_init_list()[0];
                string second = new Opcsv("").csv_init_list()[0];

                Assert.NotEqual(first, second);
                Assert.Equal("c00000000001,NEW", File.ReadAllLines(first)[1]);
                Assert.Equal("c00000000641,NEW", File.ReadAllLines(second)[1]);
            }
        }

        [Fact]
        public void Random_list_is_made_when_the_box_is_checked()
        {
            using (Bench bench = new Bench("ADDRESS RANDOM 1"))
            {
                Form1 form = bench.Show();
                form.ble_addr_checkbox.Checked = true;

                string[] list = List(bench);
                Assert.Equal(1601, list.Length);
                // Each row has a first hex digit from c to f, then 11 more hex digits.
                Assert.All(list.Skip(1), row => Assert.Matches("^[c-f][0-9a-f]{11},NEW$", row));
                // A few repeats are tolerated among the 1601 lines of random values.
                Assert.True(list.Distinct().Count() > 1590);
                Assert.Equal("C00000000001", new Operini().ReadIni("ADDRESS", "START_ADDRESS", bench.Ini));
            }
        }

        [Fact]
        public void Each_chip_gets_the_next_triple_key()
        {
            using (Bench bench = new Bench())
            {
                Form1 form = bench.Show();
                byte[] image = bench.LoadFirmware();
                byte[] keys = KeyFile(bench, 3);

                bench.Open(0, bench.Chips("a", 2));
                Assert.True(bench.Flashed("a", 2));

                for (int chip = 1; chip <= 2; chip++)
                {
                    // Chip n expects record n-1 (pid, MAC and key together) at 0x1000.
                    Array.Copy(keys, 18 + 26 * (chip - 1), image, 0x1000, 26);
                    Assert.True(image.SequenceEqual(bench.Image("a", chip)), "chip" + chip);
                }
                // Byte 17, the low byte of the used count, rises to 2, and the labels show 2 used
                // and 1 left of 3.
                Assert.Equal(2, File.ReadAllBytes(Path.Combine(bench.dir, "keys.bin"))[17]);
                Assert.Equal("2", form.key_use_count_label.Text);
                Assert.Equal("1", form.key_unuse_count_label.Text);
            }
        }

        [Fact]
        public void Triple_storage_writes_the_key_image_through_genie_triple_write()
        {
            using (Bench bench = new Bench("DOWNLOAD TG7121B_TRIPLE_STORAGE 1"))
            {
                bench.Show();
                bench.LoadFirmware();
                byte[] keys = KeyFile(bench, 2);

                bench.Open(0, bench.Chips("a", 1));
                Assert.True(bench.Flashed("a", 1));

                // The expected 262 bytes at 0x52000 are: zeros for the first 32, the pid reversed
                // at 0, MAC and key (22 bytes) at 4, the MAC again at 0x100, and 0xFF elsewhere.
                // Bytes 26 to 31 therefore stay zero.
                byte[] expected = Enumerable.Repeat((byte)0xFF, 262).ToArray();
                Array.Clear(expected, 0, 32);
                keys.Skip(18).Take(4).Reverse().ToArray().CopyTo(expected, 0);
                Array.Copy(keys, 22, expected, 4, 22);
                Array.Copy(keys, 22, expected, 0x100, 6);
                Assert.Equal(expected, bench.Image("a", 1).Skip(0x52000).Take(262));
            }
        }
    }
}
