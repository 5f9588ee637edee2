/*
 * Updates the firmware of a serial-port device: it finds the device, switches it into IAP mode,
 * wipes flash, then streams a rom.bin image in 1024-byte packets. lian_jie scans the serial ports
 * and stores the first device that answers in Quan_ju.she_bei, which sheng then needs. sheng
 * drives the device through its states by polling Quan_ju status, loads and pads the image, and
 * sends whichever packet the device reports next via fa_song. fa_song frames the packets and sets
 * fa_wan when the requested packet is past the end, which ends sheng's send loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace 激光雕刻机
{
    class Sheng_ji
    {
        /// <summary>
        /// Holds the whole image, padded with 0xFF to a multiple of 1024; fa_song slices packets
        /// from it by packet number.
        /// </summary>
        private List<byte> bao = new List<byte>();

        /// <summary>
        /// Set only by fa_song, when it is asked for a packet that starts at or past the end of the
        /// image.
        /// </summary>
        private bool fa_wan = false;

        /// <summary>
        /// 丢包
        /// </summary>
        private bool diu_bao = false;
        /// <summary>
        /// 寻找激光
        /// </summary>
        public static bool lian_jie()
        {
           

            String[] chuan_kou_ming = SerialPort.GetPortNames();
            She_bei she_bei = new She_bei();
            SerialPort sp = null;
            // Ports are tried in the order GetPortNames returns them, and the first device that
            // reports itself connected is kept.
            for (int i = 0; i < chuan_kou_ming.Length; i++)
            {
                try
                {
                    sp = new SerialPort(chuan_kou_ming[i]);
                    sp.BaudRate = 921600;
                    sp.Open();
                    if (sp.IsOpen)
                    {
                        she_bei.chu_shi_hua(sp);
                        she_bei.ming_ling_cha_xun();
                        // 300 polls of 10 ms give each port about three seconds to answer the
                        // query.
                        for (int j = 0; j < 300; j++)
                        {
                            Thread.Sleep(10);
                            if (she_bei.yi_lian_jie)
                            {
                                // On success the port is left open, and the device object becomes
                                // the shared one that sheng sends commands through.
                                Quan_ju.she_bei = she_bei;
                                return true;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.ToString());
                }
                // Runs after both a failed wait and an exception, closing the port before the same
                // device object is set up on the next port.
                she_bei.guan_bi();
            }
            return false;
        }
        /// <summary>
        /// Each loop resends its command until the status changes, so the steps must run in this
        /// order: enter IAP, wait for status 0, clear flash until status leaves 0, then wait while
        /// status is 1.
        /// </summary>
        public void sheng()
        {

            //检测是否连接
            while (!Quan_ju.is_IAP())
            {
                Quan_ju.she_bei.ming_ling_IAP();
                Thread.Sleep(200);
            }
            while (Quan_ju.qu_zhuang_tai() != 0)
            {
                Quan_ju.she_bei.ming_ling_chu_shi_hua();
                Thread.Sleep(200);
            }
            while (Quan_ju.qu_zhuang_tai() == 0)
            {
                Quan_ju.she_bei.ming_ling_qing_flash();
                Thread.Sleep(100);
            }
            while (Quan_ju.qu_zhuang_tai() == 1)
            {
                Thread.Sleep(100);
            }

            //打开文件
            FileStream fs = new FileStream(Directory.GetCurrentDirectory() + @"\rom.bin", FileMode.Open);
            byte[] b = new byte[fs.Length];
            fs.Seek(0, SeekOrigin.Begin);
            fs.Read(b, 0, (int)fs.Length);
            fs.Close();
            this.bao.AddRange(b);

            // For example, a 2500-byte image gives yu_shu = 452 and gets 572 bytes of 0xFF, ending
            // at 3072; when yu_shu is 0, the outer % 1024 makes the count 0.
            int yu_shu = bao.Count % 1024;
            for (int i = 0; i < (1024 - yu_shu) % 1024; i++)
            {
                bao.Add(0xff);
            }
            int fan_hui_bao_xu_hao = 0;
            long riqi1 = DateTime.Now.Ticks;
            //开始升级
            fa_song(0);
            Thread.Sleep(1);
            int chao_shi_ji_shu = 0;
            do
            {
                if (Quan_ju.diao_ke_ji.qu_zhuang_tai() == 2)
                {
                    // A new packet number from the device means it wants that packet, so the
                    // packet is sent once and remembered.
                    if (fan_hui_bao_xu_hao != Quan_ju.diao_ke_ji.bao_xu_hao)
                    {
                        fa_song(Quan_ju.diao_ke_ji.bao_xu_hao);
                        Debug.WriteLine(Quan_ju.diao_ke_ji.bao_xu_hao + " ===");
                        fan_hui_bao_xu_hao = Quan_ju.diao_ke_ji.bao_xu_hao;
                    }
                    else
                    {
                        // With 100 ms sleeps, more than 250 polls with the same number means about
                        // 25 seconds of silence before the same packet is resent.
                        if (chao_shi_ji_shu++ > 250)
                        {
                            fa_song(Quan_ju.diao_ke_ji.bao_xu_hao);
                            chao_shi_ji_shu = 0;
                            Debug.WriteLine("超时重发！->" + Quan_ju.diao_ke_ji.bao_xu_hao);
                        }
                    }
                    Thread.Sleep(100);
                }
                else if (Quan_ju.diao_ke_ji.qu_zhuang_tai() == 3)
                {

                    Thread.Sleep(1);
                }
                // Progress is a percentage of whole packets. For example, fan_hui_bao_xu_hao = 5 of
                // 10 packets gives 50.
                Quan_ju.jin_du = (int)(((double)fan_hui_bao_xu_hao/(bao.Count/1024))*100);
            } while (!fa_wan);
            //复位
            Quan_ju.she_bei.ming_ling_fu_wei();
            riqi1 = DateTime.Now.Ticks - riqi1;
            // Ticks are 100 ns, so dividing by 10,000,000 gives whole seconds.
            riqi1 = riqi1/(10000*1000);
            Debug.WriteLine(riqi1);
            Quan_ju.wan_cheng = true;
        }
        /// <summary>
        /// 发送数据
        /// </summary>
        private void fa_song(int bao_xu_hao)
        {
            List<byte> zhen;
            // A packet that ends exactly at the end of the image fails this test and goes through
            // the branch below. For example, with 3072 bytes, packet 2 gets chang_du = 1024 and
            // length 1032, and packet 3 gets chang_du = 0, which ends the transfer.
            if (bao_xu_hao*1024+1024 < bao.Count)
            {
                zhen = bao.GetRange(bao_xu_hao*1024, 1024);
                zhen.Insert(0, 0xAB);
                zhen.Insert(1, 0x68);
                // These two bytes are the big-endian length 0x0408 = 1032: a 1024-byte payload
                // plus 6 header and 2 trailer bytes.
                zhen.Insert(2, 4);
                zhen.Insert(3, 8);
                zhen.Insert(4, (byte)(bao_xu_hao >> 8));
                zhen.Insert(5, (byte)(bao_xu_hao));
                zhen.Add(0x00);
                zhen.Add(0x00);
                if (bao_xu_hao == 200)
                {
                    if (!diu_bao)
                        zhen.RemoveAt(44);
                    diu_bao = true;


                }
            }
            else
            {
                int chang_du = bao.Count - bao_xu_hao * 1024;
                if (chang_du > 0)
                {
                    zhen = bao.GetRange(bao_xu_hao * 1024, chang_du);
                    // The length field counts the whole frame, so 8 is added for the 6 header
                    // bytes and the 2 trailing bytes.
                    chang_du += 8;
                    zhen.Insert(0, 0xAB);
                    zhen.Insert(1, 0x68);
                    //长度
                    zhen.Insert(2, (byte)(chang_du >> 8));
                    zhen.Insert(3, (byte)(chang_du));
                    //包序号
                    zhen.Insert(4, (byte)(bao_xu_hao >> 8));
                    zhen.Insert(5, (byte)(bao_xu_hao));
                    //添加校验码
                    zhen.Add(0x00);
                    zhen.Add(0x00);
                }
                else
                {
                    // No frame is sent; setting this flag ends the send loop in sheng.
                    fa_wan = true;
                    return;
                }
            }
            Quan_ju.she_bei.ming_ling_fa_shu_ju(zhen.ToArray());
        }
    }
}
