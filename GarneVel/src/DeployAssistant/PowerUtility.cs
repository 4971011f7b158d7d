using System;
using System.Runtime.InteropServices;

namespace DeployAssistant
{
    /// <summary>
    /// 電源状態の取得機能を提供するユーティリティクラス
    /// </summary>
    internal static class PowerUtility
    {
        // **********
        // DLLインポート
        // **********

        /// <summary>
        /// ウィンドウハンドルを使用する場合に使用する指定
        /// </summary>
        public const Int32 DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;

        /// <summary>
        /// WM_POWERBROADCAST
        /// </summary>
        public const Int32 WM_POWERBROADCAST = 0x0218;

        /// <summary>
        /// PBT_POWERSETTINGCHANGE
        /// </summary>
        public const Int32 PBT_POWERSETTINGCHANGE = 0x8013;

        /// <summary>
        /// PBT_APMSUSPEND
        /// </summary>
        public const int PBT_APMSUSPEND = 0x0004;

        /// <summary>
        /// コンソール画面の有効状態
        /// </summary>
        public static Guid GUID_CONSOLE_DISPLAY_STATE = new Guid(0x6fe69556, 0x704a, 0x47a0, 0x8f, 0x24, 0xc2, 0x8d, 0x93, 0x6f, 0xda, 0x47);

        /// <summary>
        /// 電源通知メッセージ登録
        /// </summary>
        /// <param name="hRecipient">ウィンドウのハンドル、またはサービスステータスハンドル</param>
        /// <param name="PowerSettingGuid">設定変更通知するGuid</param>
        /// <param name="Flags">フラグ</param>
        /// <returns>通知ハンドル（NULL エラー）</returns>
        [DllImport("User32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr RegisterPowerSettingNotification(
            IntPtr hRecipient,
            ref Guid PowerSettingGuid,
            Int32 Flags
        );

        /// <summary>
        /// 電源通知メッセージ登録解除
        /// </summary>
        /// <param name="handle">登録したときに返却された通知ハンドル</param>
        /// <returns>成功すると0以外、失敗すると0</returns>
        [DllImport("User32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Boolean UnregisterPowerSettingNotification(
            IntPtr handle
        );

        /// <summary>
        /// 変更された設定情報を保持する構造体
        /// </summary>
        [StructLayoutAttribute(LayoutKind.Sequential, Pack = 4)]
        public struct POWERBROADCAST_SETTING
        {
            /// <summary>
            /// 設定値の種類を示す GUID
            /// </summary>
            public Guid PowerSetting;

            /// <summary>
            /// Dataの長さ
            /// </summary>
            public UInt32 DataLength;

            /// <summary>
            /// 設定値が格納されたデータを指す可変長配列の先頭
            /// </summary>
            public byte Data;
        }
    }
}
