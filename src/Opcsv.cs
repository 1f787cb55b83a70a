/*
 * Builds files of CREATE_ADDR_NUMBER addresses, each 12 lowercase hex characters, and hands them
 * out one at a time. csv_init_list reads RANDOM from config.ini and either counts up from
 * START_ADDRESS or draws random bytes. It writes an ADDR,STATUS CSV with every row NEW under the
 * program folder, copies it to FlashDownload_Addr and records it in config.ini. get_new_addr then
 * returns the first NEW row, and set_addr_status rewrites the file with a given address's status
 * changed. These public methods take the static locker, so all instances in the process run them
 * one at a time.
 */
namespace multiple_downloard
{
    using System;
    using System.Collections;
    using System.Data;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;

    //operation about csv
    internal class Opcsv
    {
        string bdaddr_file;//bdaddr file path and file name
        /// <summary>
        /// Ends in a backslash, so a file name is appended to it directly.
        /// </summary>
        string user_pathFile = System.IO.Directory.GetCurrentDirectory() + @"\FlashDownload_Addr\";
        /// <summary>
        /// Row count for every generated file, and also how many data lines get_new_addr and
        /// set_addr_status read back. A file with fewer lines makes those readers fail.
        /// </summary>
        int CREATE_ADDR_NUMBER = 1600;//一个量产文件中地址的个数
        /// <summary>
        /// Static, so one lock is shared by every Opcsv instance rather than held per object.
        /// </summary>
        public static Object locker = new Object();
        string dirPath = System.IO.Directory.GetCurrentDirectory() + "\\program" + "\\";

        string ini_path;
        string file_count;
        string file_addr;
        uint file_count_int;
        string ui_filename;

        /// <summary>
        /// The path given here is replaced when csv_init_list runs.
        /// </summary>
        public Opcsv(string str)
        {
            bdaddr_file = str;
        }
        //生成12个字符的Addr
        byte[] GetRandomSeed()
        {
            byte[] bytes = new byte[6];
            RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
            rng.GetBytes(bytes);
            return bytes;
        }
        byte[] BitArrayToByteArray(BitArray bits)
        {
            // Rounds the bit count up to whole bytes: 8 bits give 1 byte, 9 give 2. Bit 0 of the
            // array lands in the lowest bit of byte 0.
            byte[] ret = new byte[(bits.Length - 1) / 8 + 1];
            bits.CopyTo(ret, 0);
            return ret;
        }

        /// <summary> 
        /// write address info to datatable 
        /// </summary> 
        private DataTable write_addr_info_to_datatable(string[] addr, string[] snid)
        {
            DataTable dt = new DataTable();
            try
            {
                DataColumn dc = new DataColumn("ADDR", typeof(string));
                DataColumn sn = new DataColumn("STATUS", typeof(string));

                dt.Columns.Add(dc);
                dt.Columns.Add(sn);

                // Reads CREATE_ADDR_NUMBER entries from addr, and every row starts with STATUS
                // NEW. If addr is shorter, the exception is swallowed and the table comes back
                // with only the rows added so far.
                for (int i = 0; i < CREATE_ADDR_NUMBER; i++)
                {
                    DataRow dr = dt.NewRow();
                    dr[0] = addr[i];
                    dr[1] = @"NEW";
                    dt.Rows.Add(dr);

                }
                return dt;
            }
            catch (Exception)
            {
                return dt;
            }
        }

