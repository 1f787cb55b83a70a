/*
 * Checks how firmware is loaded into Form1's static buffers. A two-segment hex file is laid out
 * back to back, refused files leave the earlier load in place, and a line given to Bench sets the
 * NewMacWriteFlash flag.
 */
namespace multiple_downloard.Tests
{
    using System.IO;
    using System.Linq;
    using Xunit;

    [Collection("window")]
    public class FirmwareTests
    {
        [Fact]
        public void Hex_file_of_two_segments_is_loaded_back_to_back()
        {
            using (Bench bench = new Bench())
            {
                Form1 form = bench.Show();
                byte[] image = bench.LoadFirmware();

                // Segment addresses map into the image relative to 0x18000000, so 0x18002010 is
                // offset 0x2010 and 0x18010000 is offset 0x10000.
                Assert.Equal(new uint[] { 0x18002010, 0x18010000 }, Form1.start_addr.Take(2));
                // Lengths 600 and 300 fill the first two slots and the third stays 0, so bin_len
                // is their sum, 900.
                Assert.Equal(new uint[] { 600, 300, 0 }, Form1.len.Take(3));
                Assert.Equal(900u, Form1.bin_len);
                Assert.Equal(image.Skip(0x2010).Take(600).Concat(image.Skip(0x10000).Take(300)), Form1.bin_buff);
                Assert.Equal("900 字节", form.firmware_size_label.Text);
            }
        }

        [Fact]
        public void Text_file_and_bad_checksum_are_refused_and_load_nothing()
        {
            using (Bench bench = new Bench())
            {
                Form1 form = bench.Show();
                bench.LoadFirmware();
                string text = Path.Combine(bench.dir, "notes.txt");
                File.WriteAllText(text, "firmware notes\r\n");
                string bad = Path.Combine(bench.dir, "bad.hex");
                // One data byte changes from 03 to 04 while the record checksum stays the same, so
                // the record fails its check.
                File.WriteAllText(bad, Bench.Hex(new uint[] { 0x18000000 }, new[] { new byte[] { 1, 2, 3 } }).Replace("010203", "010204"));

                Assert.False(form.load_hex_file(text));
                Assert.False(form.load_hex_file(bad));
                // The values still match the earlier two-segment load, so neither refused file
                // overwrote it.
                Assert.Equal(900u, Form1.bin_len);
                Assert.Equal(0x18002010u, Form1.start_addr[0]);
            }
        }

        [Fact]
        public void New_mac_write_flash_comes_from_config_ini()
        {
            using (Bench bench = new Bench("DOWNLOAD NEW_MAC_WRITE_FLASH 1"))
            {
                bench.Show();
                Assert.True(Form1.NewMacWriteFlash);
            }
            // A second bench without the line must read false, so the flag set by the first bench
            // does not carry over.
            using (Bench bench = new Bench())
            {
                bench.Show();
                Assert.False(Form1.NewMacWriteFlash);
            }
        }
    }
}
