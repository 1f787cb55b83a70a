namespace multiple_downloard
{
    using System;
    using System.Collections;
    using System.IO.Ports;

    public class Downloading
    {
        /// <summary>
        /// Worker loop for one serial port; obj is the port index into Form1.serialports, Form1.bs
        /// and q. Each queued message is handled by its BinSender, whose result is queued again, so
        /// the next step always comes from the previous handler.
        /// </summary>
        public static void loading_thread(object obj)
        {
            int @serialNum = (int)obj;

            //比特机Port下载添加消息，准备自动选波特
            MESSIGE msg;
            msg.type = 0;
            msg.serialport_id = Form1.serialports[@serialNum];
            msg.bs = Form1.bs[@serialNum];
            // The queue is replaced here, so anything left from an earlier run on this port is
            // dropped; it must exist before the loop reads it.
            q[@serialNum] = new Queue();
            // The seeded message has type 0, which is auto_bandrate_check_start, so every run
            // begins with the speed check.
            q[@serialNum].Enqueue(msg);

            //实例化日志对象
            DownloadLog log_Download = new DownloadLog();

            //开始下载
            while (true)
            {
                try
                {
                    // With an empty queue the loop spins without waiting; it only stops on
                    // serial_close or an exception.
                    if (q[@serialNum].Count > 0)
                    {
                        msg = (MESSIGE)q[@serialNum].Dequeue();
                        switch (msg.type)
                        {
                            case (int)msg_type.auto_bandrate_check_start:
                                Downloading.MESSIGE msg1 = msg.bs.auto_bandrate_check(msg);
                                q[@serialNum].Enqueue(msg1);
                                break;

                            case (int)msg_type.read_auto_bandrate_check_end:
                                Downloading.MESSIGE msg2 = msg.bs.auto_bandrate_check_end(msg);
                                q[@serialNum].Enqueue(msg2);
                                break;

                            case (int)msg_type.send_erase_chip_cmd:
                                Downloading.MESSIGE msg3 = msg.bs.erase_chip_start(msg);
                                q[@serialNum].Enqueue(msg3);
                                break;

                            case (int)msg_type.read_erase_chip_end:
                                Downloading.MESSIGE msg4 = msg.bs.erase_chip_end(msg);
                                q[@serialNum].Enqueue(msg4);
                                break;

                            case (int)msg_type.send_bootloader_data_start:
                                Downloading.MESSIGE msg5 = msg.bs.send_sbl_data(msg);
                                q[@serialNum].Enqueue(msg5);
                                break;

                            case (int)msg_type.read_send_bootloader_data_end:
                                Downloading.MESSIGE msg6 = msg.bs.send_sbl_data_ack(msg);
                                q[@serialNum].Enqueue(msg6);
                                break;

                            case (int)msg_type.send_firmware_start:
                                Downloading.MESSIGE msg7 = msg.bs.send_firmware_start(msg);
                                q[@serialNum].Enqueue(msg7);
                                break;

                            case (int)msg_type.send_firmware_end:
                                Downloading.MESSIGE msg8 = msg.bs.send_firmware_end(msg);
                                q[@serialNum].Enqueue(msg8);
                                break;

                            case (int)msg_type.send_ble_addr_start:
                                Downloading.MESSIGE msg9 = msg.bs.send_device_addr_start(msg);
                                q[@serialNum].Enqueue(msg9);
                                break;

                            case (int)msg_type.send_ble_addr_end:
                                Downloading.MESSIGE msg10 = msg.bs.send_device_addr_end(msg);
                                q[@serialNum].Enqueue(msg10);
                                break;

                            case (int)msg_type.send_key_start:
                                Downloading.MESSIGE msg11 = msg.bs.send_Tmallkey_data(msg);
                                q[@serialNum].Enqueue(msg11);
                                break;

                            case (int)msg_type.send_key_end:
                                Downloading.MESSIGE msg12 = msg.bs.send_Tmallkey_end(msg);
                                q[@serialNum].Enqueue(msg12);
                                break;

                            case (int)msg_type.send_finsh_download:
                                Downloading.MESSIGE msg13 = msg.bs.send_finish_download(msg);
                                q[@serialNum].Enqueue(msg13);
                                break;

                            case (int)msg_type.error:
                                Downloading.MESSIGE msg14 = msg.bs.download_error(msg);
                                q[@serialNum].Enqueue(msg14);
                                break;

                            // The only normal exit from the thread; the handler that wants to stop
                            // must queue this type.
                            case (int)msg_type.serial_close:
                                log_Download.WriteLog(msg.serialport_id + "serial close");
                                return;

                            // An unknown type is logged and nothing is queued, so the queue
                            // empties and the loop spins with nothing to do.
                            default:
                                log_Download.WriteLog(msg.serialport_id + "<q_write msg_type error>" + msg.type);
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    log_Download.WriteLog("Download FSM ERR：" + ex);
                    // The exception is logged and ends this port's thread alone; the other ports go on.
                    return;
                }
            }
        }

        /// <summary>
        /// The numeric values are what MESSIGE.type holds and must stay in this order; key steps
        /// come before address steps in the numbering, though the switch lists them the other way.
        /// </summary>
        private enum msg_type
        {
            auto_bandrate_check_start,
            read_auto_bandrate_check_end,
            send_erase_chip_cmd,
            read_erase_chip_end,
            send_bootloader_data_start,
            read_send_bootloader_data_end,
            send_firmware_start,
            send_firmware_end,
            send_key_start,
            send_key_end,
            send_ble_addr_start,
            send_ble_addr_end,
            send_finsh_download,
            error,
            serial_close,
        }

        public struct MESSIGE
        {
            public int type;
            public SerialPort serialport_id;
            public BinSender bs;
        }

        /// <summary>
        /// One queue per port, sized by Form1.PortNum; slots stay null until that port's thread
        /// starts.
        /// </summary>
        public static Queue[] q = new Queue[Form1.PortNum];
    }
}
