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
        private List<byte> bao = new List<byte>();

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
           

            String[] s = SerialPort.GetPortNames();
            She_bei ls = new She_bei();
            SerialPort sp = null;
            for (int i = 0; i < s.Length; i++)
            {
                try
                {
                    sp = new SerialPort(s[i]);
                    sp.BaudRate = 921600;
                    sp.Open();
                    if (sp.IsOpen)
                    {
                        ls.chu_shi_hua(sp);
                        ls.ming_ling_cha_xun();
                        // Wait up to 300 × 10 ms, or about 3 s, for the query reply before moving
                        // on to the next port.
                        for (int j = 0; j < 300; j++)
                        {
                            Thread.Sleep(10);
                            if (ls.yi_lian_jie)
                            {
                                Quan_ju.she_bei = ls;
                                return true;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.ToString());
                }
                ls.guan_bi();
            }
            return false;
        }
        public void sheng()
        {

            //检测是否连接
            while (!Quan_ju.is_IAP())
            {
                Quan_ju.she_bei.ming_ling_IAP();
                Thread.Sleep(200);
            }
            // The steps below must run in order. Initialise until the state is 0, erase flash
            // while it is 0, then wait while state 1 shows the erase is still running.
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

            // Pad the image with 0xFF bytes up to the next 1 KB boundary, so that every packet
            // except possibly the last one is full.
            int o = bao.Count % 1024;
            for (int i = 0; i < (1024 - o) % 1024; i++)
            {
                bao.Add(0xff);
            }
            int x = 0;
            long b1 = DateTime.Now.Ticks;
            //开始升级
            fa_song(0);
            Thread.Sleep(1);
            int jishu = 0;
            do
            {
                if (Quan_ju.diao_ke_ji.qu_zhuang_tai() == 2)
                {
                    // The machine reports the packet number it wants next. A new number means the
                    // previous packet was accepted, so the new one is sent right away.
                    if (x != Quan_ju.diao_ke_ji.bao_xu_hao)
                    {
                        fa_song(Quan_ju.diao_ke_ji.bao_xu_hao);
                        Debug.WriteLine(Quan_ju.diao_ke_ji.bao_xu_hao + " ===");
                        x = Quan_ju.diao_ke_ji.bao_xu_hao;
                    }
                    else
                    {
                        // The same number has been reported for more than 250 polls of about 100
                        // ms each, which is roughly 25 s, so the packet is sent again.
                        if (jishu++ > 250)
                        {
                            fa_song(Quan_ju.diao_ke_ji.bao_xu_hao);
                            jishu = 0;
                            Debug.WriteLine("超时重发！->" + Quan_ju.diao_ke_ji.bao_xu_hao);
                        }
                    }
                    Thread.Sleep(100);
                }
                else if (Quan_ju.diao_ke_ji.qu_zhuang_tai() == 3)
                {

                    Thread.Sleep(1);
                }
                // Progress is a percentage of whole packets. For example, x = 5 of 10 packets
                // gives 50.
                Quan_ju.jin_du = (int)(((double)x/(bao.Count/1024))*100);
            } while (!fa_wan);
            //复位
            Quan_ju.she_bei.ming_ling_fu_wei();
            b1 = DateTime.Now.Ticks - b1;
            // There are 10,000,000 ticks per second, so this gives the elapsed time in whole
            // seconds.
            b1 = b1/(10000*1000);
            Debug.WriteLine(b1);
            Quan_ju.wan_cheng = true;
        }
        /// <summary>
        /// 发送数据
        /// </summary>
        private void fa_song(int bao_xu_hao)
        {
            List<byte> ls;
            // A packet that ends exactly at the end of the image fails this test and goes through
            // the branch below. For example, with 3072 bytes, packet 2 gets l = 1024 and length
            // 1032, and packet 3 gets l = 0, which ends the transfer.
            if (bao_xu_hao*1024+1024 < bao.Count)
            {
                ls = bao.GetRange(bao_xu_hao*1024, 1024);
                ls.Insert(0, 0xAB);
                ls.Insert(1, 0x68);
                // The bytes 4 and 8 form the big-endian length 0x0408 = 1032, which is the 1024
                // data bytes plus 8 bytes of framing. The partial-packet branch below computes
                // this same field.
                ls.Insert(2, 4);
                ls.Insert(3, 8);
                ls.Insert(4, (byte)(bao_xu_hao >> 8));
                ls.Insert(5, (byte)(bao_xu_hao));
                ls.Add(0x00);
                ls.Add(0x00);
                if (bao_xu_hao == 200)
                {
                    if (!diu_bao)
                        ls.RemoveAt(44);
                    diu_bao = true;


                }
            }
            else
            {
                int l = bao.Count - bao_xu_hao * 1024;
                if (l > 0)
                {
                    ls = bao.GetRange(bao_xu_hao * 1024, l);
                    l += 8;
                    ls.Insert(0, 0xAB);
                    ls.Insert(1, 0x68);
                    //长度
                    ls.Insert(2, (byte)(l >> 8));
                    ls.Insert(3, (byte)(l));
                    //包序号
                    ls.Insert(4, (byte)(bao_xu_hao >> 8));
                    ls.Insert(5, (byte)(bao_xu_hao));
                    //添加校验码
                    ls.Add(0x00);
                    ls.Add(0x00);
                }
                else
                {
                    // When the machine asks for a packet past the end of the image, the transfer
                    // is done and the loop in sheng stops.
                    fa_wan = true;
                    return;
                }
            }
            Quan_ju.she_bei.ming_ling_fa_shu_ju(ls.ToArray());
        }
    }
}
