namespace 激光雕刻机
{
    /// <summary>
    /// 全局数据
    /// </summary>
    static class Quan_ju
    {
        /// <summary>
        /// 已连接的雕刻机串口
        /// </summary>
        public static She_bei she_bei;
        /// <summary>
        /// 雕刻机最近上报的状态
        /// </summary>
        public static Diao_ke_ji diao_ke_ji = new Diao_ke_ji();
        //位图（wt）和矢量（sl）的功率、深度，雕刻次数
        public static int gong_lv_wt = 100, shen_du_wt = 10, gong_lv_sl = 100, shen_du_sl = 10, diao_ke_ci_shu = 1;
        /// <summary>
        /// 升级进度（百分比）和升级完成标记
        /// </summary>
        public static volatile int jin_du;
        public static volatile bool wan_cheng;

        public static bool is_IAP() => diao_ke_ji.is_IAP();
        public static int qu_zhuang_tai() => diao_ke_ji.qu_zhuang_tai();
    }

    /// <summary>
    /// 雕刻机状态：0 初始化完成，1 擦除中，2 等待第 bao_xu_hao 个包，3 忙
    /// </summary>
    class Diao_ke_ji
    {
        public volatile bool IAP;
        public volatile int zhuang_tai;
        public volatile int bao_xu_hao;

        public bool is_IAP() => IAP;
        public int qu_zhuang_tai() => zhuang_tai;
    }
}
