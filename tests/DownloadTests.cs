/*
 * Runs the multi-port flashing flow through a shown Form1 window driven by the Bench helper. Each
 * test loads a firmware image, opens one or more ports with a set of chips, and then checks the
 * written images, the port labels, the log and Form1's static pass and fail counters. These
 * counters are static and shared, so tests record them first and compare the change.
 */
namespace multiple_downloard.Tests
{
    using System.IO;
    using System.Linq;
    using Xunit;

    /// <summary>
    /// Tests in one xUnit collection run one at a time, which the static Form1 state read here
    /// relies on.
    /// </summary>
    [Collection("window")]
    public class DownloadTests
    {
        [Fact]
        public void Two_ports_at_once_flash_two_chips_each()
        {
            using (Bench bench = new Bench())
            {
                Form1 form = bench.Show();
                byte[] image = bench.LoadFirmware();
                // Recorded before any port opens. Two ports with two chips each must add exactly
                // 4, so 10 becomes 14.
                int pass = Form1.pass_count;
                string a = bench.Chips("a", 2), b = bench.Chips("b", 2);

                bench.Open(0, a);
                // Ports 0 and 3 are both opened before either result is checked.
                bench.Open(3, b);
                Assert.True(bench.Flashed("a", 2) && bench.Flashed("b", 2));

                foreach (string name in new[] { "a", "b" })
                    for (int chip = 1; chip <= 2; chip++)
                        Assert.True(image.SequenceEqual(bench.Image(name, chip)), name + chip);
                Assert.Equal(pass + 4, Form1.pass_count);
                Assert.Equal("下载完成", form.port_status[0].Text);
                Assert.Equal("下载完成", form.port_status[3].Text);
            }
        }

        [Fact]
        public void Chip_without_sbl_bin_fails_and_is_counted()
        {
            using (Bench bench = new Bench())
            {
                Form1 form = bench.Show();
                bench.LoadFirmware();
                // Removed after LoadFirmware, so the image still loads but the download has no
                // sbl.bin to read, which the log check below looks for.
                File.Delete(Path.Combine(bench.dir, "sbl.bin"));
                int fail = Form1.fail_count;

                bench.Open(1, bench.Chips("a", 1));
                // Waits on the counter change, since the port label may already have moved on.
                Assert.True(Bench.Wait(() => Form1.fail_count > fail));

                // The port goes straight on to the next try, which shows 准备下载 again.
                Assert.True(Bench.Wait(() => form.port_status[1].Text == "下载失败", 10));
                Assert.True(Bench.Wait(() => bench.Log.Contains("sbl.bin"), 10));
                // No image file may exist for the failed chip.
                Assert.False(File.Exists(Path.Combine(bench.dir, "a", "chip1.bin")));
            }
        }

        [Fact]
        public void Chunk_with_a_bad_crc_is_sent_again_to_its_own_address()
        {
            using (Bench bench = new Bench())
            {
                bench.Show();
                byte[] image = bench.LoadFirmware();

                // The extra argument 2 to Chips is the only difference from a plain one-chip run.
                // The image must still match byte for byte.
                bench.Open(0, bench.Chips("a", 1, 2));
                Assert.True(bench.Flashed("a", 1));

                Assert.True(image.SequenceEqual(bench.Image("a", 1)));
            }
        }

        [Fact]
        public void Fault_on_one_port_ends_that_port_alone()
        {
            using (Bench bench = new Bench())
            {
                bench.Show();
                byte[] image = bench.LoadFirmware();
                // FileShare.None holds sbl.bin exclusively until this block ends, so port 0 cannot
                // open it. The wait stays inside the block so the lock is still held when the
                // error is logged.
                using (new FileStream(Path.Combine(bench.dir, "sbl.bin"), FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    bench.Open(0, bench.Chips("a", 1));
                    Assert.True(Bench.Wait(() => bench.Log.Contains("Download FSM ERR"), 10));
                }

                // Opened on a different port after the lock is released, to show that the error on
                // port 0 did not stop other ports.
                bench.Open(1, bench.Chips("b", 1));
                Assert.True(bench.Flashed("b", 1));
                Assert.True(image.SequenceEqual(bench.Image("b", 1)));
            }
        }

        [Fact]
        public void Closing_a_port_ends_its_thread()
        {
            using (Bench bench = new Bench())
            {
                Form1 form = bench.Show();
                // Zero chips, so no flashing runs alongside the close below.
                bench.Open(2, bench.Chips("a", 0));
                Downloading.MESSIGE msg;
                // MESSIGE is a struct local, so every field must be set before it can be passed.
                // The values match port 2's own serial port and handler.
                msg.type = 0;
                msg.serialport_id = Form1.serialports[2];
                msg.bs = Form1.bs[2];

                // The close handler is called directly. It must close the port, reset the button
                // text and lead to the "serial close" log line.
                msg.bs.opserial_close(msg);

                Assert.False(Form1.serialports[2].IsOpen);
                Assert.Equal("打开", form.port_button[2].Text);
                Assert.True(Bench.Wait(() => bench.Log.Contains("serial close"), 10));
            }
        }
    }
}
