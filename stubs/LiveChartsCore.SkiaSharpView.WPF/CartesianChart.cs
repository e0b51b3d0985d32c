// 替身（stand-in）：代替 LiveChartsCore.SkiaSharpView.WPF 包中的 CartesianChart，
// 只为让 MainWindow.xaml 在没有该包的系统上编译。它是一个空控件，不绘制图表。
using System.Windows.Controls;

namespace LiveChartsCore.SkiaSharpView.WPF
{
    /// <summary>
    /// 笛卡尔图表控件的替身（不绘制任何内容）
    /// </summary>
    public class CartesianChart : Control
    {
    }
}
