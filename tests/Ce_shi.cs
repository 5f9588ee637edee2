using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace 激光雕刻机
{
    /// <summary>
    /// 要在 stubs/mo_ni.sh 下运行：雕刻机替身在串口另一端
    /// </summary>
    public class Ce_shi : IDisposable
    {
        static string mu_lu = Environment.GetEnvironmentVariable("MO_NI_MU_LU");

        public Ce_shi()
        {
            Assert.True(Sheng_ji.lian_jie());
        }

        public void Dispose()
        {
            Quan_ju.she_bei.guan_bi();
        }

        [Fact]
        public void Lian_jie_zhao_dao_diao_ke_ji()
        {
            Assert.True(Quan_ju.she_bei.yi_lian_jie);
            Assert.False(Quan_ju.is_IAP());
        }

        /// <summary>
        /// Example: (0,0) is black and (1,0) is white. Column 99, the last column of the 100-wide
        /// image, is always black and sits next to the 4 padding bits of each 13-byte row.
        /// </summary>
        static bool an(int x, int y) => (x * 3 + y * 7) % 5 == 0 || x == 99;

        static string[] diao_ke(Bitmap tu, List<Point> dian, int x, int y, int kuan, int gao)
        {
            new Diao_ke().diao_ke(tu, 0, 0, dian, x, y, kuan, gao);
            deng(() => Quan_ju.qu_zhuang_tai() == 0);
            return File.ReadAllLines(Path.Combine(mu_lu, "diao_ke.txt"));
        }

        static void deng(Func<bool> dao)
        {
            // Polls at most 500 times, 10 ms apart (about 5 s), and does not fail on timeout; the
            // asserts that follow do.
            for (int i = 0; i < 500 && !dao(); i++) Thread.Sleep(10);
        }

        [Fact]
        public void Diao_ke_tu_he_shi_liang()
        {
            //宽100不是8的倍数，每行13字节，330行共4290字节，超过一个包
            Bitmap tu = new Bitmap(100, 330);
            for (int y = 0; y < 330; y++)
                for (int x = 0; x < 100; x++)
                    tu.SetPixel(x, y, an(x, y) ? Color.Black : Color.White);
            List<Point> dian = new List<Point> { new Point(5, 6), new Point(70, 8), new Point(40, 300) };
            string[] wen_ben = diao_ke(tu, dian, 5, 6, 65, 294);
            // 4324 = 34 + 4290, so the vector points are placed right after the bitmap; in the
            // points-only test the same field is 34.
            Assert.Equal(new[] { "2 1 0 0 100 330 34 100 10 5 6 65 294 4324 100 10 3 1", "5,6", "70,8", "40,300" }, wen_ben);
            byte[] pbm = File.ReadAllBytes(Path.Combine(mu_lu, "diao_ke.pbm"));
            Assert.Equal("P4\n100 330\n", System.Text.Encoding.ASCII.GetString(pbm, 0, 11));
            // The header "P4\n100 330\n" is 11 bytes.
            Assert.Equal(11 + 4290, pbm.Length);
            for (int y = 0; y < 330; y++)
                for (int x = 0; x < 100; x++)
                    Assert.True(an(x, y) == ((pbm[11 + y * 13 + x / 8] & (0x80 >> x % 8)) != 0), x + "," + y);
        }

        [Fact]
        public void Diao_ke_zhi_you_shi_liang()
        {
            string[] wen_ben = diao_ke(null, new List<Point> { new Point(300, 2), new Point(1, 400) }, 1, 2, 299, 398);
            Assert.Equal(new[] { "1 1 0 0 0 0 34 100 10 1 2 299 398 34 100 10 2 1", "300,2", "1,400" }, wen_ben);
        }

        static void sheng_ji(int chang)
        {
            byte[] rom = new byte[chang];
            // Seeding with the length makes each test's firmware reproducible.
            new Random(chang).NextBytes(rom);
            string mu = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(mu);
            File.WriteAllBytes(Path.Combine(mu, "rom.bin"), rom);
            // sheng runs with this folder as the working directory, where rom.bin was just
            // written.
            Directory.SetCurrentDirectory(mu);
            Quan_ju.wan_cheng = false;
            new Sheng_ji().sheng();
            deng(() => !Quan_ju.is_IAP());
            Assert.True(Quan_ju.wan_cheng);
            Assert.Equal(100, Quan_ju.jin_du);
            //补 0xFF 到下一个整 KB
            byte[] yu_qi = rom.Concat(Enumerable.Repeat((byte)0xFF, (1024 - chang % 1024) % 1024)).ToArray();
            Assert.Equal(yu_qi, File.ReadAllBytes(Path.Combine(mu_lu, "gu_jian.bin")));
        }

        [Fact]
        public void Sheng_ji_gu_jian()
        {
            sheng_ji(3000);
        }

        /// <summary>
        /// 第200个包被故意截掉一个字节：替身丢掉它，主机超时（约25秒）后重发
        /// </summary>
        [Fact]
        public void Sheng_ji_di_200_bao_chong_fa()
        {
            sheng_ji(205 * 1024 + 500);
        }
    }
}
