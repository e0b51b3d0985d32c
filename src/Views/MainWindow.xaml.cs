/*
 * Code-behind for the main window that runs a log analysis and shows its results. The constructor
 * builds one view model and makes it the DataContext. Browse, drag-and-drop, date buttons and the
 * advanced filter dialog only put settings into the text box or onto that view model.
 * StartButton_Click then awaits the analysis with a progress callback and copies each part of
 * CurrentResult into named controls; the export and geo-detail handlers read the same
 * CurrentResult later. Start and Stop swap enabled states, and the export buttons disable
 * themselves while they write a file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LogAnalyzer.Core.Models;
using LogAnalyzer.Core.ViewModels;
using Microsoft.Win32;
using Serilog;

namespace LogAnalyzer.Core.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One view model for the whole life of the window. It is also the DataContext, so XAML
        /// bindings and this code-behind read and write the same object. CurrentResult keeps the
        /// latest run, which the export and geo-detail handlers use until another analysis replaces
        /// it.
        /// </summary>
        private readonly MainWindowViewModel _viewModel;

        public MainWindow()
        {
            // Must run first: the named controls used below and in every handler are only created
            // by InitializeComponent.
            InitializeComponent();
            _viewModel = new MainWindowViewModel();
            DataContext = _viewModel;
            Log.Information("主窗口已初始化");
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            var openDialog = new OpenFileDialog
            {
                Filter = "日志文件 (*.log)|*.log|文本文件 (*.txt)|*.txt|所有文件 (*.*)|*.*",
                Title = "选择日志文件"
            };

            // ShowDialog returns a nullable bool. Comparing with true treats both Cancel (false)
            // and null as "no file chosen", so the text box keeps its old path.
            if (openDialog.ShowDialog() == true)
            {
                FilePathTextBox.Text = openDialog.FileName;
                Log.Information($"选择文件: {openDialog.FileName}");
            }
        }

        private async void StartButton_Click(object sender, RoutedEventArgs e)
        {
            // The text box is the single source of the path, whether it was typed, browsed or
            // dropped. Both checks stop before any button state changes, so a bad path leaves the
            // UI as it was.
            if (string.IsNullOrWhiteSpace(FilePathTextBox.Text))
            {
                MessageBox.Show("请先选择日志文件！", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!System.IO.File.Exists(FilePathTextBox.Text))
            {
                MessageBox.Show("文件不存在！", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Falls back to "Apache" when nothing is selected or the selected item is not a
            // ComboBoxItem; otherwise the item's Content text is passed as the log type.
            string logType = (LogTypeComboBox.SelectedItem as ComboBoxItem)?.Content.ToString() ?? "Apache";

            // 设置过滤选项
            bool excludeStatic = ExcludeStaticFilesCheckBox.IsChecked == true;
            // The checkbox maps to a fixed comma-separated extension list, or to null when
            // unchecked. IsChecked is a nullable bool, so the indeterminate state counts as
            // unchecked.
            if (excludeStatic)
            {
                _viewModel.ExcludeExtensions = ".png,.jpg,.jpeg,.gif,.css,.js,.ico,.woff,.woff2,.ttf,.svg,.webp,.mp4,.mp3";
            }
            else
            {
                _viewModel.ExcludeExtensions = null;
            }

            string excludePaths = ExcludePathsTextBox.Text?.Trim();
            // Whitespace-only input becomes null rather than an empty string. For example, "
            // /health  " is stored as "/health" and "   " is stored as null.
            _viewModel.ExcludePaths = !string.IsNullOrWhiteSpace(excludePaths) ? excludePaths : null;

            // The buttons are swapped before the await so a second Start cannot begin while a run
            // is pending. The finally block below restores them whether the run succeeds or fails.
            StartButton.IsEnabled = false;
            StopButton.IsEnabled = true;
            ProgressPanel.Visibility = Visibility.Visible;
            AnalysisProgressBar.Value = 0;
            StatusTextBlock.Text = "正在启动分析...";

            try
            {
                // Progress<T> captures the UI SynchronizationContext when it is created here, so
                // each report runs on the UI thread and may touch controls directly. F1 shows one
                // decimal, for example 42.37 is shown as "42.4%".
                var progress = new Progress<double>(value =>
                {
                    AnalysisProgressBar.Value = value;
                    StatusTextBlock.Text = $"分析进度: {value:F1}%";
                });

                // Anything this throws, and any failure while filling the controls below, falls
                // into the same catch. Controls filled before a failure keep their new values.
                await _viewModel.StartAnalysisAsync(FilePathTextBox.Text, logType, progress);

                // 更新概览数据
                TotalRequestsText.Text = _viewModel.TotalRequests;
                // The overview values are already formatted strings on the view model and are
                // copied into the text blocks as they are.
                UniqueVisitorsText.Text = _viewModel.UniqueVisitors;
                TotalBandwidthText.Text = _viewModel.TotalBandwidth;
                ErrorRateText.Text = _viewModel.ErrorRate;
                ExcludedCountText.Text = _viewModel.ExcludedCount;

                // 显示关键发现
                if (_viewModel.CurrentResult != null && _viewModel.CurrentResult.Insights != null && _viewModel.CurrentResult.Insights.Count > 0)
                {
                    // Only the first five insights are shown in this summary panel. The full list
                    // goes to InsightsListControl further down.
                    KeyInsightsPanel.Visibility = Visibility.Visible;
                    KeyInsightsListControl.ItemsSource = _viewModel.CurrentResult.Insights.Take(5);
                }
                else
                {
                    KeyInsightsPanel.Visibility = Visibility.Collapsed;
                }

                // 更新DataGrid数据源
                if (_viewModel.CurrentResult != null)
                {
                    // Most "top" lists are cut to ten rows here. The status-code, method, browser,
                    // OS and security lists are bound in full.
                    StatusCodeGrid.ItemsSource = _viewModel.CurrentResult.StatusCodeDistribution;
                    TopUrlsGrid.ItemsSource = _viewModel.CurrentResult.TopUrls.Take(10);
                    TopIPsGrid.ItemsSource = _viewModel.CurrentResult.TopIPs.Take(10);
                    Top404UrlsGrid.ItemsSource = _viewModel.CurrentResult.Top404Urls.Take(10);
                    TopReferrersGrid.ItemsSource = _viewModel.CurrentResult.TopReferrers.Take(10);
                    MethodDistributionGrid.ItemsSource = _viewModel.CurrentResult.MethodDistribution;
                    FileTypeDistributionGrid.ItemsSource = _viewModel.CurrentResult.FileTypeDistribution.Take(10);
                    
                    // 流量来源分析
                    var seStats = _viewModel.CurrentResult.SearchEngineStats
                        .Select(kv => new { Key = kv.Key, Count = kv.Value })
                        .OrderByDescending(x => x.Count)
                        .ToList();
                    // The search engine dictionary becomes rows sorted by count, highest first.
                    // The displayed total is the sum over every engine, not a top-N slice.
                    SearchEngineStatsGridTraffic.ItemsSource = seStats;
                    SearchEngineVisitsText.Text = seStats.Sum(x => x.Count).ToString("N0");
                    
                    // Only the ten most-visited external domains are listed. The total text on the
                    // next lines still sums every domain's value, so it can exceed the sum of the
                    // visible rows.
                    var externalSitesList = _viewModel.CurrentResult.ExternalSites
                        .Select(kv => new { Domain = kv.Key, VisitCount = kv.Value })
                        .OrderByDescending(x => x.VisitCount)
                        .Take(10)
                        .ToList();
                    ExternalSitesGridTraffic.ItemsSource = externalSitesList;
                    ExternalSitesVisitsText.Text = _viewModel.CurrentResult.ExternalSites.Values.Sum().ToString("N0");
                    
                    DirectVisitsText.Text = _viewModel.CurrentResult.DirectVisits.ToString("N0");
                    
                    // 访问特征分析
                    BrowserStatsGrid.ItemsSource = _viewModel.CurrentResult.BrowserStats;
                    // AvgPagesPerSession is shown with two decimals, for example 3.456 is shown as
                    // "3.46".
                    OsStatsGrid.ItemsSource = _viewModel.CurrentResult.OsStats;
                    TotalSessionsText.Text = _viewModel.CurrentResult.TotalSessions.ToString("N0");
                    AvgPagesPerSessionText.Text = _viewModel.CurrentResult.AvgPagesPerSession.ToString("F2");
                    
                    // 安全与运维
                    SecurityIssuesGrid.ItemsSource = _viewModel.CurrentResult.SecurityIssues;
                    // Each list below is paired with an empty-state text that is made visible only
                    // when its list has zero items.
                    SecurityIssuesCountText.Text = _viewModel.CurrentResult.SecurityIssues.Count.ToString();
                    TotalBotsText.Text = _viewModel.CurrentResult.TotalBots.ToString();
                    TotalAttackAttemptsText.Text = _viewModel.CurrentResult.TotalAttackAttempts.ToString();
                    NoSecurityIssuesText.Visibility = _viewModel.CurrentResult.SecurityIssues.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                    InsightsListControl.ItemsSource = _viewModel.CurrentResult.Insights;
                    NoInsightsText.Visibility = _viewModel.CurrentResult.Insights.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                    
                    // 威胁分析
                    ThreatIPsGrid.ItemsSource = _viewModel.CurrentResult.ThreatIPs;
                    NoThreatIPsText.Visibility = _viewModel.CurrentResult.ThreatIPs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                    
                    BlacklistGrid.ItemsSource = _viewModel.CurrentResult.BlacklistRecommendations;
                    NoBlacklistText.Visibility = _viewModel.CurrentResult.BlacklistRecommendations.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                    
                    AttackPatternsGrid.ItemsSource = _viewModel.CurrentResult.AttackPatterns;
                    NoAttackPatternsText.Visibility = _viewModel.CurrentResult.AttackPatterns.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                    
                    AttackTimelineGrid.ItemsSource = _viewModel.CurrentResult.AttackTimeline;
                    NoAttackTimelineText.Visibility = _viewModel.CurrentResult.AttackTimeline.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                    
                    // 详细数据
                    AccessRecordsGrid.ItemsSource = _viewModel.CurrentResult.DetailedRecords;
                    // The detailed records are bound in full, with no row limit.
                    NoAccessRecordsText.Visibility = _viewModel.CurrentResult.DetailedRecords.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                    
                    var spiderList = _viewModel.CurrentResult.SpiderStats
                        .Select(kv => new { Name = kv.Key, Count = kv.Value })
                        .OrderByDescending(x => x.Count)
                        .ToList();
                    // The same SearchEngineStats dictionary is projected a second time on the next
                    // lines. That second list differs only in its property name, Name instead of
                    // Key.
                    SpiderStatsGrid.ItemsSource = spiderList;
                    
                    var searchEngineList = _viewModel.CurrentResult.SearchEngineStats
                        .Select(kv => new { Name = kv.Key, Count = kv.Value })
                        .OrderByDescending(x => x.Count)
                        .ToList();
                    SearchEngineStatsGrid.ItemsSource = searchEngineList;
                    
                    // 地理位置分析
                    if (_viewModel.CurrentResult.GeoLocationData != null)
                    {
                        // This whole block is skipped when GeoLocationData is null, so the geo
                        // controls then keep whatever a previous run put in them.
                        var geo = _viewModel.CurrentResult.GeoLocationData;
                        
                        // 统计显示
                        TotalIpsTextBlock.Text = geo.TotalUniqueIps.ToString("N0");
                        // GeolocatedPercentage is formatted with one decimal and a percent sign.
                        // Country coverage is the number of entries in TopCountries, not a
                        // separate field.
                        GeolocatedIpsTextBlock.Text = geo.IpsGeolocated.ToString("N0");
                        GeolocatedPercentageTextBlock.Text = $"{geo.GeolocatedPercentage:F1}%";
                        CountryCoverageTextBlock.Text = geo.TopCountries.Count.ToString();

                        // Top 统计 DataGrid
                        TopCountriesGrid.ItemsSource = geo.TopCountries;
                        // These four lists are bound unsliced. Any limit on their length comes
                        // from how GeoLocationData was built.
                        TopCitiesGrid.ItemsSource = geo.TopCities;
                        TopProvincesGrid.ItemsSource = geo.TopProvinces;
                        TopIspsGrid.ItemsSource = geo.TopIsps;
                        
                        // 详细请求统计
                        CityRequestsGrid.ItemsSource = geo.IpGeoDistribution?.TopCities ?? new List<CityRequestStat>();
                        // A null IpGeoDistribution gives empty lists, so these two grids show no
                        // rows instead of failing on a null member.
                        IspRequestsGrid.ItemsSource = geo.IpGeoDistribution?.TopIsps ?? new List<IspRequestStat>();
                        
                        // 地图数据
                        MapLocationCountTextBlock.Text = $"已收集位置数据：国家={geo.TopCountries.Count}，省份={geo.TopProvinces.Count}，城市={geo.TopCities.Count}";
                    }

                    // 爬虫详情
                    var spiderDetailsList = _viewModel.CurrentResult.SpiderDetails
                        .Select(kv => new 
                        { 
                            SpiderName = kv.Key, 
                            Count = kv.Value.Count, 
                            UniqueIPs = kv.Value.UniqueIPs,
                            TopIPs = string.Join(", ", kv.Value.TopIPs),
                            SampleUrls = string.Join(", ", kv.Value.SampleUrls.Take(2))
                        })
                        .OrderByDescending(x => x.Count)
                        .ToList();
                    // Each spider row flattens its detail object: all of its TopIPs joined with ",
                    // " and at most its first two sample URLs. Rows are ordered by request count,
                    // highest first.
                    SpiderDetailsGrid.ItemsSource = spiderDetailsList;
                    NoSpiderDataText.Visibility = spiderDetailsList.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

                    // 更新性能分析
                    UpdatePerformanceAnalysis(_viewModel.CurrentResult.PerformanceData);
                }

                // Reached only when the analysis and every control update above finish without
                // throwing.
                StatusTextBlock.Text = "分析完成！";
                MessageBox.Show("分析完成！", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // The failure is logged with its stack trace, while the status bar and the message
                // box show only the exception message. The progress panel stays visible in both
                // outcomes.
                Log.Error(ex, "分析过程中发生错误");
                StatusTextBlock.Text = $"错误: {ex.Message}";
                MessageBox.Show($"分析失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on success, on failure and after a stop, so Start is always usable again
                // once the awaited call returns.
                StartButton.IsEnabled = true;
                StopButton.IsEnabled = false;
            }
        }

        private void StopButton_Click(object sender, RoutedEventArgs e)
        {
            // Besides asking the view model to stop, this sets the button states and status text
            // at once. It does not wait for the pending StartButton_Click; that handler's own
            // finally sets the same button states when its await returns.
            _viewModel.StopAnalysis();
            StartButton.IsEnabled = true;
            StopButton.IsEnabled = false;
            StatusTextBlock.Text = "已取消";
        }

        private void FilePathTextBox_Drop(object sender, DragEventArgs e)
        {
            // Only file drops are read. When several files are dropped, the first path in the
            // array is used and the rest are ignored.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files.Length > 0)
                {
                    FilePathTextBox.Text = files[0];
                    Log.Information($"拖拽文件: {files[0]}");
                }
            }
        }

        private void FilePathTextBox_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Copy tells the drag source that a file drop is accepted here; any other data
                // gets None. Marking the event handled stops later handlers from changing this
                // effect.
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        private async void ExportToExcel_Click(object sender, RoutedEventArgs e)
        {
            // Exporting needs a finished result. The guard runs before the dialog so nothing is
            // asked of the user first.
            if (_viewModel.CurrentResult == null)
            {
                MessageBox.Show("请先进行日志分析后再导出报告！", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The suggested file name carries a timestamp in the form yyyyMMdd_HHmmss, so repeated
            // exports do not suggest the same name.
            var saveDialog = new SaveFileDialog
            {
                Filter = "Excel 文件 (*.xlsx)|*.xlsx",
                Title = "导出Excel报告",
                FileName = $"日志分析报告_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
            };

            if (saveDialog.ShowDialog() == true)
            {
                try
                {
                    // The button is disabled and relabelled while the await runs so a second
                    // export cannot start. The finally block restores the label text verbatim, so
                    // this text must match the button's original caption.
                    ExportExcelButton.IsEnabled = false;
                    ExportExcelButton.Content = "正在导出...";

                    // A new service instance is made for each export and given the current result
                    // and the chosen path.
                    var exportService = new Services.ExportService();
                    await exportService.ExportToExcelAsync(_viewModel.CurrentResult, saveDialog.FileName);

                    MessageBox.Show($"Excel报告已成功导出到:\n{saveDialog.FileName}", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                    Log.Information($"Excel报告已导出: {saveDialog.FileName}");
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "导出Excel时发生错误");
                    MessageBox.Show($"导出失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    ExportExcelButton.IsEnabled = true;
                    ExportExcelButton.Content = "导出为 Excel";
                }
            }
        }

        private async void ExportToPdf_Click(object sender, RoutedEventArgs e)
        {
            // Same flow as the Excel export, using the PDF service, the PDF button and a .pdf
            // filter.
            if (_viewModel.CurrentResult == null)
            {
                MessageBox.Show("请先进行日志分析后再导出报告！", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var saveDialog = new SaveFileDialog
            {
                Filter = "PDF 文件 (*.pdf)|*.pdf",
                Title = "导出PDF报告",
                FileName = $"日志分析报告_{DateTime.Now:yyyyMMdd_HHmmss}.pdf"
            };

            if (saveDialog.ShowDialog() == true)
            {
                try
                {
                    ExportPdfButton.IsEnabled = false;
                    // The finally block puts the original caption back whether the export
                    // succeeded or failed.
                    ExportPdfButton.Content = "正在导出...";

                    var exportService = new Services.PdfExportService();
                    await exportService.ExportToPdfAsync(_viewModel.CurrentResult, saveDialog.FileName);

                    MessageBox.Show($"PDF报告已成功导出到:\n{saveDialog.FileName}", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                    Log.Information($"PDF报告已导出: {saveDialog.FileName}");
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "导出PDF时发生错误");
                    MessageBox.Show($"导出失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    ExportPdfButton.IsEnabled = true;
                    ExportPdfButton.Content = "导出为 PDF";
                }
            }
        }
        
        private void TodayButton_Click(object sender, RoutedEventArgs e)
        {
            // DateTime.Now.Date drops the time of day, so both pickers hold midnight of the local
            // current day.
            var today = DateTime.Now.Date;
            StartDatePicker.SelectedDate = today;
            EndDatePicker.SelectedDate = today;
            UpdateFilterStatus();
            Log.Information("选择今日筛选");
        }
        
        private void YesterdayButton_Click(object sender, RoutedEventArgs e)
        {
            var yesterday = DateTime.Now.Date.AddDays(-1);
            StartDatePicker.SelectedDate = yesterday;
            EndDatePicker.SelectedDate = yesterday;
            UpdateFilterStatus();
            Log.Information("选择昨日筛选");
        }
        
        private void Last7DaysButton_Click(object sender, RoutedEventArgs e)
        {
            var today = DateTime.Now.Date;
            // The range includes both ends: if today is day D, the start is D−6, so days D−6
            // through D make seven calendar days. The 30-day button uses −29 in the same way.
            StartDatePicker.SelectedDate = today.AddDays(-6);
            EndDatePicker.SelectedDate = today;
            UpdateFilterStatus();
            Log.Information("选择近7天筛选");
        }
        
        private void Last30DaysButton_Click(object sender, RoutedEventArgs e)
        {
            var today = DateTime.Now.Date;
            StartDatePicker.SelectedDate = today.AddDays(-29);
            EndDatePicker.SelectedDate = today;
            UpdateFilterStatus();
            Log.Information("选择近30天筛选");
        }
        
        private void DateFilter_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Whenever either picker's selection changes, the status text and the view model's
            // dates are refreshed.
            UpdateFilterStatus();
        }
        
        private void ClearFilterButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing both pickers leads UpdateFilterStatus into its else branch, which nulls
            // both dates on the view model.
            StartDatePicker.SelectedDate = null;
            EndDatePicker.SelectedDate = null;
            UpdateFilterStatus();
            Log.Information("清除时间筛选");
        }
        
        private void UpdateFilterStatus()
        {
            // A range with one open end is allowed. With only a start date set, the text reads
            // "start ~ 不限" and EndDate is set to null.
            if (StartDatePicker.SelectedDate.HasValue || EndDatePicker.SelectedDate.HasValue)
            {
                string start = StartDatePicker.SelectedDate?.ToString("yyyy-MM-dd") ?? "不限";
                string end = EndDatePicker.SelectedDate?.ToString("yyyy-MM-dd") ?? "不限";
                FilterStatusText.Text = $"✓ 筛选: {start} ~ {end}";
                
                // 更新ViewModel的日期筛选
                _viewModel.StartDate = StartDatePicker.SelectedDate?.ToString("yyyy-MM-dd");
                // The view model receives yyyy-MM-dd strings, not DateTime values, and nothing
                // here starts a new analysis with them. Writing FilterStatusText also replaces any
                // advanced-filter message shown there.
                _viewModel.EndDate = EndDatePicker.SelectedDate?.ToString("yyyy-MM-dd");
            }
            else
            {
                FilterStatusText.Text = "";
                _viewModel.StartDate = null;
                _viewModel.EndDate = null;
            }
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            // Setting Owner ties the dialog to this window. ShowDialog blocks until it closes, so
            // the log entry is written after it closes.
            var aboutWindow = new AboutWindow
            {
                Owner = this
            };
            aboutWindow.ShowDialog();
            Log.Information("打开关于窗口");
        }

        private void OpenGeoDetailWindow_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel.CurrentResult == null)
            {
                MessageBox.Show("请先进行日志分析！", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Two separate guards give different messages for "no analysis yet" and "analysis
            // without geo data".
            if (_viewModel.CurrentResult.GeoLocationData == null)
            {
                MessageBox.Show("当前分析结果中没有地理位置数据。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // Building the window is inside the try, so an exception from its constructor is
                // caught and shown like one from ShowDialog.
                var geoWindow = new GeoLocationAnalysisWindow(_viewModel.CurrentResult.GeoLocationData)
                {
                    Owner = this
                };
                geoWindow.ShowDialog();
                Log.Information("打开地理位置详细分析窗口");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "打开地理位置分析窗口失败");
                MessageBox.Show($"打开地理位置分析窗口失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void AdvancedFilterButton_Click(object sender, RoutedEventArgs e)
        {
            var filterWindow = new AdvancedFilterWindow
            {
                Owner = this
            };

            // The filter is applied only when the dialog returns true and produced a filter;
            // Cancel or a null result leaves the current filter unchanged.
            if (filterWindow.ShowDialog() == true && filterWindow.ResultFilter != null)
            {
                _viewModel.CurrentFilter = filterWindow.ResultFilter;
                // Only rules marked Enabled are counted in the status text and the message, so
                // disabled rules in the filter are not shown in the count.
                int enabledCount = filterWindow.ResultFilter.Rules.Count(r => r.Enabled);
                FilterStatusText.Text = $"✓ 高级过滤: {enabledCount}条规则已应用";
                Log.Information($"应用高级过滤器: {filterWindow.ResultFilter.Name}, {enabledCount}条规则");
                // The filter is only stored on the view model here; the message tells the user to
                // press Start to run the analysis with it.
                MessageBox.Show($"高级过滤器已应用！\n\n规则数：{enabledCount}条\n\n请点击「开始分析」执行带过滤的分析。", 
                    "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                Log.Information("用户取消了高级过滤");
            }
        }

        private void UpdatePerformanceAnalysis(PerformanceData? performanceData)
        {
            // A null object and an object whose HasPerformanceData is false are treated the same:
            // the warning is shown and the data container is hidden.
            if (performanceData == null || !performanceData.HasPerformanceData)
            {
                NoPerformanceDataWarning.Visibility = Visibility.Visible;
                PerformanceDataContainer.Visibility = Visibility.Collapsed;
                Log.Information("性能分析: 无响应时间数据");
                return;
            }

            NoPerformanceDataWarning.Visibility = Visibility.Collapsed;
            PerformanceDataContainer.Visibility = Visibility.Visible;

            // 更新概览卡片
            AvgResponseTimeText.Text = $"{performanceData.AverageResponseTime:F2} ms";
            // Each response-time figure is shown in milliseconds with two decimals, for example
            // 12.345 is shown as "12.35 ms".
            P50ResponseTimeText.Text = $"{performanceData.Percentile50:F2} ms";
            P95ResponseTimeText.Text = $"{performanceData.Percentile95:F2} ms";
            P99ResponseTimeText.Text = $"{performanceData.Percentile99:F2} ms";
            MaxResponseTimeText.Text = $"{performanceData.MaxResponseTime:F2} ms";
            
            // 更新性能等级
            PerformanceLevelText.Text = performanceData.GetPerformanceLevel();
            // GetPerformanceLevelColor returns a color string that ColorConverter parses into a
            // Color for a new brush. A string it cannot parse makes this line throw, and because
            // this method runs inside StartButton_Click's try, that failure is reported as a
            // failed analysis.
            PerformanceLevelText.Foreground = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
                    performanceData.GetPerformanceLevelColor()));

            // 更新URL性能表
            UrlPerformanceGrid.ItemsSource = performanceData.UrlPerformance;
            // The URL performance and slow-request lists are bound in full, with no row limit
            // applied here.
            SlowRequestsGrid.ItemsSource = performanceData.SlowRequests;
            
            Log.Information($"性能分析: 平均 {performanceData.AverageResponseTime:F2}ms, P95 {performanceData.Percentile95:F2}ms, 等级 {performanceData.GetPerformanceLevel()}");
        }
    }
}
