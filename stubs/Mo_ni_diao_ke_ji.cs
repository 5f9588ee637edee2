// 雕刻机替身（stand-in）：不是真机，也不是固件的重写。它在伪终端的另一端（由 mo_ni.sh 用 socat 接到
// 标准输入输出）按串口协议应答：上报状态，收任务头和数据包，把收到的雕刻任务和固件记到文件夹里。
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

class Mo_ni_diao_ke_ji
{
    static Stream chu = Console.OpenStandardOutput();
    static BlockingCollection<int> ru = new BlockingCollection<int>();
    static string mu_lu;
    static bool IAP;
    static int zhuang_tai, bao_xu_hao;
    static int[] tou = new int[0];
    static List<byte> shu_ju = new List<byte>();

    static void Main(string[] a)
    {
        mu_lu = a[0];
        new Thread(() =>
        {
            Stream s = Console.OpenStandardInput();
            byte[] b = new byte[8192];
            int n;
            while ((n = s.Read(b, 0, b.Length)) > 0)
                for (int i = 0; i < n; i++) ru.Add(b[i]);
            ru.CompleteAdding();
        }) { IsBackground = true }.Start();
        int c;
        while (ru.TryTake(out c, -1))
        {
            if (c != 0xAB) continue;
            List<byte> zhen = new List<byte> { 0xAB };
            //帧中间停顿200毫秒算断帧
            while ((zhen.Count < 4 || zhen.Count < (zhen[2] << 8 | zhen[3])) && ru.TryTake(out c, 200))
                zhen.Add((byte)c);
            int n = zhen.Count;
            if (n >= 6 && n == (zhen[2] << 8 | zhen[3]) && he(zhen, n - 2) == (zhen[n - 2] << 8 | zhen[n - 1]))
                chu_li(zhen[1], zhen.GetRange(4, n - 6));
            //断帧、坏帧丢掉，照样上报，雕刻机还要同一个包
            bao_gao();
        }
    }

    static int he(List<byte> b, int n) => b.Take(n).Sum(x => x) & 0xFFFF;

    static void chu_li(int ming_ling, List<byte> d)
    {
        switch (ming_ling)
        {
            case 0x61: IAP = true; break;
            case 0x62: zhuang_tai = 0; break;
            case 0x63:
                if (zhuang_tai != 0) break;
                tou = Enumerable.Range(0, d.Count / 2).Select(i => d[i * 2] << 8 | d[i * 2 + 1]).ToArray();
                shu_ju.Clear();
                zhuang_tai = 1;
                bao_gao();
                Thread.Sleep(100); //擦除
                zhuang_tai = 2;
                bao_xu_hao = 0;
                break;
            case 0x65:
            case 0x68:
                if (zhuang_tai == 2 && (d[0] << 8 | d[1]) == bao_xu_hao)
                {
                    shu_ju.AddRange(d.Skip(2));
                    bao_xu_hao++;
                }
                break;
            case 0x64:
                ji_lu();
                zhuang_tai = 0;
                break;
            case 0x66:
                File.WriteAllBytes(Path.Combine(mu_lu, "gu_jian.bin"), shu_ju.ToArray());
                IAP = false;
                zhuang_tai = 0;
                break;
        }
    }

    /// <summary>
    /// 记下雕刻任务：任务头和矢量点写成文本，位图写成 PBM。数据在 flash 里从第34字节起，
    /// 位图在 tou[6]，矢量点在 tou[13]，点数 tou[16]
    /// </summary>
    static void ji_lu()
    {
        int kuan = tou[4], gao = tou[5], wei_tu = (kuan + 7) / 8 * gao;
        StringBuilder w = new StringBuilder(string.Join(" ", tou) + "\n");
        for (int i = 0; i < tou[16]; i++)
        {
            int p = tou[13] - 34 + i * 4;
            w.AppendFormat("{0},{1}\n", shu_ju[p] << 8 | shu_ju[p + 1], shu_ju[p + 2] << 8 | shu_ju[p + 3]);
        }
        File.WriteAllText(Path.Combine(mu_lu, "diao_ke.txt"), w.ToString());
        byte[] pbm = Encoding.ASCII.GetBytes("P4\n" + kuan + " " + gao + "\n").Concat(shu_ju.Skip(tou[6] - 34).Take(wei_tu)).ToArray();
        File.WriteAllBytes(Path.Combine(mu_lu, "diao_ke.pbm"), pbm);
    }

    /// <summary>
    /// 状态帧：AB 70 00 0A IAP 状态 包序号(2) 校验(2)
    /// </summary>
    static void bao_gao()
    {
        List<byte> zhen = new List<byte> { 0xAB, 0x70, 0, 10, (byte)(IAP ? 1 : 0), (byte)zhuang_tai, (byte)(bao_xu_hao >> 8), (byte)bao_xu_hao };
        int h = he(zhen, 8);
        zhen.Add((byte)(h >> 8));
        zhen.Add((byte)h);
        chu.Write(zhen.ToArray(), 0, 10);
        chu.Flush();
    }
}
