/*
 * Programs a chip over one serial port as a step-by-step state machine. Each public step takes a
 * Downloading.MESSIGE, does one piece of work and stores the next step's number from msg_type in
 * msg.type, so a caller can keep dispatching on that value. The sequence is a baud handshake, a
 * flash erase, uploading and starting a RAM-run loader, and writing Form1's firmware segments in
 * page-sized chunks, each confirmed by a CRC32 echo. It can then write a device address taken from
 * a CSV list and a key record taken from a shared key file, and it ends by updating the pass or
 * fail counters. Access to the key file and the address list runs under the static locker, and
 * start_addr carries the write position from send_hex_to_flash into serial_send_hex.
 */
using System;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO.Ports;
using System.IO;
using System.Drawing;
using System.Runtime.InteropServices;

namespace multiple_downloard
{
    public class BinSender
    {
        /// <summary>
        /// Step numbers kept in msg.type. Every handler below ends by writing the value of the step
        /// that should run next, and error and serial_close mark a failed download and a closed
        /// port.
        /// </summary>
        private enum msg_type
        {
            auto_bandrate_check_start = 0,
            read_auto_bandrate_check_end = 1,
            send_erase_chip_cmd = 2,
            read_erase_chip_end = 3,
            send_bootloader_data_start = 4,
            read_send_bootloader_data_end = 5,
            send_firmware_start = 6,
            send_firmware_end = 7,
            send_key_start = 8,
            send_key_end = 9,
            send_ble_addr_start = 10,
            send_ble_addr_end = 11,
            send_finsh_download = 12,
            error = 13,
            serial_close = 14
        }

        /// <summary>
        /// A static lock, so it is shared by every BinSender instance. It serializes reads and
        /// writes of the key file and the address files so that concurrent ports take different
        /// records and do not lose count updates.
        /// </summary>
        public static Object locker = new Object();

