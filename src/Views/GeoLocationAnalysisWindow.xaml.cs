/*
 * Shows one geolocation result set in a window and turns it into a plain-text report when asked.
 * The constructor wraps the data in a view model that becomes the data context, and shows a notice
 * when the data reports no geolocation. The export handler asks for a path, calls GenerateReport,
 * and writes the text out. GenerateReport reads the view model's GeoData rather than the
 * constructor argument. Any failure along the export path ends in an error box instead of
 * propagating.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using LogAnalyzer.Core.Models;
using LogAnalyzer.Core.ViewModels;

namespace LogAnalyzer.Core.Views
{
    /// <summary>
    /// GeoLocationAnalysisWindow.xaml 的交互逻辑
    /// </summary>
    public partial class GeoLocationAnalysisWindow : Window
    {
        /// <summary>
        /// Set once in the constructor and also used as the window's data context; GenerateReport
        /// takes all of its data from here.
        /// </summary>
        private readonly GeoLocationViewModel _viewModel;

        public GeoLocationAnalysisWindow(GeoLocationData geoData)
        {
            InitializeComponent();

            _viewModel = new GeoLocationViewModel(geoData);
            DataContext = _viewModel;

            // 检查是否有地理位置数据
            if (!geoData.HasGeoData)
            {
                // MessageBox.Show blocks until it is dismissed and runs inside the constructor, so
                // the notice appears before the window is shown; the window is still built and can
                // open with empty data.
                MessageBox.Show(
                    "当前分析结果中没有地理位置数据。\n\n" +
                    "可能的原因：\n" +
                    "1. 日志中没有有效的IP地址\n" +
                    "2. IP地理位置查询失败\n" +
                    "3. 地理位置分析未启用",
                    "提示",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// 导出报告按钮点击事件
        /// </summary>
        private void ExportReport_Click(object sender, RoutedEventArgs e)
        {
            // The try wraps the dialog, report building and file write, so an I/O or access error
            // becomes an error box rather than an unhandled exception in the click handler.
            try
            {
                // 创建保存文件对话框
                var saveDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "文本文件 (*.txt)|*.txt|CSV文件 (*.csv)|*.csv|所有文件 (*.*)|*.*",
                    DefaultExt = "txt",
                    FileName = $"地理位置分析报告_{DateTime.Now:yyyyMMdd_HHmmss}"
                };

                // ShowDialog returns a nullable bool, and comparing to true treats both cancel
                // (false) and null as doing nothing. The default name carries a timestamp to the
                // second, so repeated exports get distinct suggested names.
                if (saveDialog.ShowDialog() == true)
                {
                    // 生成报告内容
                    string reportContent = GenerateReport();

                    // 保存到文件
                    File.WriteAllText(saveDialog.FileName, reportContent, System.Text.Encoding.UTF8);

                    // Reached only after WriteAllText returns. The file holds the same aligned
                    // text whichever filter was picked, so a .csv name gets no comma-separated
                    // content. Encoding.UTF8 prefixes a byte-order mark.
                    MessageBox.Show(
                        $"报告已成功导出到：\n{saveDialog.FileName}",
                        "导出成功",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"导出报告失败：{ex.Message}",
                    "错误",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 生成地理位置分析报告
        /// </summary>
        private string GenerateReport()
        {
            // Guards against a null GeoData in the view model; the caller writes this one-line
            // text to the file like any other report.
            if (_viewModel.GeoData == null)
            {
                return "没有可用的地理位置数据";
            }

            var report = new System.Text.StringBuilder();
            var geoData = _viewModel.GeoData;

            // 报告标题
            report.AppendLine("═══════════════════════════════════════════════════════");
            report.AppendLine("              地理位置分析报告");
            report.AppendLine("═══════════════════════════════════════════════════════");
            report.AppendLine();
            report.AppendLine($"报告生成时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            report.AppendLine();

            // 统计概览
            report.AppendLine("───────────────────────────────────────────────────────");
            report.AppendLine("统计概览");
            report.AppendLine("───────────────────────────────────────────────────────");
            // N0 groups thousands with no decimals using the current culture, so 12345 becomes
            // "12,345". F1 keeps one decimal, so 87.26 prints as 87.3.
            report.AppendLine($"总IP数量：{geoData.TotalUniqueIps:N0}");
            report.AppendLine($"已定位IP：{geoData.IpsGeolocated:N0}");
            report.AppendLine($"定位成功率：{geoData.GeolocatedPercentage:F1}%");
            report.AppendLine();

            // Top 国家列表
            if (geoData.TopCountries != null && geoData.TopCountries.Any())
            {
                report.AppendLine("───────────────────────────────────────────────────────");
                report.AppendLine("Top 10 国家（按IP数）");
                report.AppendLine("───────────────────────────────────────────────────────");
                // A negative alignment left-justifies and pads: rank 1 becomes "1" plus five
                // spaces, and a name fills 30 characters. Longer values are not cut and push the
                // later columns right.
                report.AppendLine($"{"排名",-6}{"国家",-30}{"IP数",-10}");
                report.AppendLine(new string('─', 50));

                int rank = 1;
                // Take(10) caps the rows at ten, and a shorter list prints just its entries. Ranks
                // count from 1 in the list's own order, so the ordering comes from the data as
                // given.
                foreach (var country in geoData.TopCountries.Take(10))
                {
                    report.AppendLine($"{rank,-6}{country.Country,-30}{country.Count,-10}");
                    rank++;
                }
                report.AppendLine();
            }

            // Top 省份列表
            if (geoData.TopProvinces != null && geoData.TopProvinces.Any())
            {
                report.AppendLine("───────────────────────────────────────────────────────");
                report.AppendLine("Top 10 省份/州");
                report.AppendLine("───────────────────────────────────────────────────────");
                report.AppendLine($"{"排名",-6}{"省份/州",-30}{"IP数",-10}");
                report.AppendLine(new string('─', 50));

                int rank = 1;
                foreach (var province in geoData.TopProvinces.Take(10))
                {
                    report.AppendLine($"{rank,-6}{province.Province,-30}{province.Count,-10}");
                    rank++;
                }
                report.AppendLine();
            }

            // Top 城市列表
            if (geoData.TopCities != null && geoData.TopCities.Any())
            {
                report.AppendLine("───────────────────────────────────────────────────────");
                report.AppendLine("Top 10 城市");
                report.AppendLine("───────────────────────────────────────────────────────");
                report.AppendLine($"{"排名",-6}{"城市",-30}{"IP数",-10}");
                report.AppendLine(new string('─', 50));

                int rank = 1;
                foreach (var city in geoData.TopCities.Take(10))
                {
                    report.AppendLine($"{rank,-6}{city.City,-30}{city.Count,-10}");
                    rank++;
                }
                report.AppendLine();
            }

            // 按请求量排序的国家列表
            if (geoData.IpGeoDistribution?.TopCountries != null && geoData.IpGeoDistribution.TopCountries.Any())
            {
                report.AppendLine("───────────────────────────────────────────────────────");
                report.AppendLine("Top 10 国家（按请求数）");
                report.AppendLine("───────────────────────────────────────────────────────");
                report.AppendLine($"{"排名",-6}{"国家",-30}{"请求数",-10}");
                report.AppendLine(new string('─', 50));

                int rank = 1;
                foreach (var country in geoData.IpGeoDistribution.TopCountries.Take(10))
                {
                    report.AppendLine($"{rank,-6}{country.Country,-30}{country.Requests,-10}");
                    rank++;
                }
                report.AppendLine();
            }

            report.AppendLine("═══════════════════════════════════════════════════════");
            report.AppendLine("                   报告结束");
            report.AppendLine("═══════════════════════════════════════════════════════");

            return report.ToString();
        }

        /// <summary>
        /// 关闭按钮点击事件
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Closes this window; the report survives only if it was exported earlier, since
            // nothing here keeps it.
            Close();
        }
    }
}
