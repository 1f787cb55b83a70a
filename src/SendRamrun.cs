namespace multiple_downloard
{
    using System;
    using System.IO;

    /// <summary>
    /// Loads the RAM loader (sbl.bin) into the chip's RAM over the port of msg.
    /// </summary>
    public class SendRamrun
    {
        /// <summary>
        /// RAM address the loader is written to and run from.
        /// </summary>
        const UInt32 sram_addr = 0x20000000;

        Downloading.MESSIGE msg;

        public SendRamrun(Downloading.MESSIGE msg_p)
        {
            msg = msg_p;
        }

        /// <summary>
        /// Sends the 12-byte RAM load header and the file's bytes; true when the chip answers
        /// A5 A5 82 00 E5.
        /// </summary>
        public bool write_sbl_data(string path)
        {
            byte[] sram_ack = { 0xa5, 0xa5, 0x82, 0x00, 0xe5 };
            byte[] sbl_data = File.ReadAllBytes(path);
            byte[] cmd = msg.bs.uart_writ_cmd_set(0x02, sram_addr, sbl_data.Length);

            msg.serialport_id.Write(cmd, 0, cmd.Length);
            msg.serialport_id.Write(sbl_data, 0, sbl_data.Length);
            return msg.bs.byte_compare(msg.bs.serial_read(msg.serialport_id, 0, sram_ack.Length), sram_ack, (UInt32)sram_ack.Length);
        }
    }
}
