/*
 * Talks to the engraver over a serial port: a background thread polls the port, cuts the byte
 * stream into 10-byte status frames and publishes their fields into Quan_ju.diao_ke_ji, while the
 * command methods build frames and write them from the caller's thread. chu_shi_hua has to run
 * before any command, because ming_ling_qing_flash(params) makes its decisions only from the
 * shared state that the reader thread keeps updating. guan_bi stops the reader first and closes
 * the port after.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace 激光雕刻机
{
    /// <summary>
    /// 雕刻机串口：发命令，读雕刻机上报的状态
    /// 帧格式：AB 命令 整帧长度(2) 数据… 校验(2)，多字节数高位在前，校验是前面所有字节之和的低16位
    /// </summary>
    class She_bei
    {
        SerialPort chuan_kou;
        Thread du_xian_cheng;
        /// <summary>
        /// The reader thread checks this flag on every loop pass, and guan_bi clears it to end that
        /// thread.
        /// </summary>
        volatile bool yun_xing;
        /// <summary>
        /// 收到第一个有效状态帧后为 true
        /// </summary>
        public volatile bool yi_lian_jie;

        /// <summary>
        /// The port is used as given and the reader starts at once, so sp must already be open;
        /// BytesToRead on a closed port throws.
        /// </summary>
        public void chu_shi_hua(SerialPort sp)
        {
            chuan_kou = sp;
            yun_xing = true;
            du_xian_cheng = new Thread(du) { IsBackground = true };
            du_xian_cheng.Start();
        }

        /// <summary>
        /// The thread is joined before Close so the port is never closed under a running Read. Both
        /// calls are null-conditional, so calling this before chu_shi_hua does nothing.
        /// </summary>
        public void guan_bi()
        {
            yun_xing = false;
            du_xian_cheng?.Join();
            chuan_kou?.Close();
        }

        /// <summary>
        /// 读线程（Mono 不触发 DataReceived）。状态帧：AB 70 00 0A IAP 状态 包序号(2) 校验(2)
        /// </summary>
        void du()
        {
            List<byte> zhen = new List<byte>();
            byte[] b = new byte[4096];
            try
            {
                while (yun_xing)
                {
                    int n = chuan_kou.BytesToRead;
                    if (n == 0)
                    {
                        // When no bytes are waiting it sleeps 1 ms instead of spinning on
                        // BytesToRead.
                        Thread.Sleep(1);
                        continue;
                    }
                    // A single Read may return fewer bytes than asked for, so only the returned n
                    // bytes are appended.
                    n = chuan_kou.Read(b, 0, Math.Min(n, b.Length));
                    for (int i = 0; i < n; i++) zhen.Add(b[i]);
                    // Example of a valid frame: AB 70 00 0A 00 02 00 05 sums to 171+112+10+2+5 =
                    // 300 = 0x012C, so the last two bytes must be 01 2C. Any leftover bytes
                    // shorter than 10 stay in zhen for the next read.
                    while (zhen.Count >= 10)
                    {
                        if (zhen[0] == 0xAB && zhen[1] == 0x70 && zhen[2] == 0 && zhen[3] == 10 && jiao_yan(zhen, 8) == (zhen[8] << 8 | zhen[9]))
                        {
                            Quan_ju.diao_ke_ji.IAP = zhen[4] == 1;
                            Quan_ju.diao_ke_ji.bao_xu_hao = zhen[6] << 8 | zhen[7];
                            // zhuang_tai is written last, so a thread that reads the new state
                            // also sees this frame's IAP flag and packet number.
                            Quan_ju.diao_ke_ji.zhuang_tai = zhen[5];
                            // Nothing in this class ever sets this back to false.
                            yi_lian_jie = true;
                            zhen.RemoveRange(0, 10);
                        }
                        else
                        {
                            //不是有效帧，丢一个字节重新找帧头
                            zhen.RemoveAt(0);
                        }
                    }
                }
            }
            catch (IOException)
            {
                //串口断了（雕刻机拔掉或关掉），读线程结束
            }
        }

        static int jiao_yan(IList<byte> zhen, int chang)
        {
            int he = 0;
            for (int i = 0; i < chang; i++) he += zhen[i];
            // Only the low 16 bits are kept, e.g. a sum of 70000 gives 4464.
            return he & 0xFFFF;
        }

        /// <summary>
        /// 填上末尾两个校验字节，发送一帧
        /// </summary>
        public void ming_ling_fa_shu_ju(byte[] zhen)
        {
            int he = jiao_yan(zhen, zhen.Length - 2);
            zhen[zhen.Length - 2] = (byte)(he >> 8);
            zhen[zhen.Length - 1] = (byte)he;
            chuan_kou.Write(zhen, 0, zhen.Length);
        }

        /// <summary>
        /// 发命令帧，每个值两个字节
        /// </summary>
        void fa(byte ming_ling, params int[] zhi)
        {
            // Each value keeps only its low 16 bits, high byte first, so 300 becomes 01 2C. A
            // command with no values is 6 bytes long, e.g. 0x60 gives AB 60 00 06 01 11.
            byte[] zhen = new byte[6 + zhi.Length * 2];
            zhen[0] = 0xAB;
            zhen[1] = ming_ling;
            zhen[2] = (byte)(zhen.Length >> 8);
            zhen[3] = (byte)zhen.Length;
            for (int i = 0; i < zhi.Length; i++)
            {
                zhen[4 + i * 2] = (byte)(zhi[i] >> 8);
                zhen[5 + i * 2] = (byte)zhi[i];
            }
            ming_ling_fa_shu_ju(zhen);
        }

        /// <summary>
        /// 查询状态
        /// </summary>
        public void ming_ling_cha_xun() => fa(0x60);
        /// <summary>
        /// 进入升级模式
        /// </summary>
        public void ming_ling_IAP() => fa(0x61);
        public void ming_ling_chu_shi_hua() => fa(0x62);
        /// <summary>
        /// 擦除 flash
        /// </summary>
        public void ming_ling_qing_flash() => fa(0x63);
        /// <summary>
        /// 开始雕刻
        /// </summary>
        public void ming_ling_diao_ke() => fa(0x64);
        /// <summary>
        /// 复位
        /// </summary>
        public void ming_ling_fu_wei() => fa(0x66);

        /// <summary>
        /// 发雕刻任务头并擦除 flash，返回时雕刻机等第0个包。
        /// tou：要擦的扇区数，然后是存在 flash 开头的34字节任务头（17个值）
        /// </summary>
        public void ming_ling_qing_flash(params int[] tou)
        {
            // Sends init every 200 ms until the reader reports state 0. States 1, 2 and 3 all keep
            // it in this loop.
            while (Quan_ju.qu_zhuang_tai() != 0)
            {
                ming_ling_chu_shi_hua();
                Thread.Sleep(200);
            }
            // Resends the erase frame with the header every 100 ms for as long as the reported
            // state stays 0. A reply showing state 1 or 2 ends the loop.
            while (Quan_ju.qu_zhuang_tai() == 0)
            {
                fa(0x63, tou);
                Thread.Sleep(100);
            }
            // Waits while the device reports erasing. If state 2 was already reported, this loop
            // is skipped.
            while (Quan_ju.qu_zhuang_tai() == 1)
            {
                Thread.Sleep(100);
            }
        }
    }
}
