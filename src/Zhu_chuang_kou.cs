/*
 * Main window: four buttons (connect, open image, engrave and upgrade firmware), and clicking the
 * picture records vector points. Engraving and upgrading run on background threads through
 * hou_tai, which report their text back to the label with BeginInvoke. Upgrade progress takes a
 * different route: a 200 ms UI-thread timer polls Quan_ju.jin_du and wan_cheng.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace 激光雕刻机
{
    /// <summary>
    /// 主窗口
    /// </summary>
    class Zhu_chuang_kou : Form
    {
        Label xin_xi = new Label { Dock = DockStyle.Bottom };
        FlowLayoutPanel an_niu_lan = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        PictureBox tu_kuang = new PictureBox { Dock = DockStyle.Fill, BackColor = Color.White };
        ProgressBar jin_du_tiao = new ProgressBar { Dock = DockStyle.Bottom };
        /// <summary>
        /// This WinForms timer ticks on the UI thread, so its handler can set controls directly.
        /// </summary>
        System.Windows.Forms.Timer ji_shi = new System.Windows.Forms.Timer { Interval = 200 };
        /// <summary>
        /// 在图上点出的矢量点
        /// </summary>
        List<Point> shi_liang = new List<Point>();

        [STAThread]
        static void Main()
        {
            Application.Run(new Zhu_chuang_kou());
        }

        Zhu_chuang_kou()
        {
            Text = "激光雕刻机";
            Size = new Size(800, 600);
            // Docking is laid out from the last added control to the first. The button bar takes
            // the top, the label the very bottom, the progress bar sits above the label, and the
            // picture, added first, fills what is left.
            Controls.Add(tu_kuang);
            Controls.Add(jin_du_tiao);
            Controls.Add(xin_xi);
            Controls.Add(an_niu_lan);
            an_niu("连接", lian_jie);
            an_niu("打开图片", da_kai);
            an_niu("雕刻", diao_ke);
            an_niu("升级固件", sheng_ji);
            tu_kuang.MouseClick += (s, e) =>
            {
                // With the PictureBox's default Normal size mode the image is drawn unscaled at
                // 0,0, so these client coordinates match image pixels.
                shi_liang.Add(e.Location);
                xin_xi.Text = "矢量点：" + shi_liang.Count;
            };
            ji_shi.Tick += (s, e) =>
            {
                // ProgressBar.Value throws for values outside 0..100 (the default range).
                jin_du_tiao.Value = Quan_ju.jin_du;
                if (Quan_ju.wan_cheng)
                {
                    // Only wan_cheng stops the timer; an error reported through hou_tai does not.
                    ji_shi.Stop();
                    xin_xi.Text = "升级完成";
                }
            };
        }

        void an_niu(string wen_zi, Action dong_zuo)
        {
            Button b = new Button { Text = wen_zi, AutoSize = true };
            b.Click += (s, e) => dong_zuo();
            an_niu_lan.Controls.Add(b);
        }

        void lian_jie()
        {
            // Any previous connection is closed before a new one is searched for, so the port can
            // be opened again.
            Quan_ju.she_bei?.guan_bi();
            xin_xi.Text = Sheng_ji.lian_jie() ? "已找到雕刻机" : "未找到雕刻机";
        }

        void da_kai()
        {
            OpenFileDialog dui_hua = new OpenFileDialog { Filter = "图片|*.bmp;*.png;*.jpg;*.gif|全部|*.*" };
            if (dui_hua.ShowDialog() == DialogResult.OK)
                tu_kuang.Image = new Bitmap(dui_hua.FileName);
        }

        /// <summary>
        /// 图片放在 0,0，矢量框是包住所有矢量点的矩形；没打开图片时只雕矢量点
        /// </summary>
        void diao_ke()
        {
            // The image and the points are copied on the UI thread, so the worker thread never
            // touches the control's image or the list that the click handler keeps growing.
            Bitmap tu = tu_kuang.Image == null ? null : new Bitmap(tu_kuang.Image);
            List<Point> dian = shi_liang.ToList();
            int x = 0, y = 0, kuan = 0, gao = 0;
            // Example: points (5,6), (70,8) and (40,300) give x=5, y=6, kuan=65, gao=294. With no
            // points all four stay 0.
            if (dian.Count > 0)
            {
                x = dian.Min(d => d.X);
                y = dian.Min(d => d.Y);
                kuan = dian.Max(d => d.X) - x;
                gao = dian.Max(d => d.Y) - y;
            }
            hou_tai(() =>
            {
                new Diao_ke().diao_ke(tu, 0, 0, dian, x, y, kuan, gao);
                tu?.Dispose();
                xian_shi("雕刻数据已发送");
            });
        }

        void sheng_ji()
        {
            // Cleared before the timer starts, so a true left from an earlier run cannot stop the
            // timer on its first tick.
            Quan_ju.wan_cheng = false;
            ji_shi.Start();
            hou_tai(new Sheng_ji().sheng);
        }

        /// <summary>
        /// 在界面线程外运行，出错时显示在信息栏
        /// </summary>
        void hou_tai(Action gong_zuo)
        {
            xin_xi.Text = "发送中…";
            // Marked as a background thread, so closing the window does not wait for a transfer
            // that is still running.
            new Thread(() =>
            {
                try
                {
                    gong_zuo();
                }
                catch (Exception e)
                {
                    xian_shi("出错：" + e.Message);
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// BeginInvoke queues the update on the UI thread without waiting for it, and it needs the
        /// window handle to exist.
        /// </summary>
        void xian_shi(string wen_zi) => BeginInvoke((Action)(() => xin_xi.Text = wen_zi));
    }
}
