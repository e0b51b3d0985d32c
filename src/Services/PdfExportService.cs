/*
 * Writes an analysis result as an A4 PDF with SkiaSharp on a worker thread. The report is a fixed
 * sequence of titled two-column tables (overview, status codes, top URLs and IPs, hours, browsers
 * and operating systems), followed by a four-column table of security issues. PdfPageWriter owns
 * the page state: each Row call moves a cursor down and starts a new page when the line would pass
 * the bottom margin. Failures are logged with Serilog and rethrown to the caller.
 */
using SkiaSharp;
using LogAnalyzer.Core.Models;

namespace LogAnalyzer.Core.Services
{
    /// <summary>
    /// PDF导出服务 - 用 SkiaSharp 的 PDF 文档绘制与 Excel 报告相同的内容
    /// </summary>
    public class PdfExportService
    {
        /// <summary>
        /// Page size in PDF points (1/72 inch); 595 by 842 is A4 portrait.
        /// </summary>
        private const float PageWidth = 595;
        private const float PageHeight = 842;
        private const float Margin = 40;
        private const float TextSize = 10;
        /// <summary>
        /// X position of the value column. Keys get the width from Margin to 10 points short of it
        /// (460 - 40 - 10 = 410 points), and values get the 95 points left before the right margin.
        /// </summary>
        private const float ValueColumn = 460;

        /// <summary>
        /// 导出分析结果到PDF文件
        /// </summary>
        /// <param name="result">分析结果</param>
        /// <param name="filePath">导出文件路径</param>
        public async Task ExportToPdfAsync(AnalysisResult result, string filePath)
        {
            try
            {
                // Runs the synchronous drawing off the calling thread, so a UI caller stays
                // responsive; exceptions from the drawing surface through this await.
                await Task.Run(() => WriteReport(result, filePath));
                Serilog.Log.Information($"PDF报告已导出: {filePath}");
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "导出PDF时发生错误");
                throw;
            }
        }

        private static void WriteReport(AnalysisResult result, string filePath)
        {
            // The using declarations dispose in reverse order, so the writer ends the last page
            // and closes the document before its stream and file are closed.
            using var file = File.Create(filePath);
            using var stream = new SKManagedWStream(file);
            using var document = SKDocument.CreatePdf(stream);
            using var writer = new PdfPageWriter(document);

            // 标题和概览
            writer.Row(18, true, ("日志分析报告", Margin, PageWidth - 2 * Margin));
            // Uses DateTime.Now, so the time shown is the exporting machine's local time.
            writer.Row(TextSize, false, ($"生成时间: {DateTime.Now:yyyy-MM-dd HH:mm:ss}", Margin, 300));
            WriteTable(writer, "概览", "项目", "数值", new[]
            {
                ("总请求数", result.TotalRequests.ToString("N0")),
                ("独立访客", result.UniqueVisitors.ToString("N0")),
                ("总流量", $"{result.TotalBandwidthMB:F2} MB"),
                ("错误率", $"{result.ErrorRate:F1}%")
            });

            // Sorted as text, which for three-digit codes matches numeric order.
            WriteTable(writer, "状态码分布", "状态码", "请求次数",
                result.StatusCodeDistribution.OrderBy(x => x.Key).Select(x => (x.Key, x.Value.ToString())));
            // Not sorted here: the first ten entries in the dictionary's enumeration order, so the
            // order in which TopUrls and TopIPs are filled decides what the report shows.
            WriteTable(writer, "Top 10 URL", "URL", "访问次数",
                result.TopUrls.Take(10).Select(x => (x.Key, x.Value.ToString())));
            WriteTable(writer, "Top 10 IP", "IP地址", "请求次数",
                result.TopIPs.Take(10).Select(x => (x.Key, x.Value.ToString())));
            // Keys are ints, so hours sort numerically; each is shown as, for example, 13:00.
            WriteTable(writer, "每小时请求分布", "小时", "请求数",
                result.HourlyDistribution.OrderBy(x => x.Key).Select(x => ($"{x.Key}:00", x.Value.ToString())));
            WriteTable(writer, "浏览器分布", "浏览器", "使用次数",
                result.BrowserStats.OrderByDescending(x => x.Value).Select(x => (x.Key, x.Value.ToString())));
            WriteTable(writer, "操作系统分布", "操作系统", "使用次数",
                result.OsStats.OrderByDescending(x => x.Value).Select(x => (x.Key, x.Value.ToString())));

            // 安全问题
            writer.Row(14, true, ("检测到的安全问题", Margin, PageWidth - 2 * Margin));
            // Returns early, so anything added after this section is skipped when there are no
            // issues; the using declarations still finish the document.
            if (result.SecurityIssues.Count == 0)
            {
                writer.Row(TextSize, false, ("未检测到安全问题", Margin, 300));
                return;
            }

            // Column positions and widths are fixed. Description gets 255 points, and longer text
            // is clipped, not wrapped.
            writer.Row(TextSize, true, ("类型", Margin, 95), ("IP地址", 140, 95), ("描述", 240, 255), ("次数", 500, 55));
            foreach (var issue in result.SecurityIssues)
            {
                writer.Row(TextSize, false, (issue.Type, Margin, 95), (issue.IP, 140, 95),
                    (issue.Description, 240, 255), (issue.Count.ToString(), 500, 55));
            }
        }

