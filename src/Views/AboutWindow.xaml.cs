/*
 * Fills the About window once, in the constructor, from the shared LicenseManager and the entry
 * assembly's version. The fields do not refresh if the license status changes while the window is
 * open.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using LogAnalyzer.Core.Services;

namespace LogAnalyzer.Core.Views
{
    /// <summary>
    /// 关于窗口 - 显示版本和授权状态
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();

            var license = LicenseManager.Instance;
            VersionText.Text = $"版本 {Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3)}";
            LicenseStatusText.Text = license.GetStatusText();
            // GetStatusColor must return a string that ColorConverter accepts, such as #RRGGBB;
            // otherwise the conversion throws and the window is not built.
            LicenseStatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(license.GetStatusColor()));
            LicenseKeyText.Text = license.MaskedLicenseKey;
            DeviceText.Text = $"{license.DeviceCount} / {license.DeviceLimit}";
            ExpireTimeText.Text = license.ExpireTime;
            LastCheckTimeText.Text = license.LastCheckTime.ToString("yyyy-MM-dd HH:mm:ss");
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
