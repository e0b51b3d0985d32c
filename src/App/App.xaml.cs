/*
 * Gates startup on a license check. Settings come from license.json beside the executable, the
 * startup report with the three-part assembly version goes to the license service, and its answer
 * updates the shared LicenseManager. Any exception on that path, such as a missing file, bad JSON
 * or a failed request, marks the license invalid with its message. An invalid license then shows
 * its status in an error box and shuts the app down instead of opening MainWindow.
 */
using System.IO;
using System.Windows;
using LogAnalyzer.Core.Config;
using LogAnalyzer.Core.Services;
using LogAnalyzer.Core.Views;
using Newtonsoft.Json;

namespace LogAnalyzer.Core
{
    /// <summary>
    /// 程序入口 - 验证授权后打开主窗口
    /// </summary>
    public partial class App : Application
    {
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var license = LicenseManager.Instance;
            try
            {
                var configPath = Path.Combine(AppContext.BaseDirectory, "license.json");
                license.Config = JsonConvert.DeserializeObject<LicenseConfig>(File.ReadAllText(configPath)) ?? new LicenseConfig();
                var version = GetType().Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
                var service = new LicenseService(license.Config.ApiUrl, license.Config.LicenseKey, version);
                license.UpdateLicenseStatus(await service.ReportStartupAsync(startupArgs: e.Args));
            }
            catch (Exception ex)
            {
                license.SetLicenseInvalid(ex.Message);
            }

            if (!license.IsLicenseValid)
            {
                MessageBox.Show(license.GetStatusText(), "授权验证", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
                return;
            }

            new MainWindow().Show();
        }
    }
}