        /// <summary>
        /// 写一节两列表格
        /// </summary>
        private static void WriteTable(PdfPageWriter writer, string title, string keyHeader, string valueHeader,
            IEnumerable<(string Key, string Value)> rows)
        {
            writer.Row(14, true, (title, Margin, PageWidth - 2 * Margin));
            writer.Row(TextSize, true, (keyHeader, Margin, ValueColumn - Margin - 10), (valueHeader, ValueColumn, PageWidth - Margin - ValueColumn));
            foreach (var (key, value) in rows)
            {
                writer.Row(TextSize, false, (key, Margin, ValueColumn - Margin - 10), (value, ValueColumn, PageWidth - Margin - ValueColumn));
            }
        }

        /// <summary>
        /// 逐行绘制文本，页满时换新页
        /// </summary>
        private sealed class PdfPageWriter : IDisposable
        {
            private readonly SKDocument _document;
            private readonly SKPaint _paint;
            private SKCanvas? _canvas;
            private float _y;

            public PdfPageWriter(SKDocument document)
            {
                _document = document;
                _paint = new SKPaint
                {
                    Typeface = SKTypeface.FromFamilyName("Microsoft YaHei", SKFontStyle.Normal),
                    Color = SKColors.Black,
                    IsAntialias = true
                };
            }

            /// <summary>
            /// 写一行，每个单元格为（文本, 左边距, 宽度），超出宽度的部分被裁掉
            /// </summary>
            public void Row(float textSize, bool bold, params (string Text, float X, float Width)[] cells)
            {
                // 1.8 times the text size, for example 18 points for 10-point text and 25.2 for
                // 14-point titles.
                var lineHeight = textSize * 1.8f;
                // The first page begins lazily on the first row. A new page begins when this row's
                // baseline would fall below PageHeight minus Margin, that is, past 802.
                if (_canvas == null || _y + lineHeight > PageHeight - Margin)
                {
                    if (_canvas != null)
                        _document.EndPage();
                    _canvas = _document.BeginPage(PageWidth, PageHeight);
                    // The cursor restarts at the top margin, so the first baseline on a page is
                    // Margin plus one line height.
                    _y = Margin;
                }

                _y += lineHeight;
                _paint.TextSize = textSize;
                // Imitates bold, because the paint holds only the normal style of the typeface.
                _paint.FakeBoldText = bold;
                foreach (var (text, x, width) in cells)
                {
                    _canvas.Save();
                    // The clip runs from the previous line's baseline to textSize below this
                    // baseline, so descenders show while text wider than its cell is cut off.
                    _canvas.ClipRect(new SKRect(x, _y - lineHeight, x + width, _y + textSize));
                    _canvas.DrawText(text, x, _y, _paint);
                    _canvas.Restore();
                }
            }

            public void Dispose()
            {
                // Ends a page only if one was begun, so a writer that drew no rows just closes the
                // document.
                if (_canvas != null)
                    _document.EndPage();
                _document.Close();
                // The paint belongs to this writer; the document is only closed, and the caller's
                // using disposes it.
                _paint.Dispose();
            }
        }
    }
}
