/*
 * Runs one download worker per serial port as a message-driven state machine. loading_thread seeds
 * its port's queue with a first message that carries the port and its BinSender from Form1. It
 * then loops: each dequeued message goes by its type to one BinSender method, and the message that
 * method returns is queued as the next step. The worker ends on a serial_close message or when any
 * step throws.
 */
namespace multiple_downloard
{
    using System;
    using System.Collections;
    using System.IO.Ports;

    public class Downloading
    {
        public static void loading_thread(object obj)
        {
            // The thread argument must be a boxed int, used as the index into Form1.serialports,
            // Form1.bs and q. This cast sits outside the try, so a wrong argument is not caught by
            // the handler below.
            int serialNum = (int)obj;

            //比特机Port下载添加消息，准备自动选波特
            MESSIGE msg;
            msg.type = (int)msg_type.auto_bandrate_check_start;
            msg.serialport_id = Form1.serialports[serialNum];
            msg.bs = Form1.bs[serialNum];
            // A new Queue goes into this port's slot on every start, so messages left from an
            // earlier run on the same index are dropped.
            q[serialNum] = new Queue();
            // The seeded message makes every run begin with the speed check.
            q[serialNum].Enqueue(msg);

            //实例化日志对象
            DownloadLog log_Download = new DownloadLog();

            //开始下载
            while (true)
            {
                try
                {
                    if (q[serialNum].Count > 0)
                    {
                        msg = (MESSIGE)q[serialNum].Dequeue();
                        switch (msg.type)
                        {
                            case (int)msg_type.auto_bandrate_check_start:
                                // Each case hands the message to the matching BinSender step and
                                // queues the message it returns, so that returned type decides
                                // what runs next. A returned message of type error reaches
                                // download_error on the next pass.
                                q[serialNum].Enqueue(msg.bs.auto_bandrate_check(msg));
                                break;

                            case (int)msg_type.read_auto_bandrate_check_end:
                                q[serialNum].Enqueue(msg.bs.auto_bandrate_check_end(msg));
                                break;

                            case (int)msg_type.send_erase_chip_cmd:
                                q[serialNum].Enqueue(msg.bs.erase_chip_start(msg));
                                break;

                            case (int)msg_type.read_erase_chip_end:
                                q[serialNum].Enqueue(msg.bs.erase_chip_end(msg));
                                break;

                            case (int)msg_type.send_bootloader_data_start:
                                q[serialNum].Enqueue(msg.bs.send_sbl_data(msg));
                                break;

                            case (int)msg_type.read_send_bootloader_data_end:
                                q[serialNum].Enqueue(msg.bs.send_sbl_data_ack(msg));
                                break;

                            case (int)msg_type.send_firmware_start:
                                q[serialNum].Enqueue(msg.bs.send_firmware_start(msg));
                                break;

                            case (int)msg_type.send_firmware_end:
                                q[serialNum].Enqueue(msg.bs.send_firmware_end(msg));
                                break;

                            case (int)msg_type.send_ble_addr_start:
                                q[serialNum].Enqueue(msg.bs.send_device_addr_start(msg));
                                break;

                            case (int)msg_type.send_ble_addr_end:
                                q[serialNum].Enqueue(msg.bs.send_device_addr_end(msg));
                                break;

                            case (int)msg_type.send_key_start:
                                q[serialNum].Enqueue(msg.bs.send_Tmallkey_data(msg));
                                break;

                            case (int)msg_type.send_key_end:
                                q[serialNum].Enqueue(msg.bs.send_Tmallkey_end(msg));
                                break;

                            case (int)msg_type.send_finsh_download:
                                q[serialNum].Enqueue(msg.bs.send_finish_download(msg));
                                break;

                            case (int)msg_type.error:
                                q[serialNum].Enqueue(msg.bs.download_error(msg));
                                break;

                            case (int)msg_type.serial_close:
                                // This is the only case that ends the loop without an exception.
                                // The port object is turned into text by its ToString.
                                log_Download.WriteLog(msg.serialport_id + "serial close");
                                return;

                            default:
                                // An unknown type is logged and dropped with nothing queued in its
                                // place, so the loop keeps finding an empty queue unless other
                                // code adds to q.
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
        /// With no explicit values, the members count up from 0 in the order written, from
        /// auto_bandrate_check_start = 0 to serial_close = 14. MESSIGE.type holds that number as an
        /// int, so reordering members changes which case a stored number reaches.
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
        /// One queue per port index, sized by Form1.PortNum when the class is first used. Each slot
        /// stays null until loading_thread runs for that index.
        /// </summary>
        public static Queue[] q = new Queue[Form1.PortNum];
    }
}
