/*
 * Turns one GeoLocationData snapshot into values a view can bind to: summary texts, a pie chart of
 * the top countries, and column charts with matching X and Y axes for provinces, cities, ISPs and
 * countries ranked by requests. Setting GeoData is the way in: it raises notices for the derived
 * texts, then calls UpdateChartData. UpdateChartData nulls every series and axis, then rebuilds
 * only the charts whose source list has entries. Each series and axis setter raises
 * PropertyChanged, so a bound view sees the reset and then the new arrays.
 */
using System.ComponentModel;
using System.Linq;
using LiveChartsCore;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LogAnalyzer.Core.Models;
using SkiaSharp;

namespace LogAnalyzer.Core.ViewModels;

public class GeoLocationViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Backing store for GeoData; every derived text and chart reads from it, and in this class it
    /// is only replaced through the GeoData setter, which also rebuilds the charts.
    /// </summary>
    private GeoLocationData? _geoData;
    /// <summary>
    /// Each series field pairs with an X and Y axis field below; all stay null until
    /// UpdateChartData fills that chart, so null means the chart has no data.
    /// </summary>
    private ISeries[]? _countryPieSeries;
    private ISeries[]? _provinceSeries;
    private ISeries[]? _citySeries;
    private ISeries[]? _ispSeries;
    private ISeries[]? _countryByRequestsSeries;
    private ICartesianAxis[]? _provinceXAxes;
    private ICartesianAxis[]? _provinceYAxes;
    private ICartesianAxis[]? _cityXAxes;
    private ICartesianAxis[]? _cityYAxes;
    private ICartesianAxis[]? _ispXAxes;
    private ICartesianAxis[]? _ispYAxes;
    private ICartesianAxis[]? _countryByRequestsXAxes;
    private ICartesianAxis[]? _countryByRequestsYAxes;

    /// <summary>
    /// GeoData stays null here, so every chart stays null and the summary texts show their "0"
    /// defaults until GeoData is set.
    /// </summary>
    public GeoLocationViewModel()
    {
        LegendTextPaint = new SolidColorPaint(SKColors.Black)
        {
            SKTypeface = SKTypeface.FromFamilyName("Microsoft YaHei", SKFontStyle.Normal)
        };
        TooltipTextPaint = new SolidColorPaint(SKColors.Black)
        {
            SKTypeface = SKTypeface.FromFamilyName("Microsoft YaHei", SKFontStyle.Normal)
        };
    }

    public GeoLocationViewModel(GeoLocationData geoData)
    {
        LegendTextPaint = new SolidColorPaint(SKColors.Black)
        {
            SKTypeface = SKTypeface.FromFamilyName("Microsoft YaHei", SKFontStyle.Normal)
        };
        TooltipTextPaint = new SolidColorPaint(SKColors.Black)
        {
            SKTypeface = SKTypeface.FromFamilyName("Microsoft YaHei", SKFontStyle.Normal)
        };

        // Assigning through the property rather than the field raises the change notices and
        // builds the charts right away.
        GeoData = geoData;
    }

    public GeoLocationData? GeoData
    {
        get => _geoData;
        set
        {
            _geoData = value;
            OnPropertyChanged(nameof(GeoData));
            // The derived text properties have no setters and are computed from _geoData on each
            // read, so their notices must be raised here for a bound view to refresh them.
            OnPropertyChanged(nameof(HasGeoData));
            OnPropertyChanged(nameof(TotalUniqueIps));
            OnPropertyChanged(nameof(IpsGeolocated));
            OnPropertyChanged(nameof(GeolocatedPercentage));
            // The chart rebuild comes after the text notices; each series and axis assignment
            // inside it raises its own notice.
            UpdateChartData();
        }
    }

    /// <summary>
    /// Null data counts as no data.
    /// </summary>
    public bool HasGeoData => _geoData?.HasGeoData ?? false;
    
    /// <summary>
    /// N0 formats with group separators and no decimals under the current culture, e.g. 12345
    /// becomes "12,345" in an English culture; null data reads "0".
    /// </summary>
    public string TotalUniqueIps => _geoData?.TotalUniqueIps.ToString("N0") ?? "0";
    public string IpsGeolocated => _geoData?.IpsGeolocated.ToString("N0") ?? "0";
    /// <summary>
    /// The value is shown as already a percentage with one decimal, e.g. 87.456 becomes "87.5%" in
    /// an English culture.
    /// </summary>
    public string GeolocatedPercentage => _geoData != null ? $"{_geoData.GeolocatedPercentage:F1}%" : "0%";

    // 国家饼图
    public ISeries[]? CountryPieSeries
    {
        // The setter raises the notice on every assignment, even of the same or a null array,
        // which is what lets the reset in UpdateChartData reach the view.
        get => _countryPieSeries;
        set
        {
            _countryPieSeries = value;
            OnPropertyChanged(nameof(CountryPieSeries));
        }
    }

    // 省份柱状图
    public ISeries[]? ProvinceSeries
    {
        get => _provinceSeries;
        set { _provinceSeries = value; OnPropertyChanged(nameof(ProvinceSeries)); }
    }

    // 城市柱状图
    public ISeries[]? CitySeries
    {
        get => _citySeries;
        set { _citySeries = value; OnPropertyChanged(nameof(CitySeries)); }
    }

    // ISP柱状图
    public ISeries[]? IspSeries
    {
        get => _ispSeries;
        set { _ispSeries = value; OnPropertyChanged(nameof(IspSeries)); }
    }

    // 按请求数统计的国家柱状图
    public ISeries[]? CountryByRequestsSeries
    {
        get => _countryByRequestsSeries;
        set { _countryByRequestsSeries = value; OnPropertyChanged(nameof(CountryByRequestsSeries)); }
    }

    // 坐标轴属性
    public ICartesianAxis[]? ProvinceXAxes
    {
        get => _provinceXAxes;
        set { _provinceXAxes = value; OnPropertyChanged(nameof(ProvinceXAxes)); }
    }

    public ICartesianAxis[]? ProvinceYAxes
    {
        get => _provinceYAxes;
        set { _provinceYAxes = value; OnPropertyChanged(nameof(ProvinceYAxes)); }
    }

    public ICartesianAxis[]? CityXAxes
    {
        get => _cityXAxes;
        set { _cityXAxes = value; OnPropertyChanged(nameof(CityXAxes)); }
    }

    public ICartesianAxis[]? CityYAxes
    {
        get => _cityYAxes;
        set { _cityYAxes = value; OnPropertyChanged(nameof(CityYAxes)); }
    }

    public ICartesianAxis[]? IspXAxes
    {
        get => _ispXAxes;
        set { _ispXAxes = value; OnPropertyChanged(nameof(IspXAxes)); }
    }

    public ICartesianAxis[]? IspYAxes
    {
        get => _ispYAxes;
        set { _ispYAxes = value; OnPropertyChanged(nameof(IspYAxes)); }
    }

    public ICartesianAxis[]? CountryByRequestsXAxes
    {
        get => _countryByRequestsXAxes;
        set { _countryByRequestsXAxes = value; OnPropertyChanged(nameof(CountryByRequestsXAxes)); }
    }

    public ICartesianAxis[]? CountryByRequestsYAxes
    {
        get => _countryByRequestsYAxes;
        set { _countryByRequestsYAxes = value; OnPropertyChanged(nameof(CountryByRequestsYAxes)); }
    }

    // 文字画笔属性 - 黑色
    public SolidColorPaint LegendTextPaint { get; }

    /// <summary>
    /// Both paints are get-only and created once in the constructor, so each bound chart shares the
    /// same instances for the object's lifetime.
    /// </summary>
    public SolidColorPaint TooltipTextPaint { get; }

    /// <summary>
    /// Rebuilds all five charts from _geoData. Each block reads its own source list, keeps its
    /// first ten entries and fills a series plus X and Y axes; a block whose list is null or empty
    /// leaves its chart null from the reset. The blocks are independent, so one empty list does not
    /// stop the others.
    /// </summary>
    private void UpdateChartData()
    {
        // The charts of the previous GeoData are cleared first, so none outlives the data it shows.
        CountryPieSeries = ProvinceSeries = CitySeries = IspSeries = CountryByRequestsSeries = null;
        ProvinceXAxes = ProvinceYAxes = CityXAxes = CityYAxes = IspXAxes = IspYAxes = CountryByRequestsXAxes = CountryByRequestsYAxes = null;
        // A HasGeoData value of false is handled like null data; the return comes after the reset,
        // so the view shows no charts at all.
        if (_geoData == null || !_geoData.HasGeoData) return;

        // 创建支持中文的字体 - 使用黑色文字
        var chineseTypeface = SKTypeface.FromFamilyName("Microsoft YaHei", SKFontStyle.Normal);
        // This one text paint is shared by every axis built below, while each series gets its own
        // data-label paint with the same typeface.
        var chineseTextPaint = new SolidColorPaint(SKColors.Black) 
        { 
            SKTypeface = chineseTypeface 
        };

        // 鲜艳的颜色数组用于饼图
        var colorPalette = new[]
        {
            SKColor.Parse("#2196F3"), // 蓝色
            SKColor.Parse("#4CAF50"), // 绿色
            SKColor.Parse("#FF9800"), // 橙色
            SKColor.Parse("#9C27B0"), // 紫色
            SKColor.Parse("#F44336"), // 红色
            SKColor.Parse("#00BCD4"), // 青色
            SKColor.Parse("#FFEB3B"), // 黄色
            SKColor.Parse("#795548"), // 棕色
            SKColor.Parse("#607D8B"), // 蓝灰色
            SKColor.Parse("#E91E63")  // 粉色
        };

        // 国家饼图 - 只显示前10个国家
        if (_geoData.TopCountries != null && _geoData.TopCountries.Any())
        {
            // Take(10) keeps the first ten in the order the source list already has; nothing is
            // sorted here, so each chart shows whatever ranking the list arrives in. The other
            // charts use Take(10) the same way.
            var topCountries = _geoData.TopCountries.Take(10);
            // Slice labels divide by total unique IPs, not by the sum of the slices shown, so with
            // more than ten countries the labels add up to under 100%; e.g. 250 of 1000 IPs reads
            // "25.0%".
            var totalUniqueIps = _geoData.TotalUniqueIps;
            // index % colorPalette.Length cycles the palette; with ten colours and at most ten
            // slices, every slice gets a different colour.
            CountryPieSeries = topCountries.Select((x, index) => new PieSeries<int>
            {
                Values = new[] { x.Count },
                Name = x.Country,
                Fill = new SolidColorPaint(colorPalette[index % colorPalette.Length]),
                DataLabelsPaint = new SolidColorPaint(SKColors.White) { SKTypeface = chineseTypeface },
                DataLabelsSize = 14,
                DataLabelsPosition = LiveChartsCore.Measure.PolarLabelsPosition.Outer,
                DataLabelsFormatter = point => $"{x.Country}\n{x.Count} ({(x.Count * 100.0 / totalUniqueIps):F1}%)"
            }).ToArray();
        }

        // 省份柱状图（只显示前10个）
        if (_geoData.TopProvinces != null && _geoData.TopProvinces.Any())
        {
            // ToList fixes the ten entries so the tooltip lambda can index them by point.Index;
            // the index lines up with Values and the X labels because all three come from this one
            // list in the same order.
            var topProvinces = _geoData.TopProvinces.Take(10).ToList();
            
            ProvinceSeries = new ISeries[]
            {
                new ColumnSeries<int>
                {
                    Values = topProvinces.Select(x => x.Count).ToArray(),
                    Name = "IP数量",
                    Fill = new SolidColorPaint(SKColor.Parse("#2196F3")),
                    DataLabelsPaint = new SolidColorPaint(SKColors.Black) { SKTypeface = chineseTypeface },
                    DataLabelsSize = 12,
                    DataLabelsPosition = LiveChartsCore.Measure.DataLabelsPosition.Right,
                    YToolTipLabelFormatter = point => $"{topProvinces[point.Index].Province}: {point.Coordinate.PrimaryValue} IP"
                }
            };

            // X labels are the province names, in the same positions as the bar values, drawn at a
            // 45 degree slant.
            ProvinceXAxes = new ICartesianAxis[]
            {
                new Axis
                {
                    Labels = topProvinces.Select(x => x.Province).ToArray(),
                    LabelsPaint = chineseTextPaint,
                    LabelsRotation = 45
                }
            };

            // Y ticks use N0, e.g. a tick at 1500.0 reads "1,500".
            ProvinceYAxes = new ICartesianAxis[]
            {
                new Axis
                {
                    Name = "IP数量",
                    NamePaint = chineseTextPaint,
                    LabelsPaint = chineseTextPaint,
                    Labeler = value => value.ToString("N0")
                }
            };
        }

        // 城市柱状图（只显示前10个）
        if (_geoData.TopCities != null && _geoData.TopCities.Any())
        {
            // Built the same way as the province chart, with city names and a green fill; the list
            // keeps the tooltip lookup by point index aligned with the bars.
            var topCities = _geoData.TopCities.Take(10).ToList();
            
            CitySeries = new ISeries[]
            {
                new ColumnSeries<int>
                {
                    Values = topCities.Select(x => x.Count).ToArray(),
                    Name = "IP数量",
                    Fill = new SolidColorPaint(SKColor.Parse("#4CAF50")),
                    DataLabelsPaint = new SolidColorPaint(SKColors.Black) { SKTypeface = chineseTypeface },
                    DataLabelsSize = 12,
                    DataLabelsPosition = LiveChartsCore.Measure.DataLabelsPosition.Right,
                    YToolTipLabelFormatter = point => $"{topCities[point.Index].City}: {point.Coordinate.PrimaryValue} IP"
                }
            };

            CityXAxes = new ICartesianAxis[]
            {
                new Axis
                {
                    // City names fill the X positions in the same order as the values above.
                    Labels = topCities.Select(x => x.City).ToArray(),
                    LabelsPaint = chineseTextPaint,
                    LabelsRotation = 45
                }
            };

            CityYAxes = new ICartesianAxis[]
            {
                new Axis
                {
                    Name = "IP数量",
                    NamePaint = chineseTextPaint,
                    LabelsPaint = chineseTextPaint,
                    Labeler = value => value.ToString("N0")
                }
            };
        }

        // ISP柱状图（只显示前10个）
        if (_geoData.TopIsps != null && _geoData.TopIsps.Any())
        {
            // Same build again for ISPs with an orange fill; the tooltip reads the ISP name from
            // this list by point index.
            var topIsps = _geoData.TopIsps.Take(10).ToList();
            
            IspSeries = new ISeries[]
            {
                new ColumnSeries<int>
                {
                    Values = topIsps.Select(x => x.Count).ToArray(),
                    Name = "IP数量",
                    Fill = new SolidColorPaint(SKColor.Parse("#FF9800")),
                    DataLabelsPaint = new SolidColorPaint(SKColors.Black) { SKTypeface = chineseTypeface },
                    DataLabelsSize = 12,
                    DataLabelsPosition = LiveChartsCore.Measure.DataLabelsPosition.Right,
                    YToolTipLabelFormatter = point => $"{topIsps[point.Index].Isp}: {point.Coordinate.PrimaryValue} IP"
                }
            };

            IspXAxes = new ICartesianAxis[]
            {
                new Axis
                {
                    // ISP names fill the X positions in the same order as the values above.
                    Labels = topIsps.Select(x => x.Isp).ToArray(),
                    LabelsPaint = chineseTextPaint,
                    LabelsRotation = 45
                }
            };

            IspYAxes = new ICartesianAxis[]
            {
                new Axis
                {
                    Name = "IP数量",
                    NamePaint = chineseTextPaint,
                    LabelsPaint = chineseTextPaint,
                    Labeler = value => value.ToString("N0")
                }
            };
        }

        // 按请求数的国家柱状图（只显示前10个）
        if (_geoData.IpGeoDistribution?.TopCountries != null && _geoData.IpGeoDistribution.TopCountries.Any())
        {
            // This list comes from IpGeoDistribution, not from TopCountries; the null-conditional
            // check above means a missing distribution just leaves this chart null.
            var topCountriesByRequests = _geoData.IpGeoDistribution.TopCountries.Take(10).ToList();
            
            CountryByRequestsSeries = new ISeries[]
            {
                new ColumnSeries<int>
                {
                    // Bars here measure Requests rather than Count, so the series name, tooltip
                    // text and Y axis all say requests instead of IPs.
                    Values = topCountriesByRequests.Select(x => x.Requests).ToArray(),
                    Name = "请求数",
                    Fill = new SolidColorPaint(SKColor.Parse("#9C27B0")),
                    DataLabelsPaint = new SolidColorPaint(SKColors.Black) { SKTypeface = chineseTypeface },
                    DataLabelsSize = 12,
                    DataLabelsPosition = LiveChartsCore.Measure.DataLabelsPosition.Right,
                    YToolTipLabelFormatter = point => $"{topCountriesByRequests[point.Index].Country}: {point.Coordinate.PrimaryValue} 请求"
                }
            };

            CountryByRequestsXAxes = new ICartesianAxis[]
            {
                new Axis
                {
                    // Country names fill the X positions in the same order as the request values.
                    Labels = topCountriesByRequests.Select(x => x.Country).ToArray(),
                    LabelsPaint = chineseTextPaint,
                    LabelsRotation = 45
                }
            };

            CountryByRequestsYAxes = new ICartesianAxis[]
            {
                new Axis
                {
                    Name = "请求数",
                    NamePaint = chineseTextPaint,
                    LabelsPaint = chineseTextPaint,
                    Labeler = value => value.ToString("N0")
                }
            };
        }
    }

    /// <summary>
    /// Raised once per property assignment; the GeoData setter raises it five times and then more
    /// through UpdateChartData.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the caller's name only when no argument is given; every call in
    /// this class passes nameof explicitly, which lets the GeoData setter announce other
    /// properties.
    /// </summary>
    protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        // With no subscribers, the null-conditional call raises nothing.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
