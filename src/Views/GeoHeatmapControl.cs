/*
 * Hosts a fixed 800×500 canvas and, when given a non-empty list, clears it and draws a
 * colour-scale legend in the lower-right corner. The legend's swatch colours come from
 * GetHeatmapColor, which clamps a value to 0–1 and maps it onto a blue, cyan, yellow, orange, red
 * ramp in four equal bands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace LogAnalyzer.Core.Views;

/// <summary>
/// 地理热力图控件
/// </summary>
public class GeoHeatmapControl : UserControl
{
    /// <summary>
    /// Built in code and set as the control's Content, and every drawing call adds children to it.
    /// </summary>
    private Canvas MapCanvas;
    private double MaxCount = 1;

    public GeoHeatmapControl()
    {
        CreateCanvas();
    }

    private void CreateCanvas()
    {
        // The size is fixed, and the legend positions below are offsets from its right and bottom
        // edges.
        MapCanvas = new Canvas
        {
            Background = new SolidColorBrush(Color.FromRgb(240, 240, 240)),
            Width = 800,
            Height = 500
        };

        Content = MapCanvas;
    }

    public void DrawHeatmap(List<object> locations)
    {
        // Null or empty input returns before clearing, so whatever was drawn last stays visible.
        if (locations == null || locations.Count == 0)
            return;

        // Clearing first keeps repeated calls from stacking legends on top of each other.
        MapCanvas.Children.Clear();

        // 绘制图例
        DrawLegend();
    }

    private void DrawLegend()
    {
        var legendRect = new Rectangle
        {
            Width = 200,
            Height = 100,
            Fill = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)),
            Stroke = new SolidColorBrush(Colors.Gray),
            StrokeThickness = 1
        };

        // The box sits 10 units in from the lower-right corner.
        Canvas.SetRight(legendRect, 10);
        Canvas.SetBottom(legendRect, 10);
        MapCanvas.Children.Add(legendRect);

        // 图例标题
        var titleText = new TextBlock
        {
            Text = "访问量热力",
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Colors.Black)
        };

        Canvas.SetRight(titleText, 20);
        Canvas.SetBottom(titleText, 80);
        MapCanvas.Children.Add(titleText);

        // 色标
        for (int i = 0; i < 10; i++)
        {
            // Swatch values run from 0.0 to 0.9 in steps of 0.1, so the colour for 1.0 is never
            // shown.
            double value = i / 10.0;
            var color = GetHeatmapColor(value);

            var colorRect = new Rectangle
            {
                Width = 15,
                Height = 10,
                Fill = new SolidColorBrush(color)
            };

            // Swatches step 16 units leftward from right offset 20 and are 15 wide, which leaves a
            // 1-unit gap. Value 0 is rightmost, matching the low label at offset 20 and the high
            // label at 150.
            Canvas.SetRight(colorRect, 20 + i * 16);
            Canvas.SetBottom(colorRect, 30);
            MapCanvas.Children.Add(colorRect);
        }

        // 标签
        var lowText = new TextBlock
        {
            Text = "低",
            FontSize = 10,
            Foreground = new SolidColorBrush(Colors.Black)
        };

        Canvas.SetRight(lowText, 20);
        Canvas.SetBottom(lowText, 15);
        MapCanvas.Children.Add(lowText);

        var highText = new TextBlock
        {
            Text = "高",
            FontSize = 10,
            Foreground = new SolidColorBrush(Colors.Black)
        };

        Canvas.SetRight(highText, 150);
        Canvas.SetBottom(highText, 15);
        MapCanvas.Children.Add(highText);
    }

    private Color GetHeatmapColor(double value)
    {
        // Out-of-range input is pinned to the nearest end, so -2 draws like 0 and 5 draws like 1.
        value = Math.Max(0, Math.Min(1, value));

        // Example: 0.3 falls in the second band, giving r = 255×0.2 = 51 and b = 255×0.8 = 204, so
        // the colour is (51, 255, 204).
        if (value < 0.25)
        {
            // 蓝色 -> 青色
            byte intensity = (byte)(255 * (value / 0.25));
            return Color.FromRgb(0, intensity, 255);
        }
        else if (value < 0.5)
        {
            // 青色 -> 黄色
            byte r = (byte)(255 * ((value - 0.25) / 0.25));
            byte b = (byte)(255 * (1 - (value - 0.25) / 0.25));
            return Color.FromRgb(r, 255, b);
        }
        else if (value < 0.75)
        {
            // 黄色 -> 橙色
            byte r = 255;
            // Example: 0.6 gives g = 255×(1−0.4) = 153, so the colour is (255, 153, 0).
            byte g = (byte)(255 * (1 - (value - 0.5) / 0.25));
            return Color.FromRgb(r, g, 0);
        }
        else
        {
            // 橙色 -> 红色
            byte r = 255;
            // Green starts at 165 at 0.75 and falls to 0 at 1.0. For example, 0.875 gives 82,
            // because the byte cast truncates 82.5.
            byte g = (byte)(165 * (1 - (value - 0.75) / 0.25));
            return Color.FromRgb(r, g, 0);
        }
    }
}