        /// <summary> 
        /// 将DataTable中的数据写入CSV文件 
        /// </summary> 
        /// <param name="pathfile">文件名</param>
        /// <param name="dt">DataTable名</param>  
        private void write_data_to_csv(string pathfile, DataTable dt)
        {
            FileStream fs = null;
            StreamWriter sw = null;
            try
            {
                // Missing folders are created first. FileMode.Create then truncates any file
                // already at the path, so the whole table is written fresh.
                FileInfo fi = new FileInfo(pathfile);
                if (!fi.Directory.Exists)
                {
                    fi.Directory.Create();
                }
                fs = new FileStream(pathfile, System.IO.FileMode.Create, System.IO.FileAccess.Write);
                sw = new StreamWriter(fs, System.Text.Encoding.UTF8);
                string data = "";
                //写出列名称 
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    data += dt.Columns[i].ColumnName.ToString();
                    if (i < dt.Columns.Count - 1)
                    {
                        data += ",";
                    }
                }
                sw.WriteLine(data);
                //写出各行数据 
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    data = "";
                    for (int j = 0; j < dt.Columns.Count; j++)
                    {
                        string str = dt.Rows[i][j].ToString();
                        str = str.Replace("\"", "\"\"");//英文双引号需要换成两个双引号 
                        data += str;
                        if (j < dt.Columns.Count - 1)
                        {
                            data += ",";
                        }
                    }
                    sw.WriteLine(data);
                }
                sw.Close();
                fs.Close();
            }
            catch (Exception)
            {
                // The file is let go and the failure goes on to the caller. Closing the writer
                // closes the stream under it too.
                if (sw != null) sw.Close();
                else if (fs != null) fs.Close();
                throw;
            }
        }

        //hex字符串转换为字节
        static byte[] HexToByte(string hexString)
        {
            // Each pair of hex digits becomes a byte, and the result comes out in reverse order:
            // "A1B2C3" gives {C3, B2, A1}. An odd final digit is ignored, and a non-hex pair
            // throws.
            byte[] returnBytes1 = new byte[hexString.Length / 2];
            byte[] returnBytes2 = new byte[hexString.Length / 2];
            int j = returnBytes1.Length - 1;
            for (int i = 0; i < returnBytes1.Length; i++)
            {
                returnBytes2[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
                returnBytes1[j] = returnBytes2[i];
                j--;
            }
            return returnBytes1;
        }

        string get_order_addr()
        {
            // The name goes down to the millisecond, so a file made soon after another does not
            // replace it.
            string filename = System.DateTime.Now.Year.ToString() + "_" + System.DateTime.Now.Month.ToString() + "_" + System.DateTime.Now.Day.ToString() + "_" + System.DateTime.Now.Hour.ToString()
                              + "_" + System.DateTime.Now.Minute.ToString() + "_" + System.DateTime.Now.Second.ToString() + "_" + System.DateTime.Now.Millisecond.ToString() + "_ADDRESS.csv";
            string filedir = System.IO.Directory.GetCurrentDirectory() + "\\program" + "\\";
            string pathfile = "";
            string baseAddrStr;
            string[] addr = new string[CREATE_ADDR_NUMBER];

            ini_path = System.IO.Directory.GetCurrentDirectory();
            ini_path += @"\config.ini";

            //检查和创建Pragram目录
            if (System.IO.Directory.Exists(filedir))
            {
                pathfile = filedir + filename;
            }
            else
            {
                System.IO.Directory.CreateDirectory(filedir);
                pathfile = filedir + filename;
            }
            //检查和创建Programto目录
            if (System.IO.Directory.Exists(dirPath))
            {
            }
            else
            {
                System.IO.Directory.CreateDirectory(dirPath);
            }
            //检查和创建UIdata目录
            if (System.IO.Directory.Exists(user_pathFile))
            {
            }
            else
            {
                System.IO.Directory.CreateDirectory(user_pathFile);
            }

            byte[] Addrbuff = new byte[6];
            byte[] Addrbuff1 = new byte[8];
            baseAddrStr = "";
            //ini配置文件初始化
            Operini openINI = new Operini();

            string startAddrStr = openINI.ReadIni("ADDRESS", "START_ADDRESS", ini_path);
            Addrbuff = HexToByte(startAddrStr);
            // Reversing undoes HexToByte's reversal, so the bytes follow the string again. Joining
            // them back into hex and parsing gives the value of START_ADDRESS, so "000000000010"
            // gives 0x10. More than 16 hex digits overflow the ulong.
            Array.Reverse(Addrbuff);
            ulong Addrbaseint = ulong.Parse(BitConverter.ToString(Addrbuff).Replace("-", ""), System.Globalization.NumberStyles.HexNumber);

            string[] snid = new string[CREATE_ADDR_NUMBER];
            for (int i = 0; i < CREATE_ADDR_NUMBER; i++)
            {
                StringBuilder Daddr = new StringBuilder(Addrbuff.Length * 2);
                StringBuilder lastDaddr = new StringBuilder(12);
                StringBuilder sn1id = new StringBuilder();
                // One past the address written in this pass; after the last pass it is the next
                // unused address.
                ulong Addrint = Addrbaseint + 1;

                // GetBytes gives 8 little-endian bytes, and reversing makes them big-endian, so
                // the 16 hex characters read as the number. ToString(4, 12) below keeps the low 48
                // bits as 12 characters.
                Addrbuff = BitConverter.GetBytes(Addrbaseint);
                Array.Reverse(Addrbuff);

                Addrbuff1 = BitConverter.GetBytes(Addrint);
                Array.Reverse(Addrbuff1);

                BitArray bit1 = new BitArray(8);

                byte[] bytes2 = { Addrbuff[0] };
                bit1 = new BitArray(bytes2);
                bit1[6] = true;
                bit1[7] = true;

                foreach (byte b in Addrbuff)
                {
                    Daddr.AppendFormat("{0:x2}", b);
                }
                string currentAddrStr = Daddr.ToString(4, 12);

                foreach (byte b in Addrbuff1)
                {
                    lastDaddr.AppendFormat("{0:x2}", b);
                }
                // On the last pass this is START_ADDRESS plus 1600. Starting from 0x10, the rows
                // run 0x10 to 0x64F, and "000000000650" is saved below as the next START_ADDRESS.
                baseAddrStr = lastDaddr.ToString(4, 12);
                addr[i] = currentAddrStr;
                Addrbaseint = Addrbaseint + 1;
            }
            DataTable dt = new DataTable();
            dt = write_addr_info_to_datatable(addr, snid);
            // The CSV is written before config.ini is touched, so if writing throws, FILE_COUNT
            // and START_ADDRESS stay unchanged.
            write_data_to_csv(pathfile, dt);

            file_count = openINI.ReadIni("ADDRESS", "FILE_COUNT", ini_path);
            // FILE_COUNT must parse as 0 to 65535 or Convert throws.
            file_count_int = Convert.ToUInt16(file_count);
            file_count_int++;
            // The key number is upper-case hex with at least two digits: count 10 gives FILE_0A,
            // and count 256 gives FILE_100.
            file_addr = String.Format("FILE_{0:X2}", file_count_int);
            openINI.WriteIni("ADDRESS", "FILE_COUNT", file_count_int.ToString(), ini_path);
            openINI.WriteIni("ADDRESS", file_addr, pathfile, ini_path);
            // Only the sequential mode saves START_ADDRESS, so the next sequential file goes on
            // from here.
            openINI.WriteIni("ADDRESS", "START_ADDRESS", baseAddrStr, ini_path);

            return pathfile;

        }

        string get_random_addr()
        {
            string filename = System.DateTime.Now.Year.ToString() + "_" + System.DateTime.Now.Month.ToString() + "_" + System.DateTime.Now.Day.ToString() + "_" + System.DateTime.Now.Hour.ToString()
                              + "_" + System.DateTime.Now.Minute.ToString() + "_" + System.DateTime.Now.Second.ToString() + "_" + System.DateTime.Now.Millisecond.ToString() + "_ADDRESS.csv";
            string filedir = System.IO.Directory.GetCurrentDirectory() + "\\program" + "\\";
            string pathfile = "";
            string baseAddrStr;

            ini_path = System.IO.Directory.GetCurrentDirectory();
            ini_path += @"\config.ini";

            //检查和创建Pragram目录
            if (System.IO.Directory.Exists(filedir))
            {
                pathfile = filedir + filename;
            }
            else
            {
                System.IO.Directory.CreateDirectory(filedir);
                pathfile = filedir + filename;
            }
            //检查和创建Programto目录
            if (System.IO.Directory.Exists(dirPath))
            {
            }
            else
            {
                System.IO.Directory.CreateDirectory(dirPath);
            }
            //检查和创建UIdata目录
            if (System.IO.Directory.Exists(user_pathFile))
            {
            }
            else
            {
                System.IO.Directory.CreateDirectory(user_pathFile);
            }

            //ini配置文件初始化
            Operini openINI = new Operini();

            string[] addr = new string[CREATE_ADDR_NUMBER];
            string[] snid = new string[CREATE_ADDR_NUMBER];

            for (int i = 0; i < CREATE_ADDR_NUMBER; i++)
            {
                byte[] Addrbuff = new byte[6];
                byte[] Addrbuff1 = new byte[6];

                StringBuilder Daddr = new StringBuilder(Addrbuff.Length * 2);
                StringBuilder Daddr1 = new StringBuilder(Addrbuff1.Length * 2);
                StringBuilder lastDaddr = new StringBuilder();

                Addrbuff = GetRandomSeed();
                Addrbuff1 = GetRandomSeed();

                BitArray bit1 = new BitArray(8);

                byte[] bytes2 = { Addrbuff[0] };
                bit1 = new BitArray(bytes2);
                bit1[6] = true;
                bit1[7] = true;
                // Bit indices 6 and 7 of a BitArray built from one byte are its 0x40 and 0x80
                // bits, so this sets the top two bits of the first byte: 0x12 becomes 0xD2.
                byte[] bytes3 = BitArrayToByteArray(bit1);
                Addrbuff[0] = bytes3[0];
                // If the other five bytes are all 0x00 or all 0xFF, the whole address is drawn
                // once more, and its first byte gets the same top two bits.
                if ((Addrbuff[1] == 0 && Addrbuff[2] == 0 && Addrbuff[3] == 0 && Addrbuff[4] == 0 && Addrbuff[5] == 0) ||
                    (Addrbuff[1] == 0xFF && Addrbuff[2] == 0xFF && Addrbuff[3] == 0xFF && Addrbuff[4] == 0xFF && Addrbuff[5] == 0xFF))
                {
                    Addrbuff = GetRandomSeed();
                    byte[] bytes4 = { Addrbuff[0] };
                    bit1 = new BitArray(bytes4);
                    bit1[6] = true;
                    bit1[7] = true;
                    byte[] bytes5 = BitArrayToByteArray(bit1);
                    Addrbuff[0] = bytes5[0];
                }
                foreach (byte b in Addrbuff)
                {
                    Daddr.AppendFormat("{0:x2}", b);
                }
                baseAddrStr = Daddr.ToString(0, 12);
                addr[i] = baseAddrStr;

                foreach (byte b in Addrbuff1)
                {
                    Daddr1.AppendFormat("{0:x2}", b);
                }
                baseAddrStr = Daddr1.ToString(0, 12);
                snid[i] = baseAddrStr;
            }
            DataTable dt = new DataTable();
            dt = write_addr_info_to_datatable(addr, snid);
            write_data_to_csv(pathfile, dt);

            // As in the sequential mode, FILE_COUNT is bumped and the file path recorded, but
            // START_ADDRESS is left as it was.
            file_count = openINI.ReadIni("ADDRESS", "FILE_COUNT", ini_path);
            file_count_int = Convert.ToUInt16(file_count);
            file_count_int++;
            file_addr = String.Format("FILE_{0:X2}", file_count_int);
            openINI.WriteIni("ADDRESS", "FILE_COUNT", file_count_int.ToString(), ini_path);
            openINI.WriteIni("ADDRESS", file_addr, pathfile, ini_path);
            return pathfile;
        }
        /// <summary> 
        /// 初始化操作csv文件
        /// </summary> 
        public string[] csv_init_list()
        {
            lock (locker)
            {
                string[] init_list = new string[2];//csv文件路径缓存

                ini_path = System.IO.Directory.GetCurrentDirectory();
                ini_path += @"\config.ini";
                Operini openINI = new Operini();
                string bd_addr_rand_flag = openINI.ReadIni("ADDRESS", "RANDOM", ini_path);

                // Only the exact text "1" picks random addresses; any other value gives sequential
                // ones.
                if (bd_addr_rand_flag == "1")
                {
                    bdaddr_file = get_random_addr();
                }
                else
                {
                    bdaddr_file = get_order_addr();
                }

                // Both paths share a file name: [0] is the file under program, and [1] is its copy
                // under FlashDownload_Addr.
                init_list[0] = bdaddr_file;

                ui_filename = Path.GetFileName(bdaddr_file);
                init_list[1] = user_pathFile + ui_filename;
                try
                {
                    // The copy overwrites any same-named file and is made writable. Any failure
                    // here is swallowed, so init_list[1] can name a file that does not exist.
                    File.Copy(bdaddr_file, user_pathFile + ui_filename, true);
                    FileInfo fileInfo = new FileInfo(init_list[1]);
                    fileInfo.Attributes = FileAttributes.Normal;

                }
                catch
                {

                }

                return init_list;
            }
        }
        /// <summary> 
        /// 获取CSV中唯一新的地址
        /// </summary> 
        public string get_new_addr(string pathfile)
        {
            lock (locker)
            {
                string new_addr_str = "";

                // Opening the file sits outside the try, so a missing file throws to the caller
                // instead of giving ERROR.
                using (System.IO.FileStream fs = new System.IO.FileStream(pathfile, System.IO.FileMode.Open, System.IO.FileAccess.Read))

                using (System.IO.StreamReader sr = new System.IO.StreamReader(fs, System.Text.Encoding.Unicode))
                {
                    try
                    {
                        // Skips the header line, then checks up to CREATE_ADDR_NUMBER rows in file
                        // order.
                        sr.ReadLine();
                        for (int i = 0; i < CREATE_ADDR_NUMBER; i++)
                        {
                            string myData = sr.ReadLine();
                            string[] value = myData.Split(',');
                            // The first row whose STATUS is exactly NEW wins. OVER means all rows
                            // were read with none NEW. ERROR covers failures while reading, for
                            // example a missing row (ReadLine gives null) or a row with no comma
                            // (Split gives one field).
                            if (value[1] == "NEW")
                            {
                                new_addr_str = value[0];

                                sr.Close();
                                fs.Close();

                                return new_addr_str;
                            }

                        }
                        sr.Close();
                        fs.Close();
                        return "OVER";
                    }
                    catch (Exception)
                    {
                        return "ERROR";
                    }
                }
            }
        }
        /// <summary> 
        /// 标记已使用的地址
        /// </summary>
        public bool set_addr_status(string pathfile, string addr, string status)
        {
            lock (locker)
            {
                // The read and the rewrite both happen under locker, so get_new_addr or another
                // update cannot run between them. Opening the file sits outside the try, so a
                // missing file throws to the caller.
                using (FileStream fs = new FileStream(pathfile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (System.IO.StreamReader sr = new System.IO.StreamReader(fs, System.Text.Encoding.Unicode))
                {

                    DataTable dt = new DataTable();

                    DataColumn dc = new DataColumn("ADDR", typeof(string));
                    DataColumn sn = new DataColumn("STATUS", typeof(string));

                    dt.Columns.Add(dc);
                    dt.Columns.Add(sn);

                    sr.ReadLine();
                    try
                    {
                        // Only the first CREATE_ADDR_NUMBER data lines are read, so the rewritten
                        // file holds just those rows plus the header.
                        for (int i = 0; i < CREATE_ADDR_NUMBER; i++)
                        {
                            string myData = sr.ReadLine();
                            string[] value = myData.Split(',');
                            DataRow dr = dt.NewRow();
                            dr[0] = value[0];
                            dr[1] = value[1];
                            dt.Rows.Add(dr);
                            // Every row equal to addr gets the new status, compared exactly and
                            // case-sensitively against the lowercase stored text. True is still
                            // returned when no row matches.
                            if (value[0] == addr)
                            {
                                dr[1] = status;
                            }

                        }
                        // Closing first releases the read handle before write_data_to_csv
                        // truncates and rewrites the same path.
                        sr.Close();
                        fs.Close();
                        // A write failure comes out of write_data_to_csv and gives false.
                        write_data_to_csv(pathfile, dt);
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                    return true;
                }
            }
        }
    }
}