        /// <summary>
        /// Native export that takes a one-element product id, a 6-byte MAC and a 16-byte key.
        /// read_key_file copies 32 bytes out of the pointer it returns.
        /// </summary>
        [DllImport("NativeDll.dll", EntryPoint = "genie_triple_write", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr genie_triple_write(UInt32[] pid, byte[] mac, byte[] key);

        private DownloadLog log = new DownloadLog();
        /// <summary>
        /// Filled from Opcsv.csv_init_list when the address list reports "OVER". Element 0 becomes
        /// the next address file.
        /// </summary>
        public string[] csv_path_file = new string[2];

        public ProgressBar     progressbar;
        public Label       downloard_status;
        public Label       comstatus;
        public Label  sig_count;
        public Label pass_count_label;
        public Label fail_count_label;
        public Label key_use_count_label;
        public Label key_unuse_count_label;


        public ComboBox bandrate_combox;
        public CheckBox ble_addr_checkbox;
        public Button button;

        /// <summary>
        /// Holds the reply read after the loader run command in send_sbl_data.
        /// </summary>
        byte[] rx_data = new byte[16] ;

       

        /// <summary>
        /// Flash page size in bytes. send_hex_to_flash cuts data so that no single serial_send_hex
        /// chunk crosses a multiple of this value.
        /// </summary>
        int page_length = 256;

        /// <summary>
        /// Running flash address. send_hex_to_flash sets it and serial_send_hex advances it after
        /// each acknowledged chunk, so a single instance can only drive one write sequence at a
        /// time.
        /// </summary>
        private UInt32 start_addr = 0;
        public string bootloader_file;
        public string firmware_file;
        public string keyfile_path;
        public string addr_path;
        public string addr;
        public string ini_path;
        public byte[] addr_buffer = new byte[6];
        // Set by read_key_file once it has advanced the used count in the key file.
        bool key_taken;

        /// <summary>
        /// Stores only the two image paths. The UI controls, ini_path, keyfile_path and the other
        /// public fields must be assigned before the steps that read them run.
        /// </summary>
        public BinSender(string bootloader_file_p, string firmware_file_p)
        {
            bootloader_file = bootloader_file_p;
            firmware_file   = firmware_file_p;
           
        }
        public bool first_bandrate_check = true; 
        //检测波特率
        public Downloading.MESSIGE auto_bandrate_check(Downloading.MESSIGE msg)
        {
            byte[] ack_data = {0x55}; //检测波特率
            
            try
            {
                // Sends the 0x55 probe only on an open port and then moves to reading the reply. A
                // closed port or a write exception moves to serial_close instead.
                if (msg.serialport_id.IsOpen)
                {
                    msg.serialport_id.Write(ack_data, 0, ack_data.Length);
                    msg.type = (int)msg_type.read_auto_bandrate_check_end;
                }
                else
                {
                    msg.type = (int)msg_type.serial_close;
                }
            }
            catch (Exception e)
            {
                log.WriteLog(msg.serialport_id?.ToString()+" stop check bandrate !!"+e);
                msg.type = (int)msg_type.serial_close;
            }
                
            return msg;

        }
        //检测波特率回复
        public Downloading.MESSIGE auto_bandrate_check_end(Downloading.MESSIGE msg)
        {
            // 0xaa is the only reply accepted for the 0x55 probe.
            UInt32 check_buff = 0xaa;
            int read_byte = 0;
            try
            {

                // Delay keeps pumping UI events during the 100 ms wait for the chip to answer.
                Delay(100);
                if (msg.serialport_id.IsOpen && msg.serialport_id.BytesToRead > 0) //有数据且串口不为空
                {

                    read_byte = msg.serialport_id.ReadByte();

                    // Any byte other than 0xaa leaves msg.type unchanged, so this step runs again
                    // and reads the next buffered byte. An empty buffer goes back to resending the
                    // probe.
                    if (read_byte == check_buff)  //检测波特率
                    {
                        msg.type = (int)msg_type.send_erase_chip_cmd;

                    }
                }
                else
                {
                    msg.type = (int)msg_type.auto_bandrate_check_start;
                }


            }
            catch (Exception)
            {
                msg.type = (int)msg_type.auto_bandrate_check_start;
            }
           
            return msg;
        }
        //擦除FLASH
        public Downloading.MESSIGE erase_chip_start(Downloading.MESSIGE msg)
        {
            // The command and its expected reply are fixed 4- and 5-byte sequences. A reply counts
            // only if all 5 bytes match.
            byte[] erase_chip = { 0x5a, 0x5a, 0x11, 0x00 }; //擦指令码
            byte[] erase_chip_ack = { 0xa5, 0xa5, 0x91, 0x00, 0xe5 }; //回复码
            byte[] erase_recv_data = new byte[5];



            double ts = 0;
            try
            {

                Stopwatch sw = new Stopwatch();
                sw.Reset();
                sw.Start();

                // Resends the erase command on each pass until the exact reply arrives. Each
                // serial_read can wait about 1 s, so the 3 s budget allows only a few attempts
                // before the state becomes error.
                while (true)
                {
                    
                    ts = sw.Elapsed.TotalMilliseconds;
                    if (ts > (3000))
                    {
                        log.WriteLog(msg.serialport_id.PortName + " erase chip timeout");
                        msg.type = (int)msg_type.error;
                        sw.Stop();
                        break;
                    }
                    if (!msg.serialport_id.BreakState) msg.serialport_id.Write(erase_chip, 0, 4);
                    // On timeout serial_read returns a zero-filled buffer, which cannot match the
                    // reply because the reply starts with 0xa5.
                    erase_recv_data = serial_read(msg.serialport_id, 0, 5);
                    if (byte_compare(erase_recv_data, erase_chip_ack, 5))
                    {
                        msg.type = (int)msg_type.read_erase_chip_end;
                        break;
                    }

                }
            
             }
            catch (Exception e3)
            {
                log.WriteLog(msg.serialport_id.PortName + " erase chip error "+e3);
                msg.type = (int)msg_type.error;
            }
            return msg;
        }
        /// <summary>
        /// Resets the progress bar for the firmware phase. Its maximum is the whole image length
        /// from Form1.bin_len, and send_hex_to_flash adds each chunk's length to its value.
        /// </summary>
        public Downloading.MESSIGE erase_chip_end(Downloading.MESSIGE msg)
        {


            msg.bs.progressbar.Maximum = (int)Form1.bin_len;
            msg.bs.progressbar.Step = 1;
          
            msg.bs.progressbar.Value = 0;
            msg.type = (int)msg_type.send_bootloader_data_start;
            msg.bs.downloard_status.Text = "准备下载";
            msg.bs.downloard_status.ForeColor = Color.Green;

            

            return msg;
        }
        //发送BOOTLOADER
        public Downloading.MESSIGE send_sbl_data(Downloading.MESSIGE msg) //将bin文件发给BOOTLOADER
        {

            // Sent once the loader image is uploaded. The 5-byte reply must match re exactly
            // before the port is polled for the running loader.
            byte[] buff = { 0x5a, 0x5a, 0x04, 0x00 };
            byte[] re = { 0xa5, 0xa5, 0x84, 0x00, 0xe5 };
            try
            {
                //经测试内部已经加delay 等待bootloader执行 不需再加 delay()
                if (!msg.serialport_id.BreakState)
                {
                    // Drops stale bytes in both directions so that the reply read after the upload
                    // comes from the loader.
                    msg.serialport_id.DiscardInBuffer();
                    msg.serialport_id.DiscardOutBuffer();
                    if (File.Exists(bootloader_file) == false)
                    {
                        log.WriteLog(msg.serialport_id?.ToString()+"当前路径下没有sbl.bin文件 !!");

                        msg.type = (int)msg_type.error;
                        return msg;
                    }

                    // SendRamrun performs the upload from the file path. The run command goes out
                    // only if write_sbl_data reports success.
                    SendRamrun s = new SendRamrun(msg);

                    if (s.write_sbl_data(bootloader_file))
                    {
                        msg.serialport_id.Write(buff, 0, buff.Length);
                        rx_data = serial_read(msg.serialport_id, 0, re.Length);
                        if (byte_compare(rx_data, re, (UInt32)re.Length) == false)
                        {
                            msg.type = (int)msg_type.error;
                        }
                        else
                        {
                            msg.type = (int)msg_type.read_send_bootloader_data_end;
                        }


                    }
                    else
                    {
                        msg.type = (int)msg_type.error;
                    }
                }
            }
            catch (Exception e)
            {
                log.WriteLog(msg.serialport_id?.ToString() + " send sbl data fail " + e);
                msg.type = (int)msg_type.error;
                // Unlike the other steps, this one logs, marks error and then rethrows, so the
                // exception also reaches the caller. When BreakState is set nothing is sent and
                // msg.type stays unchanged, so the step repeats.
                throw;
            }
                
            return msg;
        }
        /// <summary>
        /// Runs after the loader has been started. It repeats the 0x55 probe about every 50 ms and
        /// waits for 0xaa, which signals that the loader is ready. If no 0xaa arrives within 3 s
        /// the state becomes error.
        /// </summary>
        public Downloading.MESSIGE send_sbl_data_ack(Downloading.MESSIGE msg)
        {
            byte[] ack_data = {0x55}; //检测波特率
            UInt32 check_buff = 0xaa;
            int read_byte = 0;
             
            Stopwatch sw = new Stopwatch();
            sw.Reset();
            sw.Start();
            double ts;

            try
            {
                
                msg.bs.downloard_status.Text = "erasing chip";
                while (true)
                { 
                    //等待BOOTLOADER执行reset内置擦除
                    ts = sw.Elapsed.TotalMilliseconds;
                    if (ts > (3000)) { msg.type = (int)msg_type.error; sw.Stop(); break; }
                    if (!msg.serialport_id.BreakState) msg.serialport_id.Write(ack_data, 0, ack_data.Length);
                    Delay(50);
                    // Only one byte is consumed per pass, so stray bytes are drained one per 50 ms
                    // cycle before an 0xaa can be seen.
                    if (msg.serialport_id.BytesToRead > 0)
                    {

                        read_byte = msg.serialport_id.ReadByte();

                        if (read_byte == check_buff)  //检测波特率
                        {
                            msg.bs.downloard_status.Text = "下载中...";
                            msg.bs.downloard_status.ForeColor = Color.Green; 
                            msg.bs.downloard_status.BackColor = Color.Yellow;
                            msg.type = (int)msg_type.send_firmware_start;
                            break;
                        }
                    }

                }

                
                
            }
            catch (Exception e3)
            {
                log.WriteLog(msg.serialport_id.PortName + " erase chip check bandrate fail " + e3);
                msg.type = (int)msg_type.error;
            }

           
            return msg;

        }
 
     

        
        /// <summary>
        /// Walks ten segment slots in Form1.start_addr and Form1.len. A slot with start address 0
        /// is skipped and its bytes are not taken from Form1.bin_buff. per_len advances only for
        /// sent slots, so the segments are packed back to back. For example, lengths 0x1000 and
        /// 0x200 use bin_buff bytes 0–0xFFF and then 0x1000–0x11FF. Each segment is copied into a
        /// 0x80000-byte buffer before writing.
        /// </summary>
        public Downloading.MESSIGE send_firmware_start(Downloading.MESSIGE msg)
        {
            int per_len = 0;
            byte[] bin_file_buff = new byte[0x80000];
            

            try
            {
                // Iskey_num acts as a gate. It is false when a key file exists but has no unused
                // keys, has a wrong header, or cannot be opened, and in those cases no firmware is
                // written.
                if (!msg.serialport_id.BreakState && Iskey_num(msg))
                {
                    msg.serialport_id.DiscardInBuffer();
                    msg.serialport_id.DiscardOutBuffer();
                    // One segment failing its flash write, even after the chunk retry, ends the
                    // step at once with error.
                    for (int i = 0; i < 10; i++)
                    {
                        if (Form1.start_addr[i] != 0)
                        {
                            Array.Copy(Form1.bin_buff, per_len, bin_file_buff, 0, (int)Form1.len[i]);
                            per_len += (int)Form1.len[i];
                            if (!send_hex_to_flash(msg, Form1.start_addr[i], bin_file_buff, (int)Form1.len[i]))
                            {
                                log.WriteLog(msg.serialport_id.PortName + " Send hex to flash fail");
                                msg.type = (int)msg_type.error;
                                return msg;
                            }
                        }
                    }
                    
                    msg.type = (int)msg_type.send_firmware_end;
                }
                else
                {
                    msg.type = (int)msg_type.error;
                }
            }
            catch (Exception e3)
            {
                log.WriteLog(msg.serialport_id.PortName + " send_firmware_start " + e3);
                msg.type = (int)msg_type.error;
            }
            return msg;
        }
        /// <summary>
        /// No work is done here; the sequence passes straight to the address step.
        /// </summary>
        public Downloading.MESSIGE send_firmware_end(Downloading.MESSIGE msg)
        {
            msg.type = (int)msg_type.send_ble_addr_start;
            return msg;
        }
        //发送TMALL地址数据
        public Downloading.MESSIGE send_device_addr_start(Downloading.MESSIGE msg)
        {    

            try
            {
                // The address is written only when the checkbox is ticked. Otherwise this step
                // succeeds without touching flash.
                if (ble_addr_checkbox.Checked)
                {
                   if(!get_addr_form_file(msg))
                   {
                       msg.type = (int)msg_type.error;
                       return msg;
                   }                
                }
               
                msg.type = (int)msg_type.send_ble_addr_end;
                
            }
            catch (Exception e)
            {
                log.WriteLog(msg.serialport_id.PortName + " send_device_addr_start " + e);
                msg.type = (int)msg_type.error;
            }
            return msg;   
        }
        public Downloading.MESSIGE send_device_addr_end(Downloading.MESSIGE msg)
        {

            // The key step runs only if a file exists at this BinSender's keyfile_path. Otherwise
            // the download finishes here.
            if (File.Exists(msg.bs.keyfile_path))
            {
                msg.type = (int)msg_type.send_key_start;
            }
            else
            {
                msg.type = (int)msg_type.send_finsh_download;
            }
            

            return msg;
        }
        //发送TMALL三元组数据
        public Downloading.MESSIGE send_Tmallkey_data(Downloading.MESSIGE msg)
        {
            byte[] key_crc = new byte[4];

            // Cleared before each attempt so that a key taken for the previous device cannot
            // trigger a give-back now.
            key_taken = false;
            // read_key_file also returns true when the key file is missing, so a device without
            // keys passes this step.
            if (read_key_file(msg, ref key_crc))
            {
                // Called here only to refresh the used and unused labels after the count changed.
                // Its result is not used.
                Iskey_num(msg);
            }
            else
            {
                log.WriteLog(msg.serialport_id.PortName + " Write Tmall Key Fail");
                // Only a key that read_key_file took is given back.
                if (key_taken) download_key_fail();
                msg.type = (int)msg_type.error;
                return msg;
            }
            
    
            msg.type = (int)msg_type.send_key_end;
            return msg;
        }
        /// <summary>
        /// No work is done here; the sequence moves on to the finish step.
        /// </summary>
        public Downloading.MESSIGE send_Tmallkey_end(Downloading.MESSIGE msg)
        {
            
            msg.type = (int)msg_type.send_finsh_download;
            return msg;
        }

        //结束
        public Downloading.MESSIGE send_finish_download(Downloading.MESSIGE msg)
        {
            // Marks a pass. pass_count is a static on Form1 and is shared by every port. The state
            // returns to the baud probe so the next device on this port starts from the beginning.
            msg.bs.progressbar.Value = msg.bs.progressbar.Maximum;
            msg.bs.downloard_status.Text = "下载完成";
            msg.bs.downloard_status.ForeColor = Color.Green;
            msg.bs.downloard_status.BackColor = Color.SkyBlue;
            Form1.pass_count++;
            msg.bs.pass_count_label.Text = Form1.pass_count.ToString();
            msg.type = (int)msg_type.auto_bandrate_check_start;

            return msg;
        }



        /// <summary>
        /// Counts a failure on the shared Form1.fail_count, clears the progress bar and loops back
        /// to the baud probe, just as a pass does.
        /// </summary>
        public Downloading.MESSIGE download_error(Downloading.MESSIGE msg)
        {
            Form1.fail_count++;
            msg.bs.fail_count_label.Text = Form1.fail_count.ToString();
            msg.bs.progressbar.Value = 0;
            msg.bs.downloard_status.Text = "下载失败";
            msg.bs.downloard_status.ForeColor = Color.White;
            msg.bs.downloard_status.BackColor = Color.Red;
            msg.type = (int)msg_type.auto_bandrate_check_start;

            return msg;
        }
        /// <summary>
        /// Resets the display and then raises the button's Click handler, which leaves closing the
        /// port to whatever that handler does.
        /// </summary>
        public void opserial_close(Downloading.MESSIGE msg)
        {
            msg.bs.progressbar.Value = 0;
            msg.bs.downloard_status.Text = "";

            msg.bs.button.PerformClick();

        }
        /// <summary>
        /// Builds the 12-byte write header: the 0x5A5A marker, the command, the address and the
        /// length, each little-endian. For example, cmd 0x10, address 0x18001000 and length 26 give
        /// 5A 5A 10 00 00 10 00 18 1A 00 00 00.
        /// </summary>
        public byte[] uart_writ_cmd_set(UInt16 cmd_type, UInt32 write_start_addr, int data_length)
        {
            UInt16 cmd_esp = 0x5A5A;
            byte[] write_flash_cmd = new byte[12];
            write_flash_cmd[0] = (byte)(cmd_esp & 0xff);
            write_flash_cmd[1] = (byte)((cmd_esp >> 8) & 0xff);
            write_flash_cmd[2] = (byte)(cmd_type & 0xff);
            write_flash_cmd[3] = (byte)((cmd_type >> 8) & 0xff);
            write_flash_cmd[4] = (byte)(write_start_addr & 0xff);
            write_flash_cmd[5] = (byte)((write_start_addr >> 8) & 0xff);
            write_flash_cmd[6] = (byte)((write_start_addr >> 16) & 0xff);
            write_flash_cmd[7] = (byte)((write_start_addr >> 24) & 0xff);
            write_flash_cmd[8] = (byte)(data_length & 0xff);
            write_flash_cmd[9] = (byte)((data_length >> 8) & 0xff);
            write_flash_cmd[10] = (byte)((data_length >> 16) & 0xff);
            write_flash_cmd[11] = (byte)((data_length >> 24) & 0xff);
            return write_flash_cmd;
        }

        /// <summary>
        /// Sends one chunk as header, payload and then the payload's CRC32 low byte first. It then
        /// reads a 9-byte reply whose bytes 4 to 7 must equal that CRC. The target address comes
        /// from the start_addr field, not a parameter.
        /// </summary>
        private bool serial_send_hex(Downloading.MESSIGE msg, UInt16 cmd_type_p,byte[] data, int data_length)
        {

            bool ret = true;
            UInt32 crc_val = 0;
            byte[] crc = new byte[4];
            byte[] bootloader_flash_cmd = new byte[12];
            byte[] ack_value = new byte[32];
            byte[] flash_crc_ack = new byte[4];

            CRC32 crc32 = new CRC32(null);



            try
            {
                // data_length is the chunk size, so a partly filled per_data buffer sends only its
                // leading bytes.
                bootloader_flash_cmd = uart_writ_cmd_set(cmd_type_p, start_addr, data_length);
                msg.serialport_id.Write(bootloader_flash_cmd, 0, 12);
                msg.serialport_id.Write(data, 0, data_length);
                
                // Starting from 0xffffffff, with the final XOR done inside crc32_calc, this gives
                // the common reflected CRC-32 of the payload.
                crc_val = crc32.crc32_calc(0xffffffff, data, (uint)data_length);
                crc[0] = (byte)(crc_val & 0xff);
                crc[1] = (byte)((crc_val >> 8) & 0xff);
                crc[2] = (byte)((crc_val >> 16) & 0xff);
                crc[3] = (byte)((crc_val >> 24) & 0xff);
                
                msg.serialport_id.Write(crc, 0, 4);
                // A reply that does not arrive within 1 s comes back as zeros, and the CRC
                // comparison below then decides the outcome.
                ack_value = serial_read(msg.serialport_id, 0, 9);
                flash_crc_ack[0] = ack_value[4];
                flash_crc_ack[1] = ack_value[5];
                flash_crc_ack[2] = ack_value[6];
                flash_crc_ack[3] = ack_value[7];
                
                if (byte_compare(flash_crc_ack, crc, 4) == false)
                {
                    ret = false;
                    log.WriteLog(msg.serialport_id.PortName + " Recv flash CRC value fail");
                    return ret;
                }
                // The address moves on only once the chip has the chunk, so a retry writes the same
                // place again and the next call writes right after this chunk.
                start_addr += (uint)data_length;

            }
            catch
            {
                log.WriteLog(msg.serialport_id.PortName + " catch Send hex to flash");
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Splits len bytes into chunks that stay inside one page, tries each chunk twice and stops
        /// at the second failure. For example, address 0x18001080 with length 0x300 has 0x80 bytes
        /// left in its page, so it sends chunks of 0x80, 0x100, 0x100 and 0x80.
        /// </summary>
        public bool send_hex_to_flash(Downloading.MESSIGE msg, UInt32 start_addr_p, byte[] data, int len)
        {
            
            int step_len = page_length;
          
            UInt32 index = 0;        
            bool ret = true;
            // Reused for every chunk. Bytes left from a longer earlier chunk are never sent,
            // because only step_len bytes go out.
            byte[] per_data = new byte[page_length];
           
            start_addr = start_addr_p;


            // The first chunk is shortened only when the data would cross the next page boundary.
            // Data that fits in the rest of its page skips this branch and goes out as a single
            // do-loop chunk.
            if ((page_length-start_addr%page_length) <len)
                step_len = (int)(page_length - start_addr % page_length);
            if (len > step_len)
            {
                len -= step_len;
                Array.Copy(data, index, per_data, 0, step_len);
                index += (uint)step_len;
                ret = serial_send_hex(msg, 0x10, per_data, step_len);
                if (ret == false)
                {
                    ret = serial_send_hex(msg, 0x10, per_data, step_len);
                    if (ret == false)
                    {
                        ret = false;
                        return ret;
                    }
                    
                }
            }
            // A do-while, so it runs at least once. A len of 0 therefore still sends one
            // zero-length chunk.
            do 
            {
                step_len = len>page_length?page_length : len;
                len -= step_len;
                Array.Copy(data, index, per_data, 0, step_len);
                index += (uint)step_len; 
               
               
                ret = serial_send_hex(msg, 0x10, per_data, step_len);
                if (ret == false)
                {
                    ret = serial_send_hex(msg, 0x10, per_data, step_len);
                    if (ret == false)
                    {
                        ret = false;
                        break;
                    }
                }
                // The bar advances only in this loop. The first page-alignment chunk above is not
                // counted.
                msg.bs.progressbar.Value = msg.bs.progressbar.Value + step_len;

            }while (len > 0);

            return ret;
        }

        /// <summary>
        /// Reads four bytes as a big-endian int. For example, {0,0,1,2} gives 258. The array must
        /// hold at least 4 bytes.
        /// </summary>
        public static int bytes2Int(byte[] bytes)
        {
            int val = bytes[3] & 0xff;
            val |= ((bytes[2] << 8) & 0xff00);
            val |= ((bytes[1] << 16) & 0xff0000);
            val |= (bytes[0] << 24);
            return val;
        }

        /// <summary>
        /// The inverse of bytes2Int: it writes the most significant byte first, so 258 becomes
        /// {0,0,1,2}.
        /// </summary>
        public static byte[] int2ByteArray(int i)
        {
            byte[] result = new byte[4];
            result[0] = (byte)((i >> 24) & 0xFF);
            result[1] = (byte)((i >> 16) & 0xFF);
            result[2] = (byte)((i >> 8) & 0xFF);
            result[3] = (byte)(i & 0xFF);
            return result;
        }

        /// <summary>
        /// Key file layout: a 10-byte header that must match key_file_head, then at offset 10 the
        /// 4-byte big-endian total key count, then at offset 14 the 4-byte big-endian used count.
        /// Fixed 26-byte records follow from offset 18.
        /// </summary>
        private bool read_key_file(Downloading.MESSIGE msg,ref byte[] key_crc)
        {
            // Each 26-byte record holds a 4-byte big-endian product id, a 6-byte MAC and a 16-byte
            // key, in that order.
            bool ret = true;
            int value_num = 26;
            byte[] tmp = new byte[value_num];
            byte[] key_sucess_num = new byte[4];
            byte[] key_count = new byte[4];
            byte[] key_file_head = new byte[] { 76,105,110,107,101,100,115,101,109,105 };
            byte[] rbuf = new byte[10];

            uint[] pid_buf = new uint[1];
            byte[] mac_buf = new byte[6];
            byte[] key_buf = new byte[16];
            byte[] tg7100_key_arry = new byte[262];

            if (File.Exists(msg.bs.keyfile_path) == false)
            {
               return ret; 
            }
            lock (locker)
            {
                Operini op = new Operini();
                CRC32 crc32 = new CRC32(null);
                string key;
                UInt32 flash_addr;
                // FileShare.Read lets other readers open the file but blocks writers while the
                // used count is updated. The static locker already serializes this code across all
                // senders.
                FileStream keyfs = new FileStream(msg.bs.keyfile_path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
                keyfs.Read(rbuf, 0, rbuf.Length);
                if (byte_compare(key_file_head, rbuf, 10))
                {
                    keyfs.Read(key_sucess_num, 0, key_sucess_num.Length);
                    keyfs.Read(key_count, 0, key_count.Length);
                    int success_num = bytes2Int(key_sucess_num);
                    int count_num = bytes2Int(key_count);

                    // The used count is advanced by one even if the flash write fails. On failure,
                    // send_Tmallkey_data sees key_taken and calls download_key_fail, which takes it
                    // back down by one.
                    int num = count_num + 1;
                    // Keys remain only while the total exceeds the used count. The seek runs from
                    // the current position, which is 18, so with 3 keys used the record is read
                    // from offset 18 + 3×26 = 96.
                    if (success_num > count_num)
                    {
                        count_num = count_num * (value_num);
                        keyfs.Seek(count_num, SeekOrigin.Current);
                        keyfs.Read(tmp, 0, value_num);

                        // The ini flag selects between two formats. One is a 262-byte block at
                        // 0x18052000 built through the native call; the other is the raw 26-byte
                        // record at 0x18001000.
                        if (op.ReadIni("DOWNLOAD", "TG7121B_TRIPLE_STORAGE",ini_path) == "1")
                        {
                            flash_addr = 0x18052000;
                            pid_buf[0] = tmp[3] | (uint)tmp[2] << 8 | (uint)tmp[1] << 16 | (uint)tmp[0] << 24;
                            Array.Copy(tmp, 4, mac_buf, 0, mac_buf.Length);
                            Array.Copy(tmp, 10, key_buf, 0, key_buf.Length);
                            IntPtr r = genie_triple_write(pid_buf, mac_buf, key_buf);
                            // The 262-byte block holds 32 bytes from the native result, 0xff
                            // filler up to offset 0x100, and then the 6-byte MAC. Written at the
                            // page-aligned address, it goes out as chunks of 256 and 6 bytes.
                            Marshal.Copy(r, tg7100_key_arry, 0, 32);
                            Array.Copy(mac_buf, 0, tg7100_key_arry, 0x100, 6);
                            for (int i = 32; i < 0x100;i++ )
                            {
                                tg7100_key_arry[i] = 0xff;
                            }   
                            ret = send_hex_to_flash(msg, flash_addr, tg7100_key_arry, tg7100_key_arry.Length);
                        }
                        else
                        {
                            flash_addr = 0x18001000;
                            ret = send_hex_to_flash(msg, flash_addr, tmp, tmp.Length);
                        }
                        keyfs.Seek(14, SeekOrigin.Begin);
                        keyfs.Write(int2ByteArray(num),0, 4);
                        key_taken = true;


                        key = "";
                        // Logs only the first 10 bytes, the product id and MAC, as space-separated
                        // hex with no leading zeros. The 16 key bytes stay out of the log.
                        for (int i = 0; i < tmp.Length - key_buf.Length; i++)
                        {
                            key = key + " " + Convert.ToString(tmp[i], 16);
                        }
                        log.WriteLog("三元组:" + key);
                    }
                    else
                    {
                        ret = false;
                        MessageBox.Show("三元组已经用完");
                    }
                }
                else
                
                {
                    // A header mismatch fails the step without changing the file.
                    ret = false;
                }
                keyfs.Close();
            }
            return ret;
        }

    /// <summary>
    /// Returns true when no key file path is set or the file does not exist, so downloads without
    /// keys are not blocked. It also refreshes the used and remaining labels. An exception, such
    /// as a key file that cannot be opened, gives false.
    /// </summary>
    private bool Iskey_num(Downloading.MESSIGE msg)
        {
            // Reads the same header and counts as read_key_file but never writes to the file.
            bool ret = true;
            byte[] key_sucess_num = new byte[4];
            byte[] key_count = new byte[4];
            byte[] key_file_head = new byte[] { 76, 105, 110, 107, 101, 100, 115, 101, 109, 105 };
            byte[] rbuf = new byte[10];
            int success_num;
            int count_num;


            // An empty path returns true at once. A null path fails File.Exists and also returns
            // true.
            if (keyfile_path == "")
                return ret;
            lock (locker)
            {
                try
                {
                    if (File.Exists(keyfile_path))
                    {
                        FileStream keyfs = new FileStream(keyfile_path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
                        keyfs.Read(rbuf, 0, 10);

                        if (byte_compare(key_file_head, rbuf, 10))
                        {
                            keyfs.Read(key_sucess_num, 0, 4);
                            keyfs.Read(key_count, 0, 4);
                            success_num = bytes2Int(key_sucess_num);
                            count_num = bytes2Int(key_count);

                            if (success_num > count_num)
                            {
                                ret = true;
                            }
                            else
                            {
                                ret = false;
                                downloard_status.Text = "KEY 已用完";
                                downloard_status.ForeColor = Color.Blue;
                                MessageBox.Show("三元组已经用完");
                            }
                            // The labels show the used count and the remainder. For example, a
                            // total of 100 with 3 used shows 3 and 97.
                            key_use_count_label.Text = count_num.ToString();
                            key_unuse_count_label.Text = (success_num - count_num).ToString();
                        }
                        else
                        {
                            ret = false;
                        }
                        keyfs.Close();
                    }
                }
                catch
                {
                    ret = false;
                }



            }
            return ret;


        }
        
        /// <summary>
        /// Reopens the file, rereads the counts and writes the used count minus one back at offset
        /// 14. It does not check the header, and it uses this instance's keyfile_path.
        /// </summary>
        private void download_key_fail()
        {
            byte[] key_sucess_num = new byte[4];
            byte[] key_count = new byte[4];
            int success_num;
            int count_num;
            int num;
            lock (locker)
            {
                FileStream keyfs = new FileStream(keyfile_path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
                keyfs.Seek(10, SeekOrigin.Begin);
                keyfs.Read(key_sucess_num, 0, 4);
                keyfs.Read(key_count, 0, 4);
                success_num = bytes2Int(key_sucess_num);
                count_num = bytes2Int(key_count);
                num = count_num - 1;
                keyfs.Seek(14, SeekOrigin.Begin);
                keyfs.Write(int2ByteArray(num), 0, 4);
                keyfs.Close();
            }
        }

        /// <summary>
        /// Writes one 6-byte device address to 0x18000020, or to 0x18000030 when
        /// Form1.NewMacWriteFlash is set. Under the shared lock it picks the next address from the
        /// CSV file named in the ini file, marks it DOWNLOADING, writes it, and marks it PASS only
        /// if the write succeeds.
        /// </summary>
        private bool get_addr_form_file(Downloading.MESSIGE msg)
        {
            
            Operini op = new Operini();
            bool ret = true;
            UInt32 addr_start;

            addr_start = 0x18000000;
            if (Form1.NewMacWriteFlash == false) addr_start += 0x20;
            else addr_start += 0x30;

            try
            {

            lock (locker)
            {

                // FILE_COUNT is parsed as a decimal number and turned into a two-digit hex key, so
                // 10 looks up FILE_0A. A missing or non-numeric value makes Convert throw, and the
                // catch below rethrows it.
                string downloads_count = op.ReadIni("ADDRESS", "FILE_COUNT",ini_path);
                string FILE;
                UInt16 downloads_count1 = Convert.ToUInt16(downloads_count);
                FILE = string.Format("FILE_{0:X2}", downloads_count1);
                msg.bs.addr_path = op.ReadIni("ADDRESS", FILE, ini_path);
                int loop_num = 0;
                // Allows 51 passes, with loop_num running from 0 to 50, before failing. A rejected
                // address, a status that cannot be set, or an active BreakState each use up one
                // pass. Once an address is marked DOWNLOADING the loop exits, whatever the flash
                // write returns.
                do
                {
                    if (loop_num > 50)
                    {
                        ret = false;
                        break;
                    }
                    if (!msg.serialport_id.BreakState)
                    {
                        Opcsv opcsv = new Opcsv(msg.bs.addr_path);

                        msg.bs.addr = opcsv.get_new_addr(addr_path);

                        if (addr == "OVER")
                        {
                            csv_path_file = opcsv.csv_init_list();

                            msg.bs.addr_path = csv_path_file[0];
                            opcsv = new Opcsv(addr_path);
                            msg.bs.addr = opcsv.get_new_addr(addr_path);
                        }
                        // Only a 12-character hex string, which is 6 bytes, is accepted as an
                        // address.
                        if (msg.bs.addr.Length != 12 || msg.bs.addr == null)
                        {
                            ret = false;
                        }
                        else
                        {
                            // HexToByte reverses the byte order, so the last hex pair is written
                            // to flash first.
                            msg.bs.addr_buffer = HexToByte(msg.bs.addr);

                            // The address is claimed as DOWNLOADING before the flash write, so
                            // another port does not take it. A failed write leaves it in that
                            // state rather than PASS.
                            if (opcsv.set_addr_status(msg.bs.addr_path, msg.bs.addr, "DOWNLOADING"))
                            {
                                ret = send_hex_to_flash(msg, addr_start, msg.bs.addr_buffer, msg.bs.addr_buffer.Length);
                                if (ret == true)
                                {
                                    opcsv.set_addr_status(msg.bs.addr_path, msg.bs.addr, "PASS");
                                }
                                break;
                            }
                        }

                    }
                    loop_num++;
                }
                while (true);

            }//lock
            }
            catch (Exception)
            {
                throw;
            }         
            return ret;
        }

        /// <summary>
        /// Parses hex pairs and stores them in reverse order. For example, "112233445566" becomes
        /// {0x66,0x55,0x44,0x33,0x22,0x11}. An odd final character is ignored, and a non-hex pair
        /// throws.
        /// </summary>
        private static byte[] HexToByte(string hexString)
        {
            byte[] returnBytes = new byte[hexString.Length / 2];
            byte[] returnBytes1 = new byte[hexString.Length / 2];
            int j = returnBytes.Length - 1;
            for (int i = 0; i < returnBytes.Length; i++)
            {
                returnBytes1[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
                returnBytes[j] = returnBytes1[i];
                j--;
            }
            return returnBytes;
        }
        
       
        
        /// <summary>
        /// Spins without sleeping until at least len bytes are buffered and then reads them. After
        /// 1 s, or on any exception, it returns the array as it stands, which is all zeros if
        /// nothing was read.
        /// </summary>
        public byte[] serial_read(SerialPort serial_t, int start_read, int len)
        {
            byte[] tmp_arry = new byte[len];

            double ts;
            Stopwatch sw = new Stopwatch();
            sw.Reset();
            sw.Start();
            try
            {
                while (true)
                {
                    if ((serial_t.BytesToRead >= len) && (!serial_t.BreakState))
                    {
                        serial_t.Read(tmp_arry, start_read, len);
                        break;
                    }
                    ts = sw.Elapsed.TotalMilliseconds;
                    if (ts > (1000)) { sw.Stop(); break; }
                }
            }
            catch
            { }
            return tmp_arry;
        }
        /// <summary>
        /// Compares the first len bytes of the two buffers. A len of 0 returns true, and a buffer
        /// shorter than len ends in the catch and returns false.
        /// </summary>
        public bool byte_compare(byte[] cmp_buff1, byte[] cmp_buff2, UInt32 len)
        {
            UInt32 index = 0;
            bool ret = true;
            try
            {
                while (len != 0)
                {
                    if (cmp_buff1[index] == cmp_buff2[index])
                        len--;
                    else
                    {
                        ret = false;
                        return ret;
                    }
                    index++;
                }
            }
            catch
            {
                ret = false;
                return ret;
            }

            return ret;
        }
        /// <summary>
        /// Busy-waits while calling Application.DoEvents, so the UI keeps painting. Other queued UI
        /// events, button clicks included, can run before it returns. It always returns true.
        /// </summary>
        public static bool Delay(int delay_ms)
        {
            DateTime current = DateTime.Now;
            int elapsed;
            do
            {
                elapsed = (int)System.DateTime.Now.Subtract(current).TotalMilliseconds;
                Application.DoEvents();
            } while (elapsed < delay_ms);
            return true;
        }

    }
    // ########################################################  INI #########################################################
    class Operini
    {
        //声明INI文件的写操作函数 WritePrivateProfileString()
        [System.Runtime.InteropServices.DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key,
            string val, string filepath);

        //声明INI文件的读操作函数 GetPrivateProfileString()
        [System.Runtime.InteropServices.DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key,
            string def, System.Text.StringBuilder retval, int size, string filePath);
        /// <summary>
        /// Wraps the kernel32 profile API. A zero return from the write is reported to the user in
        /// a message box.
        /// </summary>
        public void WriteIni(string section, string key, string value, string filePath)
        {
            long OpStation = WritePrivateProfileString(section, key, value, filePath);
            if (OpStation == 0)
            {
                System.Windows.Forms.MessageBox.Show("Write config file failed");
            }

        }

        public string ReadIni(string section, string key, string filePath)
        {
            System.Text.StringBuilder temp = new System.Text.StringBuilder(256);
            // The empty default means a missing section or key reads as "". Values longer than the
            // 256-character buffer come back cut short.
            int i = GetPrivateProfileString(section, key, "", temp, 256, filePath);
            return temp.ToString();
        }
    }

    // ########################################################  CRC #########################################################
    class CRC32
    {
        /// <summary>
        /// The reflected form of this polynomial, 0xEDB88320, fills the table. With the 0xffffffff
        /// start value used by callers and this final XOR, the result is the usual CRC-32, which
        /// gives 0xCBF43926 for "123456789".
        /// </summary>
        public const UInt32 CRC32_POLY_VAL = 0x04c11db7;
        public const UInt32 CRC32_XOR_VAL = 0xffffffff;
        /// <summary>
        /// A static table shared by all CRC32 instances. crc32_init rewrites it on every crc32_calc
        /// call.
        /// </summary>
        private static UInt32[] l_crc32_table = new UInt32[256];

        public CRC32(string str)
        {

        }
        /// <summary>
        /// Reverses the low bw bits of input. For example, bitrev(0b0001, 4) gives 0b1000.
        /// </summary>
        private UInt32 bitrev(UInt32 input, int bw)
        {
            int i;
            int var = 0;
            UInt32 output = 0;

            for (i = 0; i < bw; i++)
            {
                if ((input & 1) == 1)
                {
                    var = bw - 1 - i;
                    output |= (UInt32)(1 << var);
                }

                input = (input >> 1);
            }

            return output;
        }
        /// <summary>
        /// Builds the 256-entry table for a right-shifting (LSB-first) CRC, running eight
        /// shift-and-XOR rounds for each byte value.
        /// </summary>
        private void crc32_init(UInt32 poly)
        {
            UInt32 i, j;
            UInt32 c = 0;

            poly = bitrev(poly, 32);
            for (i = 0; i < 256; ++i)
            {
                c = i;
                for (j = 0; j < 8; ++j)
                {
                    if ((c & 1) != 0)
                    {
                        c = poly ^ (c >> 1);
                    }
                    else
                    {
                        c = (c >> 1);
                    }
                }
                l_crc32_table[i] = c;
            }
        }

        /// <summary>
        /// Processes one byte per step, taking its table index from the low byte of the running
        /// value. The caller supplies the start value, and the final XOR is always applied.
        /// </summary>
        public UInt32 crc32_calc(UInt32 crc, byte[] databuff, UInt32 len)
        {
            UInt32 crc_tmp = crc;
            UInt32 loop = 0;

            crc32_init(CRC32_POLY_VAL);//计算出乘法表
            for (loop = 0; loop < len; loop++)
            {
                crc_tmp = (crc_tmp >> 8) ^ l_crc32_table[databuff[loop] ^ (crc_tmp & 0xff)];
            }
            return crc_tmp ^ CRC32_XOR_VAL;
        }

    }

    // ########################################################  LOG #########################################################
    class DownloadLog
    {
        /// <summary>
        /// Static, so every DownloadLog instance writing to the same path takes turns appending.
        /// </summary>
        static public Object log_locker = new Object();

        string log_path;

        public DownloadLog()
        {
            // The log directory sits under the process's current directory, not the executable's
            // folder. The file name uses month and day taken once here, so an instance keeps
            // writing the same file across midnight.
            log_path = Directory.GetCurrentDirectory();
            log_path += "\\log\\";
            if (!Directory.Exists(log_path))
            {
                Directory.CreateDirectory(log_path);
            }
            log_path = log_path + DateTime.Now.ToString("MMdd") + ".log";
        }

        /// <summary>
        /// Opens, appends one timestamped line and closes the file on every call. Only IOException
        /// is caught and turned into false; other exceptions reach the caller.
        /// </summary>
        public bool WriteLog(string strLog)
        {
            try
            {
                lock (log_locker)
                {
                    FileStream fs;
                    if (File.Exists(log_path))
                    {
                        fs = new FileStream(log_path, FileMode.Append, FileAccess.Write);
                    }
                    else
                    {
                        fs = new FileStream(log_path, FileMode.Create, FileAccess.Write);
                    }
                    StreamWriter m_streamWriter = new StreamWriter(fs);
                    m_streamWriter.WriteLine(System.DateTime.Now.ToString("HH:mm:ss.fff") + "\t" + strLog); 
                    m_streamWriter.Flush();
                    m_streamWriter.Close();
                    fs.Close();
                    return true;
                }
            }
            catch (IOException ex)
            {
                Console.WriteLine(ex);
                return false;
            }
        }

    }

}
