/*
 * Builds an engraving job from an optional bitmap and a list of vector points, then streams it to
 * the device in numbered packets. diao_ke packs the bitmap as one bit per pixel followed by 4-byte
 * points into the shared buffer bao, asks the device to clear flash sized for the job, and then
 * polls the device's state. fa_song cuts bao into 4000-byte slices framed with a header and two
 * trailing zero bytes. It sets fa_wan when the requested packet lies past the data. That flag ends
 * the polling loop, after which the engrave command is issued.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing.Imaging;
using System.Drawing;
using System.Diagnostics;

namespace 激光雕刻机
{
    class Diao_ke
    {
        /// <summary>
        /// Job payload shared by diao_ke, which fills it, and fa_song, which slices it by packet
        /// number.
        /// </summary>
        List<byte> bao = new List<byte>();
        /// <summary>
        /// 雕刻发送完成标记
        /// </summary>
        Boolean fa_wan = false;
        Boolean diu_bao = false;
        /// <summary>
        /// 雕刻程序
        /// </summary>
        public void diao_ke(Bitmap tu_, int tu_x, int tu_y, List<Point> shi_liang, int shi_liang_x, int shi_liang_y, int shi_liang_kuan, int shi_liang_gao)
        {
            int wei_tu_zi_jie_shu = 0;
            int mei_hang_zi_jie_shu = 0;
            int shi_liang_zi_jie_shu = 0;
            int tu_kuan = 0;
            int tu_gao = 0;
            Bitmap tu = new Bitmap(1, 1);
            if (tu_ != null)
            {
                tu.Dispose();
                tu = new Bitmap(tu_);
                tu_kuan = tu.Width;
                tu_gao = tu.Height;
                // Rows are padded to whole bytes, e.g. width 10 gives 10/8+1 = 2 bytes, with the
                // last 6 bits left zero.
                if (tu.Width % 8 > 0)
                {
                    mei_hang_zi_jie_shu = tu.Width / 8 + 1;
                }
                else
                {
                    mei_hang_zi_jie_shu = tu.Width / 8;
                }
                wei_tu_zi_jie_shu = mei_hang_zi_jie_shu * tu.Height;
            }
            shi_liang_zi_jie_shu = shi_liang.Count * 4; //每个量尺点用4个字节表示 X坐标2个字节、Y坐标2个字节
            //任务数据总字节数
            int zong_shu_ju_zi_jie_shu = 34 + wei_tu_zi_jie_shu + shi_liang_zi_jie_shu;

            // The first count is the total size divided by 4094 plus one, e.g. 10000 bytes gives
            // 2+1 = 3. The bitmap offset passed is 34 and the vector offset is 34 plus the bitmap
            // bytes.
            Quan_ju.she_bei.ming_ling_qing_flash((zong_shu_ju_zi_jie_shu/4094)+1 , 1, tu_x, tu_y, tu_kuan, tu_gao, 34, Quan_ju.gong_lv_wt,
                Quan_ju.shen_du_wt, shi_liang_x, shi_liang_y, shi_liang_kuan, shi_liang_gao, 34 + wei_tu_zi_jie_shu, Quan_ju.gong_lv_sl, Quan_ju.shen_du_sl,shi_liang.Count,Quan_ju.diao_ke_ci_shu);
            if (tu_ != null)
            {
               // Masks are ordered most significant bit first, so the leftmost pixel of each group
               // of 8 lands in bit 7.
               byte[] m = new byte[8] { 0x80, 0x40, 0x20, 0x10, 0x08, 0x04, 0x02, 0x01 };
                for (int i = 0; i < tu_gao; i++)
                {
                    for (int j = 0; j < mei_hang_zi_jie_shu; j++)
                    {
                        byte a = 0;
                        for (int m2 = 0; m2 < 8; m2++)
                        {
                            if (j * 8 + m2 < tu_kuan)
                            {
                                // A pixel whose green channel is below 20 counts as dark and sets
                                // its bit; only green is tested.
                                if (tu.GetPixel(j * 8 + m2, i).G < 20)
                                {
                                    a |= m[m2];
                                }
                            }
                        }
                        bao.Add(a);
                    }
                }

            }
            tu.Dispose();
            //添加量尺点数据
            for (int i = 0; i < shi_liang.Count; i++)
            {
                Point d = shi_liang[i];
                // Each coordinate is written big-endian as 16 bits, and the byte casts drop any
                // higher bits.
                bao.Add((byte)(d.X >> 8));
                bao.Add((byte)(d.X));
                bao.Add((byte)(d.Y >> 8));
                bao.Add((byte)(d.Y));
            }

            int fan_hui_bao_xu_hao = 0;
            int chao_shi_ji_shu = 0;
            long riqi1 = DateTime.Now.Ticks;
            // The loop only sends when the reported packet number changes from the last one seen,
            // starting at 0, so packet 0 has to be sent here.
            fa_song(0);
            System.Threading.Thread.Sleep(1);
            do
            {
                if (Quan_ju.diao_ke_ji.qu_zhuang_tai() == 2)
                {
                    if (fan_hui_bao_xu_hao != Quan_ju.diao_ke_ji.bao_xu_hao)
                    {
                        fa_song(Quan_ju.diao_ke_ji.bao_xu_hao);
                        Debug.WriteLine(Quan_ju.diao_ke_ji.bao_xu_hao + " ===");
                        fan_hui_bao_xu_hao = Quan_ju.diao_ke_ji.bao_xu_hao;
                    }
                    else
                    {
                        // With 10 ms sleeps, about 251 polls without a new packet number (roughly
                        // 2.5 s) triggers a resend of the current packet.
                        if (chao_shi_ji_shu++ > 250)
                        {
                            fa_song(Quan_ju.diao_ke_ji.bao_xu_hao);
                            chao_shi_ji_shu = 0;
                            Debug.WriteLine("超时重发！->" + Quan_ju.diao_ke_ji.bao_xu_hao);
                        }
                    }
                    System.Threading.Thread.Sleep(10);
                }
                else if (Quan_ju.diao_ke_ji.qu_zhuang_tai() == 3)
                {
                    System.Threading.Thread.Sleep(1);
                }
            } while (!fa_wan);
           Quan_ju.she_bei.ming_ling_diao_ke();
            riqi1 = DateTime.Now.Ticks - riqi1;
            // Ticks are 100 ns, so dividing by 10000 gives milliseconds and then by 1000 gives
            // seconds.
            riqi1 = riqi1 / 10000 / 1000;
            Debug.WriteLine(riqi1);

        }
        private void fa_song(int bao_xu_hao)
        {
            List<byte> zhen;
            // The strict comparison sends the final slice, even a full 4000-byte one, through the
            // else branch with its computed length.
            if (bao_xu_hao * 4000 + 4000 < bao.Count)
            {
                zhen = bao.GetRange(bao_xu_hao * 4000, 4000);
                zhen.Insert(0, 0xAB);
                zhen.Insert(1, 0x65);
                // Bytes 15 and 0xA8 form 0x0FA8 = 4008, the length of 4000 data bytes plus 8
                // framing bytes, matching chang_du + 8 below.
                zhen.Insert(2, 15);
                zhen.Insert(3, 0xA8);
                zhen.Insert(4, (byte)(bao_xu_hao >> 8));
                zhen.Insert(5, (byte)bao_xu_hao); //第几个包
                zhen.Add(0);
                zhen.Add(0);
                if (bao_xu_hao == 200)
                {
                    if (!diu_bao)
                        zhen.RemoveAt(44);
                    diu_bao = true;
                }
            }
            else
            {
                // For example, with 9000 bytes, packet 2 gets 9000 - 8000 = 1000 bytes and packet
                // 3 gets 0, which marks the send as finished.
                int chang_du = bao.Count - bao_xu_hao * 4000;
                if (chang_du > 0)
                {
                    //数据包还没有发完
                    zhen = bao.GetRange(bao_xu_hao * 4000, chang_du);
                    chang_du = chang_du + 8;
                    zhen.Insert(0, 0xAB);
                    zhen.Insert(1, 0x65);
                    zhen.Insert(2, (byte)(chang_du >> 8));
                    zhen.Insert(3, (byte)chang_du);
                    zhen.Insert(4, (byte)(bao_xu_hao >> 8));
                    zhen.Insert(5, (byte)bao_xu_hao); //第几个包
                    zhen.Add(0);
                    zhen.Add(0);
                }
                else
                {
                    //包已经发送完成
                    fa_wan = true;    
                    return;
                }
            }
           // The frame goes out as 6 header bytes, the data, and two zero bytes.
           Quan_ju.she_bei.ming_ling_fa_shu_ju(zhen.ToArray());
            Debug.WriteLine("[]"+zhen[zhen.Count-4]);
            Debug.WriteLine("[]" + zhen[zhen.Count - 3]);
        }
    }
}
