using System;

namespace PolicyRegister
{
    /// <summary>
    /// 利用しているルートクラス
    /// </summary>
    public class UsedRoot
    {
        /// <summary>
        /// コンストラクタ
        /// 全ルートのフラグを flg で初期化する
        /// </summary>
        /// <param name="flg"></param>
        public UsedRoot(Boolean flg)
        {
            // Main passes false, so a route counts only when its argument is given as "1".
            this.Normal = this.HGW = this.NGW = this.FGW = flg;
        }

        // それぞれポリシー取り込みに利用したルート
        public Boolean Normal;      // NORMAL ルートを利用した際のみ true
        public Boolean HGW;         // HGW ルートを利用した際のみ true
        public Boolean NGW;         // NGW ルートを利用した際のみ true
        public Boolean FGW;         // FGW ルートを利用した際のみ true
    }
}
