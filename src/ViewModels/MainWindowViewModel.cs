/*
 * Runs a web-log analysis through CSharpAnalyzerService and turns the returned AnalysisResult into
 * text and LiveCharts2 series and axes that a WPF window binds to. Callers first set the filter
 * properties (StartDate, EndDate, ExcludeExtensions, ExcludePaths, CurrentFilter) and then await
 * StartAnalysisAsync, which passes them to the service. A non-null result is assigned to
 * CurrentResult, whose setter notifies the derived summary strings and calls UpdateChartData; that
 * method rebuilds the chart properties and then hands its shared label paint to
 * UpdatePerformanceCharts. StopAnalysis cancels through the CancellationTokenSource that the most
 * recent StartAnalysisAsync call stored.
 */
using LiveChartsCore;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LogAnalyzer.Core.Models;
using LogAnalyzer.Core.Services;
using SkiaSharp;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace LogAnalyzer.Core.ViewModels
{
    /// <summary>
    /// Every property with a backing field raises PropertyChanged in its setter, so bound views
    /// refresh when it is replaced. The filter inputs are plain auto-properties and send no
    /// notification when code changes them.
    /// </summary>
    public class MainWindowViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Created once in the constructor and reused for every analysis run.
        /// </summary>
        private readonly CSharpAnalyzerService _analyzerService;
        /// <summary>
        /// Null until the first StartAnalysisAsync call, which replaces it on every run, so
        /// StopAnalysis only reaches the latest run's token.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;

        // 进度报告属性
        private double _progressValue;
        /// <summary>
        /// The setter notifies the view, but no method in this class writes it. StartAnalysisAsync
        /// reports progress through its IProgress argument instead.
        /// </summary>
        public double ProgressValue
        {
            get => _progressValue;
            set { _progressValue = value; OnPropertyChanged(); }
        }
        private string _progressText = "";
        public string ProgressText
        {
            get => _progressText;
            set { _progressText = value; OnPropertyChanged(); }
        }

        // 状态文本
        private string _statusText = "";
        public string StatusText
        {
            get => _statusText;
            set { _statusText = value; OnPropertyChanged(); }
        }

        // 进度可见性
        private Visibility _progressVisibility = Visibility.Collapsed;
        /// <summary>
        /// Uses the WPF Visibility enum, so the view can bind it without a converter. It starts
        /// Collapsed.
        /// </summary>
        public Visibility ProgressVisibility
        {
            get => _progressVisibility;
            set { _progressVisibility = value; OnPropertyChanged(); }
        }

        // 分析结果
        private AnalysisResult? _currentResult;
        /// <summary>
        /// The five summary strings have no setters because they are computed from _currentResult.
        /// This setter therefore raises their change notifications by name, then rebuilds the
        /// charts. Assigning null resets the summaries to their "0" forms, but UpdateChartData
        /// returns at once, so the charts keep their previous series.
        /// </summary>
        public AnalysisResult? CurrentResult
        {
            get => _currentResult;
            set
            {
                _currentResult = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(TotalRequests));
                OnPropertyChanged(nameof(UniqueVisitors));
                OnPropertyChanged(nameof(TotalBandwidth));
                OnPropertyChanged(nameof(ErrorRate));
                OnPropertyChanged(nameof(ExcludedCount));
                // Must run after the field assignment above, because UpdateChartData reads
                // _currentResult rather than the new value.
                UpdateChartData();
            }
        }

        // 配置属性
        public string? StartDate { get; set; }
        /// <summary>
        /// The date, extension, path and filter settings are read only when StartAnalysisAsync
        /// calls the service. Changing them later has no effect until the next run.
        /// </summary>
        public string? EndDate { get; set; }
        public string? ExcludeExtensions { get; set; }
        public string? ExcludePaths { get; set; }
        public FilterGroup? CurrentFilter { get; set; }

        // 统计属性
        public string TotalRequests => _currentResult?.TotalRequests.ToString("N0") ?? "0";
        /// <summary>
        /// "N0" adds group separators and drops decimals, so 1234567 becomes "1,234,567" under an
        /// en-US culture. The separator depends on the current culture. TotalBandwidth uses F2
        /// (12.3456 becomes "12.35 MB"). ErrorRate prints the stored value with F1 and appends "%"
        /// without scaling it, so 3.14159 becomes "3.1%". Each string falls back to a zero form
        /// when no result is set.
        /// </summary>
        public string UniqueVisitors => _currentResult?.UniqueVisitors.ToString("N0") ?? "0";
        public string TotalBandwidth => _currentResult != null ? $"{_currentResult.TotalBandwidthMB:F2} MB" : "0 MB";
        public string ErrorRate => _currentResult != null ? $"{_currentResult.ErrorRate:F1}%" : "0%";
        public string ExcludedCount => _currentResult?.ExcludedCount.ToString("N0") ?? "0";

        // 图表数据 - 使用LiveCharts2
        private ISeries[]? _statusCodeSeries;
        /// <summary>
        /// Every chart property is replaced with a new array rather than edited in place, so the
        /// setter's notification is what makes the chart control pick up new data.
        /// </summary>
        public ISeries[]? StatusCodeSeries
        {
            get => _statusCodeSeries;
            set { _statusCodeSeries = value; OnPropertyChanged(); }
        }

        private ISeries[]? _hourlyDistributionSeries;
        public ISeries[]? HourlyDistributionSeries
        {
            get => _hourlyDistributionSeries;
            set { _hourlyDistributionSeries = value; OnPropertyChanged(); }
        }

        private ISeries[]? _browserSeries;
        public ISeries[]? BrowserSeries
        {
            get => _browserSeries;
            set { _browserSeries = value; OnPropertyChanged(); }
        }

        private ISeries[]? _osSeries;
        public ISeries[]? OsSeries
        {
            get => _osSeries;
            set { _osSeries = value; OnPropertyChanged(); }
        }

        // 小时分布图表轴
        private ICartesianAxis[]? _hourlyXAxes;
        /// <summary>
        /// Each axes array is set together with its series in UpdateChartData. Its Labels are built
        /// from the same ordered list as the series Values, so label i names value i.
        /// </summary>
        public ICartesianAxis[]? HourlyXAxes
        {
            get => _hourlyXAxes;
            set { _hourlyXAxes = value; OnPropertyChanged(); }
        }

        private ICartesianAxis[]? _hourlyYAxes;
        public ICartesianAxis[]? HourlyYAxes
        {
            get => _hourlyYAxes;
            set { _hourlyYAxes = value; OnPropertyChanged(); }
        }

        // 浏览器图表轴
        private ICartesianAxis[]? _browserXAxes;
        public ICartesianAxis[]? BrowserXAxes
        {
            get => _browserXAxes;
            set { _browserXAxes = value; OnPropertyChanged(); }
        }

        private ICartesianAxis[]? _browserYAxes;
        public ICartesianAxis[]? BrowserYAxes
        {
            get => _browserYAxes;
            set { _browserYAxes = value; OnPropertyChanged(); }
        }

        // 操作系统图表轴
        private ICartesianAxis[]? _osXAxes;
        public ICartesianAxis[]? OsXAxes
        {
            get => _osXAxes;
            set { _osXAxes = value; OnPropertyChanged(); }
        }

        private ICartesianAxis[]? _osYAxes;
        public ICartesianAxis[]? OsYAxes
        {
            get => _osYAxes;
            set { _osYAxes = value; OnPropertyChanged(); }
        }

        // 状态码趋势图表
        private ISeries[]? _statusCodeTrendsSeries;
        public ISeries[]? StatusCodeTrendsSeries
        {
            get => _statusCodeTrendsSeries;
            set { _statusCodeTrendsSeries = value; OnPropertyChanged(); }
        }

        private ICartesianAxis[]? _statusCodeTrendsXAxes;
        public ICartesianAxis[]? StatusCodeTrendsXAxes
        {
            get => _statusCodeTrendsXAxes;
            set { _statusCodeTrendsXAxes = value; OnPropertyChanged(); }
        }

        private ICartesianAxis[]? _statusCodeTrendsYAxes;
        public ICartesianAxis[]? StatusCodeTrendsYAxes
        {
            get => _statusCodeTrendsYAxes;
            set { _statusCodeTrendsYAxes = value; OnPropertyChanged(); }
        }

        // 响应时间分布图表
        private ISeries[]? _responseTimeDistributionSeries;
        public ISeries[]? ResponseTimeDistributionSeries
        {
            get => _responseTimeDistributionSeries;
            set { _responseTimeDistributionSeries = value; OnPropertyChanged(); }
        }

        private ICartesianAxis[]? _responseTimeDistributionXAxes;
        public ICartesianAxis[]? ResponseTimeDistributionXAxes
        {
            get => _responseTimeDistributionXAxes;
            set { _responseTimeDistributionXAxes = value; OnPropertyChanged(); }
        }

        private ICartesianAxis[]? _responseTimeDistributionYAxes;
        public ICartesianAxis[]? ResponseTimeDistributionYAxes
        {
            get => _responseTimeDistributionYAxes;
            set { _responseTimeDistributionYAxes = value; OnPropertyChanged(); }
        }

        // 小时性能趋势图表
        private ISeries[]? _hourlyPerformanceTrendSeries;
        public ISeries[]? HourlyPerformanceTrendSeries
        {
            get => _hourlyPerformanceTrendSeries;
            set { _hourlyPerformanceTrendSeries = value; OnPropertyChanged(); }
        }

        private ICartesianAxis[]? _hourlyPerformanceTrendXAxes;
        public ICartesianAxis[]? HourlyPerformanceTrendXAxes
        {
            get => _hourlyPerformanceTrendXAxes;
            set { _hourlyPerformanceTrendXAxes = value; OnPropertyChanged(); }
        }

        private ICartesianAxis[]? _hourlyPerformanceTrendYAxes;
        public ICartesianAxis[]? HourlyPerformanceTrendYAxes
        {
            get => _hourlyPerformanceTrendYAxes;
            set { _hourlyPerformanceTrendYAxes = value; OnPropertyChanged(); }
        }

        // 图表通用样式
        public SolidColorPaint LegendTextPaint { get; }
        /// <summary>
        /// Both paints are fixed at construction and share one typeface for legend and tooltip
        /// text. UpdateChartData builds its own label and data-label paints instead.
        /// </summary>
        public SolidColorPaint TooltipTextPaint { get; }

        /// <summary>
        /// The "Microsoft YaHei" typeface is requested so that the Chinese legend and tooltip text
        /// the charts use can be drawn by SkiaSharp.
        /// </summary>
        public MainWindowViewModel()
        {
            _analyzerService = new CSharpAnalyzerService();

            // 创建支持中文字符的SKTypeface
            var chineseTypeface = SKTypeface.FromFamilyName("Microsoft YaHei", SKFontStyle.Normal);

            LegendTextPaint = new SolidColorPaint(SKColors.Black)
            {
                SKTypeface = chineseTypeface
            };

            TooltipTextPaint = new SolidColorPaint(SKColors.Black)
            {
                SKTypeface = chineseTypeface
            };
        }

        /// <summary>
        /// Each call creates a fresh cancellation source and forwards only the service's Percentage
        /// value to the optional caller reporter. It reads the filter properties at call time.
        /// CurrentResult is updated only when the service returns a non-null result, so a null
        /// result leaves the previous result and charts in place.
        /// </summary>
        public async Task StartAnalysisAsync(string filePath, string logType, IProgress<double>? progressReporter = null)
        {
            _cancellationTokenSource = new CancellationTokenSource();

            try
            {
                // Progress<T> captures the SynchronizationContext current at construction and
                // posts callbacks there. When this method is called on the UI thread, percentage
                // reports therefore arrive on the UI thread.
                var progress = new Progress<AnalysisProgress>(p =>
                {
                    // With no reporter, the percentage is dropped. The value is forwarded
                    // unchanged, so its scale is whatever the service reports.
                    progressReporter?.Report(p.Percentage);
                });

                // Without ConfigureAwait(false), the continuation resumes on the captured context.
                // When the method is started from the UI thread, the CurrentResult assignment
                // below and the chart rebuild it triggers therefore run there.
                var result = await _analyzerService.AnalyzeLogAsync(
                    filePath,
                    logType,
                    progress,
                    _cancellationTokenSource.Token,
                    StartDate,
                    EndDate,
                    ExcludeExtensions,
                    ExcludePaths,
                    CurrentFilter);

                // Null guard: the CurrentResult setter would otherwise clear the summaries while
                // the old charts stayed.
                if (result != null)
                {
                    // Assigning through the property, not the field, is what raises the
                    // notifications and rebuilds every chart.
                    CurrentResult = result;
                }
            }
            catch (Exception)
            {
                // The bare throw rethrows with the original stack trace, so the caller sees the
                // service's exception unchanged.
                throw;
            }
        }

        /// <summary>
        /// Sets the cancelled status text even when no analysis has started, in which case the
        /// null-conditional call skips Cancel. Whether the run actually stops depends on the
        /// service observing the token.
        /// </summary>
        public void StopAnalysis()
        {
            _cancellationTokenSource?.Cancel();
            StatusText = "分析已取消";
        }

        /// <summary>
        /// Rebuilds the status-code pie, hourly line, browser and OS column charts and, when trend
        /// data exists, the status-code trend chart, all from _currentResult, and then calls
        /// UpdatePerformanceCharts. It returns immediately when there is no result. The trend chart
        /// is reassigned only when StatusCodeTrends has entries; otherwise its previous series and
        /// axes remain.
        /// </summary>
        private void UpdateChartData()
        {
            if (_currentResult == null) return;

            var chineseTypeface = SKTypeface.FromFamilyName("Microsoft YaHei", SKFontStyle.Normal);
            // One label paint is shared by every axis below and passed on to
            // UpdatePerformanceCharts. The pie built next gets one slice per status code: a code
            // missing from the color map is painted gray. Each label shows the code, its count and
            // its share of TotalRequests, so 250 of 1000 reads "250 (25.0%)".
            var labelPaint = new SolidColorPaint(SKColors.Black)
            {
                SKTypeface = chineseTypeface
            };

            // 状态码颜色映射
            var statusColorMap = new Dictionary<string, SKColor>
            {
                { "200", SKColor.Parse("#4CAF50") }, // 绿色
                { "201", SKColor.Parse("#66BB6A") },
                { "204", SKColor.Parse("#81C784") },
                { "301", SKColor.Parse("#42A5F5") }, // 蓝色
                { "302", SKColor.Parse("#64B5F6") },
                { "304", SKColor.Parse("#90CAF9") },
                { "400", SKColor.Parse("#FF9800") }, // 橙色
                { "401", SKColor.Parse("#FFA726") },
                { "403", SKColor.Parse("#FFB74D") },
                { "404", SKColor.Parse("#FFD54F") },
                { "500", SKColor.Parse("#F44336") }, // 红色
                { "502", SKColor.Parse("#EF5350") },
                { "503", SKColor.Parse("#E57373") }
            };

            // 状态码分布 - 饼图
            StatusCodeSeries = _currentResult.StatusCodeDistribution
                .Select(x => new PieSeries<double>
                {
                    Values = new double[] { x.Value },
                    Name = x.Key,
                    Fill = statusColorMap.ContainsKey(x.Key)
                        ? new SolidColorPaint(statusColorMap[x.Key])
                        : new SolidColorPaint(SKColors.Gray),
                    DataLabelsPaint = new SolidColorPaint(SKColors.White)
                    {
                        SKTypeface = chineseTypeface
                    },
                    DataLabelsSize = 14,
                    DataLabelsPosition = PolarLabelsPosition.ChartCenter,
                    DataLabelsFormatter = (point) => $"{x.Key}\n{x.Value} ({x.Value * 100.0 / _currentResult.TotalRequests:F1}%)"
                })
                .ToArray();

            // 小时分布 - 折线图（带半透明填充）
            var orderedHourly = _currentResult.HourlyDistribution
                .OrderBy(x => x.Key)
                .ToList();

            // The hourly entries are sorted by key before use, and both the Values here and the
            // axis Labels are taken from that one list. A value and its hour label therefore share
            // an index. The fill is the stroke color at alpha 50 of 255, so the area under the
            // line stays see-through.
            HourlyDistributionSeries = new ISeries[]
            {
                new LineSeries<int>
                {
                    // One point per hour that appears in HourlyDistribution. Hours with no entry
                    // produce no point and no label.
                    Values = orderedHourly.Select(x => x.Value).ToArray(),
                    Name = "请求数",
                    Stroke = new SolidColorPaint(SKColor.Parse("#2196F3")) { StrokeThickness = 3 },
                    Fill = new SolidColorPaint(new SKColor(33, 150, 243, 50)),
                    GeometrySize = 10,
                    GeometryStroke = new SolidColorPaint(SKColor.Parse("#1976D2")) { StrokeThickness = 2 },
                    GeometryFill = new SolidColorPaint(SKColors.White),
                    LineSmoothness = 0.5,
                    YToolTipLabelFormatter = (point) => $"请求数: {point.Coordinate.PrimaryValue:N0}"
                }
            };

            // The labels pair with the values by index, so the X axis shows hour names rather than
            // 0-based positions.
            HourlyXAxes = new ICartesianAxis[]
            {
                new Axis
                {
                    // Each label is the key followed by ":00", so key 9 becomes "9:00".
                    Labels = orderedHourly.Select(x => $"{x.Key}:00").ToArray(),
                    LabelsPaint = labelPaint,
                    LabelsRotation = 45
                }
            };

            // The labeler formats tick values with N0, so 12000 shows as "12,000" under an en-US
            // culture.
            HourlyYAxes = new ICartesianAxis[]
            {
                new Axis
                {
                    Name = "请求数",
                    NamePaint = labelPaint,
                    LabelsPaint = labelPaint,
                    Labeler = (value) => value.ToString("N0")
                }
            };

            // 浏览器统计 - 柱状图
            var orderedBrowsers = _currentResult.BrowserStats
                .OrderByDescending(x => x.Value)
                .Take(15)
                .ToList();

            // Only the 15 most-used browsers are kept, sorted by count descending. LINQ ordering
            // is stable, so ties keep the dictionary's enumeration order. With fewer than 15
            // browsers, all of them are shown.
            BrowserSeries = new ISeries[]
            {
                new ColumnSeries<int>
                {
                    // Values and the X-axis labels below both come from orderedBrowsers, which
                    // keeps each count paired with its browser name.
                    Values = orderedBrowsers.Select(x => x.Value).ToArray(),
                    Name = "使用次数",
                    DataLabelsPaint = new SolidColorPaint(SKColors.Black)
                    {
                        SKTypeface = chineseTypeface
                    },
                    DataLabelsSize = 10,
                    DataLabelsPosition = DataLabelsPosition.Right
                }
            };

            // The steeper 65-degree rotation and 11-point text differ from the hourly axis, which
            // suits the longer category names.
            BrowserXAxes = new ICartesianAxis[]
            {
                new Axis
                {
                    // Browser names are used exactly as stored in BrowserStats.
                    Labels = orderedBrowsers.Select(x => x.Key).ToArray(),
                    LabelsPaint = labelPaint,
                    LabelsRotation = 65,
                    TextSize = 11
                }
            };

            // The Y axis uses the same N0 labeler as the hourly chart.
            BrowserYAxes = new ICartesianAxis[]
            {
                new Axis
                {
                    Name = "使用次数",
                    NamePaint = labelPaint,
                    LabelsPaint = labelPaint,
                    Labeler = (value) => value.ToString("N0")
                }
            };

            // 操作系统统计 - 柱状图
            var orderedOs = _currentResult.OsStats
                .OrderByDescending(x => x.Value)
                .Take(15)
                .ToList();

            // Same top-15, count-descending scheme as the browser chart, applied to OsStats.
            OsSeries = new ISeries[]
            {
                new ColumnSeries<int>
                {
                    // Values and the X-axis labels both come from orderedOs, so each count stays
                    // paired with its operating system name.
                    Values = orderedOs.Select(x => x.Value).ToArray(),
                    Name = "使用次数",
                    DataLabelsPaint = new SolidColorPaint(SKColors.Black)
                    {
                        SKTypeface = chineseTypeface
                    },
                    DataLabelsSize = 10,
                    DataLabelsPosition = DataLabelsPosition.Right
                }
            };

            // Same label rotation and size as the browser axis.
            OsXAxes = new ICartesianAxis[]
            {
                new Axis
                {
                    Labels = orderedOs.Select(x => x.Key).ToArray(),
                    LabelsPaint = labelPaint,
                    LabelsRotation = 65,
                    TextSize = 11
                }
            };

            // The Y axis uses the same N0 labeler as the other count charts.
            OsYAxes = new ICartesianAxis[]
            {
                new Axis
                {
                    Name = "使用次数",
                    NamePaint = labelPaint,
                    LabelsPaint = labelPaint,
                    Labeler = (value) => value.ToString("N0")
                }
            };

            // 状态码趋势图表
            if (_currentResult.StatusCodeTrends != null && _currentResult.StatusCodeTrends.Any())
            {
                // 创建多系列数据：2xx, 3xx, 4xx, 5xx
                var allSeries = new List<ISeries>();
                // The trends are sorted once by key. All four class series (2xx, 3xx, 4xx and 5xx)
                // and the X labels read this one list, so index i in every series refers to the
                // same hour. Each series uses its own color with alpha 40 for its fill.
                var orderedTrends = _currentResult.StatusCodeTrends
                    .OrderBy(x => x.Key)
                    .ToList();

                // 2xx 成功 - 绿色系
                allSeries.Add(new LineSeries<int>
                {
                    Values = orderedTrends.Select(x => x.Value.Code2xx).ToArray(),
                    Name = "2xx 成功",
                    Stroke = new SolidColorPaint(SKColor.Parse("#4CAF50")) { StrokeThickness = 3 },
                    Fill = new SolidColorPaint(new SKColor(76, 175, 80, 40)),
                    GeometrySize = 8,
                    GeometryStroke = new SolidColorPaint(SKColor.Parse("#388E3C")) { StrokeThickness = 2 },
                    GeometryFill = new SolidColorPaint(SKColors.White),
                    LineSmoothness = 0.5,
                    YToolTipLabelFormatter = (point) => $"2xx 成功: {point.Coordinate.PrimaryValue}"
                });

                // 3xx 重定向 - 蓝色系
                allSeries.Add(new LineSeries<int>
                {
                    Values = orderedTrends.Select(x => x.Value.Code3xx).ToArray(),
                    Name = "3xx 重定向",
                    Stroke = new SolidColorPaint(SKColor.Parse("#2196F3")) { StrokeThickness = 3 },
                    Fill = new SolidColorPaint(new SKColor(33, 150, 243, 40)),
                    GeometrySize = 8,
                    GeometryStroke = new SolidColorPaint(SKColor.Parse("#1976D2")) { StrokeThickness = 2 },
                    GeometryFill = new SolidColorPaint(SKColors.White),
                    LineSmoothness = 0.5,
                    YToolTipLabelFormatter = (point) => $"3xx 重定向: {point.Coordinate.PrimaryValue}"
                });

                // 4xx 客户端错误 - 橙色
                allSeries.Add(new LineSeries<int>
                {
                    Values = orderedTrends.Select(x => x.Value.Code4xx).ToArray(),
                    Name = "4xx 客户端错误",
                    Stroke = new SolidColorPaint(SKColor.Parse("#FF9800")) { StrokeThickness = 3 },
                    Fill = new SolidColorPaint(new SKColor(255, 152, 0, 40)),
                    GeometrySize = 8,
                    GeometryStroke = new SolidColorPaint(SKColor.Parse("#F57C00")) { StrokeThickness = 2 },
                    GeometryFill = new SolidColorPaint(SKColors.White),
                    LineSmoothness = 0.5,
                    YToolTipLabelFormatter = (point) => $"4xx 客户端错误: {point.Coordinate.PrimaryValue}"
                });

                // 5xx 服务器错误 - 红色
                allSeries.Add(new LineSeries<int>
                {
                    Values = orderedTrends.Select(x => x.Value.Code5xx).ToArray(),
                    Name = "5xx 服务器错误",
                    Stroke = new SolidColorPaint(SKColor.Parse("#F44336")) { StrokeThickness = 3 },
                    Fill = new SolidColorPaint(new SKColor(244, 67, 54, 40)),
                    GeometrySize = 8,
                    GeometryStroke = new SolidColorPaint(SKColor.Parse("#D32F2F")) { StrokeThickness = 2 },
                    GeometryFill = new SolidColorPaint(SKColors.White),
                    LineSmoothness = 0.5,
                    YToolTipLabelFormatter = (point) => $"5xx 服务器错误: {point.Coordinate.PrimaryValue}"
                });

                // The list is copied to an array because the property expects ISeries[], and the
                // setter notifies the chart.
                StatusCodeTrendsSeries = allSeries.ToArray();

                // The X axis labels every trend hour as "{key}:00", matching the hourly
                // distribution chart, and adds an axis name.
                StatusCodeTrendsXAxes = new ICartesianAxis[]
                {
                    new Axis
                    {
                        // The labels are built from orderedTrends, so they match the sorted series
                        // points by index.
                        Labels = orderedTrends.Select(x => $"{x.Key}:00").ToArray(),
                        LabelsPaint = labelPaint,
                        LabelsRotation = 45,
                        Name = "小时",
                        NamePaint = labelPaint
                    }
                };

                // The Y axis uses the same N0 count labeler as the other charts.
                StatusCodeTrendsYAxes = new ICartesianAxis[]
                {
                    new Axis
                    {
                        Name = "请求数",
                        NamePaint = labelPaint,
                        LabelsPaint = labelPaint,
                        Labeler = (value) => value.ToString("N0")
                    }
                };
            }

            // 更新性能图表
            UpdatePerformanceCharts(labelPaint);
        }

        /// <summary>
        /// Builds the response-time bucket chart and the hourly average, median and P95 chart,
        /// using the caller's label paint. It does nothing when there is no result, no
        /// PerformanceData, or HasPerformanceData is false. Each chart is reassigned only when its
        /// dictionary has entries, so a chart with no new data keeps its old series and axes.
        /// </summary>
        private void UpdatePerformanceCharts(SolidColorPaint labelPaint)
        {
            // The null-conditional check also covers a null _currentResult, so this method is safe
            // to call on its own.
            if (_currentResult?.PerformanceData == null || !_currentResult.PerformanceData.HasPerformanceData)
                return;

            // A local alias so the lambdas below capture the performance data directly.
            var perfData = _currentResult.PerformanceData;

            // 响应时间分布图表
            if (perfData.ResponseTimeDistribution != null && perfData.ResponseTimeDistribution.Any())
            {
                // Fixes the display order from fastest to slowest, whatever the dictionary's
                // enumeration order. A bucket key that is not in this list is never shown.
                var bucketOrder = new[] { "0-50ms", "50-100ms", "100-200ms", "200-500ms", "500ms-1s", "1s-2s", "2s-5s", "5s+" };

                // Every label in bucketOrder has an entry here, so the colorMap[key] lookup in the
                // projection below cannot miss.
                var colorMap = new Dictionary<string, SKColor>
                {
                    { "0-50ms", SKColor.Parse("#4CAF50") },
                    { "50-100ms", SKColor.Parse("#8BC34A") },
                    { "100-200ms", SKColor.Parse("#CDDC39") },
                    { "200-500ms", SKColor.Parse("#FFC107") },
                    { "500ms-1s", SKColor.Parse("#FF9800") },
                    { "1s-2s", SKColor.Parse("#FF5722") },
                    { "2s-5s", SKColor.Parse("#F44336") },
                    { "5s+", SKColor.Parse("#D32F2F") }
                };

                // 只保留存在数据的区间，并按固定顺序排列
                var orderedDistribution = bucketOrder
                    .Where(key => perfData.ResponseTimeDistribution.ContainsKey(key))
                    .Select(key => (Label: key, Value: perfData.ResponseTimeDistribution[key], Color: colorMap[key]))
                    .ToList();

                // The tooltip finds its label by point.Index in orderedDistribution. This works
                // only because Values is built from the same list in the same order. If only
                // "0-50ms" and "1s-2s" exist, index 1 maps to "1s-2s".
                ResponseTimeDistributionSeries = new ISeries[]
                {
                    new ColumnSeries<int>
                    {
                        // Only buckets present in the data become columns, so the chart can have
                        // anywhere from one to eight bars.
                        Values = orderedDistribution.Select(x => x.Value).ToArray(),
                        Name = "请求数",
                        Fill = new SolidColorPaint(SKColor.Parse("#2196F3")),
                        DataLabelsPaint = new SolidColorPaint(SKColors.Black) { SKTypeface = SKTypeface.FromFamilyName("Microsoft YaHei", SKFontStyle.Normal) },
                        DataLabelsSize = 12,
                        DataLabelsPosition = DataLabelsPosition.Right,
                        YToolTipLabelFormatter = (point) => $"{orderedDistribution[point.Index].Label}: {point.Coordinate.PrimaryValue} 请求"
                    }
                };

                // The X axis shows the bucket labels in the fixed fast-to-slow order.
                ResponseTimeDistributionXAxes = new ICartesianAxis[]
                {
                    new Axis
                    {
                        // Labels come from orderedDistribution, so each column sits under its own
                        // bucket name.
                        Labels = orderedDistribution.Select(x => x.Label).ToArray(),
                        LabelsPaint = labelPaint,
                        LabelsRotation = 45
                    }
                };

                // The Y axis counts requests with the same N0 labeler as the other charts.
                ResponseTimeDistributionYAxes = new ICartesianAxis[]
                {
                    new Axis
                    {
                        Name = "请求数",
                        NamePaint = labelPaint,
                        LabelsPaint = labelPaint,
                        Labeler = (value) => value.ToString("N0")
                    }
                };
            }

            // 小时性能趋势图表
            if (perfData.HourlyPerformance != null && perfData.HourlyPerformance.Any())
            {
                // The hour keys here are strings, so they are parsed to int to sort numerically:
                // "2" comes before "10", whereas a string sort would put "10" first. A non-numeric
                // key makes int.Parse throw a FormatException, which escapes through the
                // CurrentResult setter.
                var orderedHourly = perfData.HourlyPerformance
                    .OrderBy(x => int.Parse(x.Key))
                    .ToList();

                // Holds three lines (average, median and P95) that all read orderedHourly, so each
                // index is the same hour in every line.
                var hourlySeries = new List<ISeries>();

                // All three lines set Fill to null, so only strokes and point markers are drawn
                // and no area is shaded under the overlapping curves.
                hourlySeries.Add(new LineSeries<double>
                {
                    Values = orderedHourly.Select(x => x.Value.AvgResponseTime).ToArray(),
                    Name = "平均响应时间",
                    Stroke = new SolidColorPaint(SKColor.Parse("#2196F3")) { StrokeThickness = 3 },
                    Fill = null,
                    GeometrySize = 8,
                    GeometryStroke = new SolidColorPaint(SKColor.Parse("#1976D2")) { StrokeThickness = 2 },
                    GeometryFill = new SolidColorPaint(SKColors.White),
                    LineSmoothness = 0.5,
                    YToolTipLabelFormatter = (point) => $"平均: {point.Coordinate.PrimaryValue:F2} ms"
                });

                // Median line, built in the same index order as the average line.
                hourlySeries.Add(new LineSeries<double>
                {
                    Values = orderedHourly.Select(x => x.Value.MedianResponseTime).ToArray(),
                    Name = "中位数(P50)",
                    Stroke = new SolidColorPaint(SKColor.Parse("#4CAF50")) { StrokeThickness = 3 },
                    Fill = null,
                    GeometrySize = 8,
                    GeometryStroke = new SolidColorPaint(SKColor.Parse("#388E3C")) { StrokeThickness = 2 },
                    GeometryFill = new SolidColorPaint(SKColors.White),
                    LineSmoothness = 0.5,
                    YToolTipLabelFormatter = (point) => $"中位数: {point.Coordinate.PrimaryValue:F2} ms"
                });

                // P95 line, built in the same index order as the other two lines.
                hourlySeries.Add(new LineSeries<double>
                {
                    Values = orderedHourly.Select(x => x.Value.P95ResponseTime).ToArray(),
                    Name = "P95响应时间",
                    Stroke = new SolidColorPaint(SKColor.Parse("#FF9800")) { StrokeThickness = 3 },
                    Fill = null,
                    GeometrySize = 8,
                    GeometryStroke = new SolidColorPaint(SKColor.Parse("#F57C00")) { StrokeThickness = 2 },
                    GeometryFill = new SolidColorPaint(SKColors.White),
                    LineSmoothness = 0.5,
                    YToolTipLabelFormatter = (point) => $"P95: {point.Coordinate.PrimaryValue:F2} ms"
                });

                // Assigned as one array so the chart receives all three lines in a single
                // notification.
                HourlyPerformanceTrendSeries = hourlySeries.ToArray();

                HourlyPerformanceTrendXAxes = new ICartesianAxis[]
                {
                    new Axis
                    {
                        // Labels use the original key string, not the parsed number, so a key "7"
                        // becomes "7:00".
                        Labels = orderedHourly.Select(x => x.Key + ":00").ToArray(),
                        LabelsPaint = labelPaint,
                        LabelsRotation = 45,
                        Name = "小时",
                        NamePaint = labelPaint
                    }
                };

                // The Y axis shows response times in milliseconds rather than request counts.
                HourlyPerformanceTrendYAxes = new ICartesianAxis[]
                {
                    new Axis
                    {
                        // F0 rounds tick values to whole milliseconds, so 123.6 shows as "124 ms".
                        Name = "响应时间 (ms)",
                        NamePaint = labelPaint,
                        LabelsPaint = labelPaint,
                        Labeler = (value) => $"{value:F0} ms"
                    }
                };
            }
        }

        /// <summary>
        /// Raised by every notifying setter, and by the CurrentResult setter once for each derived
        /// summary property.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// With no argument, CallerMemberName fills in the calling property's name. The
        /// CurrentResult setter passes names explicitly for its derived properties.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            // The null-conditional invoke makes notifications a no-op when nothing is subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
