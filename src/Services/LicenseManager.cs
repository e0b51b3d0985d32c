/*
 * Holds process-wide licence state in one lazily created instance: status text, device limit and
 * count, expiry text, last check time and two permission flags taken from a licence response.
 * UpdateLicenseStatus marks the licence valid and copies a response in, SetLicenseInvalid records
 * a failure reason, and GetStatusText and GetStatusColor map the current state to display text and
 * a hex colour. Until either update method runs, the state is the unverified defaults set by the
 * private constructor.
 */
using System;

namespace LogAnalyzer.Core.Services
{
    /// <summary>
    /// 授权管理器 - 单例类
    /// </summary>
    public class LicenseManager
    {
        /// <summary>
        /// Created on first access of Instance.
        /// </summary>
        private static LicenseManager _instance;
        private static readonly object _lock = new object();

        public static LicenseManager Instance
        {
            get
            {
                // The outer check skips the lock once the instance exists; the inner check stops
                // two threads that both saw null from each creating an instance.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new LicenseManager();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Private so Instance is the only way to obtain the object.
        /// </summary>
        private LicenseManager()
        {
            IsLicenseValid = false;
            LicenseStatus = "未验证";
            DeviceLimit = 0;
            DeviceCount = 0;
            ExpireTime = "未知";
            LastCheckTime = DateTime.Now;
        }

        public bool IsLicenseValid { get; set; }
        public string LicenseStatus { get; set; }
        public int DeviceLimit { get; set; }
        public int DeviceCount { get; set; }
        public string ExpireTime { get; set; }
        public DateTime LastCheckTime { get; set; }
        /// <summary>
        /// Not set by the constructor, so it stays null until assigned; MaskedLicenseKey handles
        /// that case.
        /// </summary>
        public Config.LicenseConfig Config { get; set; }
        public bool AllowUnactivated { get; set; }
        public bool AllowOffline { get; set; }

        /// <summary>
        /// 掩码版 LicenseKey（前10位...后10位）
        /// </summary>
        public string MaskedLicenseKey
        {
            get
            {
                if (string.IsNullOrEmpty(Config?.LicenseKey))
                    return "未配置";

                string key = Config.LicenseKey;
                // Keys of 20 characters or fewer are returned whole; longer ones keep the first
                // and last ten, e.g. a 26-character key shows 10 characters, "...", then the final
                // 10.
                if (key.Length > 20)
                {
                    return key.Substring(0, 10) + "..." + key.Substring(key.Length - 10);
                }
                return key;
            }
        }

        /// <summary>
        /// 设置授权状态
        /// </summary>
        public void UpdateLicenseStatus(LicenseResponse response)
        {
            // Marks the licence valid whatever status the response carries, so an "expired" or
            // "disabled" status is shown through the switch in GetStatusText rather than as
            // unauthorised.
            IsLicenseValid = true;
            LicenseStatus = response.LicenseStatus;
            // Missing counts become 0.
            DeviceLimit = response.DeviceLimit ?? 0;
            DeviceCount = response.DeviceCount ?? 0;
            ExpireTime = response.ExpireTime;
            LastCheckTime = DateTime.Now;
            AllowUnactivated = response.IsAllowUnactivated();
            AllowOffline = response.IsAllowOffline();
        }

        /// <summary>
        /// 设置验证失败状态
        /// </summary>
        public void SetLicenseInvalid(string reason = "验证失败")
        {
            // Only validity, status and check time change; device counts, expiry and the Allow
            // flags keep their previous values.
            IsLicenseValid = false;
            LicenseStatus = reason;
            LastCheckTime = DateTime.Now;
        }

        /// <summary>
        /// 获取状态文本
        /// </summary>
        public string GetStatusText()
        {
            // When invalid, LicenseStatus holds the reason from SetLicenseInvalid or the
            // constructor default, shown after the prefix.
            if (!IsLicenseValid)
            {
                return $"未授权 - {LicenseStatus}";
            }

            // Cases match exact lowercase strings; any other status, including a differently cased
            // one, reaches the default and is shown as it is.
            switch (LicenseStatus)
            {
                case "active":
                    return "✅ 已授权";
                case "expired":
                    return "⚠ 已过期";
                case "disabled":
                    return "❌ 已禁用";
                default:
                    return $"状态: {LicenseStatus}";
            }
        }

        /// <summary>
        /// 获取状态颜色
        /// </summary>
        public string GetStatusColor()
        {
            // Same case split as GetStatusText, so the text and colour agree for every state.
            if (!IsLicenseValid)
            {
                return "#F44336"; // 红色
            }

            switch (LicenseStatus)
            {
                case "active":
                    return "#4CAF50"; // 绿色
                case "expired":
                    return "#FF9800"; // 橙色
                case "disabled":
                    return "#F44336"; // 红色
                default:
                    return "#9E9E9E"; // 灰色
            }
        }
    }
}
