/*
 * Builds a multi-sheet Excel report from an AnalysisResult and writes it to disk with EPPlus.
 * ExportToExcelAsync creates one in-memory package, has five private builders each add and fill
 * one worksheet, then saves the package asynchronously. Sheets appear in the workbook in the order
 * the builders are called. Each builder lays out its tables with a running row counter, and the
 * shared helpers AddDataRow and ApplyHeaderStyle keep label and header formatting the same across
 * sheets. Any failure is logged and rethrown, so callers see the original exception.
 */
using OfficeOpenXml;
using LogAnalyzer.Core.Models;

namespace LogAnalyzer.Core.Services
{
    /// <summary>
    /// 导出服务 - 负责将分析结果导出为各种格式
    /// </summary>
    public class ExportService
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public ExportService()
        {
            // 设置EPPlus许可证
            ExcelPackage.LicenseContext = LicenseContext.Commercial;
        }

        /// <summary>
        /// 导出分析结果到Excel文件
        /// </summary>
        /// <param name="result">分析结果</param>
        /// <param name="filePath">导出文件路径</param>
        public async Task ExportToExcelAsync(AnalysisResult result, string filePath)
        {
            // Package creation, sheet building and saving share one try block, so an error at any
            // stage is logged once here before it reaches the caller.
            try
            {
                // The package lives only in memory until SaveAsAsync writes it, and the using
                // declaration disposes it when the method exits, whether or not it succeeded.
                using var package = new ExcelPackage();
                
                // 创建各个工作表
                CreateOverviewSheet(package, result);
                // Worksheets.Add appends, so this call order is the tab order in the saved file.
                // Each sheet name is added once per package, which matters because EPPlus rejects
                // a duplicate sheet name.
                CreateTrafficSheet(package, result);
                CreatePerformanceSheet(package, result);
                CreateUserBehaviorSheet(package, result);
                CreateSecuritySheet(package, result);
                
                // 保存文件
                await package.SaveAsAsync(new FileInfo(filePath));
                
                Serilog.Log.Information($"Excel报告已导出: {filePath}");
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "导出Excel时发生错误");
                // A bare throw rethrows the same exception with its stack trace intact. No partial
                // file is reported as exported.
                throw;
            }
        }

        /// <summary>
        /// 创建概览工作表
        /// </summary>
        private void CreateOverviewSheet(ExcelPackage package, AnalysisResult result)
        {
            // Layout: the title is in row 1, the metrics are in rows 3 to 6, row 7 is left blank
            // and the generation time is in row 8.
            var worksheet = package.Workbook.Worksheets.Add("概览");
            
            // 标题
            worksheet.Cells["A1"].Value = "日志分析报告 - 概览";
            // Merging A1:B1 lets the centred title span both columns used by the label/value rows
            // below.
            worksheet.Cells["A1:B1"].Merge = true;
            worksheet.Cells["A1"].Style.Font.Size = 16;
            worksheet.Cells["A1"].Style.Font.Bold = true;
            worksheet.Cells["A1"].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
            
            int row = 3;
            // Values are stored as formatted strings, so Excel holds text, not numbers. N0 adds
            // culture-specific group separators, so 1234567 becomes 1,234,567 under an en-US
            // culture.
            AddDataRow(worksheet, row++, "总请求数", result.TotalRequests.ToString("N0"));
            AddDataRow(worksheet, row++, "独立访客", result.UniqueVisitors.ToString("N0"));
            AddDataRow(worksheet, row++, "总流量", $"{result.TotalBandwidthMB:F2} MB");
            // The value is printed as-is with a percent sign appended, so an ErrorRate of 2.54
            // shows as 2.5% and 0.025 would show as 0.0%.
            AddDataRow(worksheet, row++, "错误率", $"{result.ErrorRate:F1}%");
            // This skips one row, leaving row 7 blank before the timestamp.
            row++;
            // DateTime.Now is the exporting machine's local time, not the time of the log data.
            AddDataRow(worksheet, row, "生成时间", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            
            // 设置列宽
            worksheet.Column(1).Width = 20;
            worksheet.Column(2).Width = 30;
            
            // 添加样式
            ApplyHeaderStyle(worksheet.Cells["A2:B2"]);
        }

        /// <summary>
        /// 创建流量分析工作表
        /// </summary>
        private void CreateTrafficSheet(ExcelPackage package, AnalysisResult result)
        {
            // Three stacked tables share columns A and B: status codes, then URLs, then IPs. Each
            // table has a bold title row and a styled header row, and one blank row separates one
            // table from the next.
            var worksheet = package.Workbook.Worksheets.Add("流量分析");
            
            int row = 1;
            
            // 状态码分布
            worksheet.Cells[row, 1].Value = "状态码分布";
            worksheet.Cells[row, 1].Style.Font.Bold = true;
            row++;
            
            worksheet.Cells[row, 1].Value = "状态码";
            worksheet.Cells[row, 2].Value = "请求次数";
            // Cells[fromRow, fromCol, toRow, toCol] selects the two header cells of the current
            // row only.
            ApplyHeaderStyle(worksheet.Cells[row, 1, row, 2]);
            row++;
            
            // Rows are sorted by status code ascending. For example, with codes 200, 304, 404 and
            // 500 the data fill rows 3 to 6.
            foreach (var status in result.StatusCodeDistribution.OrderBy(x => x.Key))
            {
                worksheet.Cells[row, 1].Value = status.Key;
                worksheet.Cells[row, 2].Value = status.Value;
                row++;
            }
            
            // This leaves one blank row. In the four-code example, row 7 stays empty and the URL
            // title goes to row 8.
            row++;
            
            // Top URLs
            worksheet.Cells[row, 1].Value = "Top 10 URL";
            worksheet.Cells[row, 1].Style.Font.Bold = true;
            row++;
            
            worksheet.Cells[row, 1].Value = "URL";
            worksheet.Cells[row, 2].Value = "访问次数";
            ApplyHeaderStyle(worksheet.Cells[row, 1, row, 2]);
            row++;
            
            // Take(10) keeps the first ten entries in TopUrls' own order, and nothing is re-sorted
            // here. With fewer than ten entries, all of them are written.
            foreach (var url in result.TopUrls.Take(10))
            {
                worksheet.Cells[row, 1].Value = url.Key;
                worksheet.Cells[row, 2].Value = url.Value;
                row++;
            }
            
            row++;
            
            // Top IPs
            worksheet.Cells[row, 1].Value = "Top 10 IP";
            worksheet.Cells[row, 1].Style.Font.Bold = true;
            row++;
            
            worksheet.Cells[row, 1].Value = "IP地址";
            worksheet.Cells[row, 2].Value = "请求次数";
            ApplyHeaderStyle(worksheet.Cells[row, 1, row, 2]);
            row++;
            
            foreach (var ip in result.TopIPs.Take(10))
            {
                worksheet.Cells[row, 1].Value = ip.Key;
                worksheet.Cells[row, 2].Value = ip.Value;
                row++;
            }
            
            // Column 1 gets a fixed width wide enough for typical URLs.
            worksheet.Column(1).Width = 60;
            // Column B holds only the counts, so it is kept narrow.
            worksheet.Column(2).Width = 15;
        }

        /// <summary>
        /// 创建性能分析工作表
        /// </summary>
        private void CreatePerformanceSheet(ExcelPackage package, AnalysisResult result)
        {
            // Unlike the other tables, this one starts at fixed rows: the title is in row 1, the
            // header in row 2 and the data from row 3.
            var worksheet = package.Workbook.Worksheets.Add("性能分析");
            
            // 每小时请求分布
            worksheet.Cells[1, 1].Value = "每小时请求分布";
            worksheet.Cells[1, 1].Style.Font.Bold = true;
            
            worksheet.Cells[2, 1].Value = "小时";
            worksheet.Cells[2, 2].Value = "请求数";
            ApplyHeaderStyle(worksheet.Cells[2, 1, 2, 2]);
            
            int row = 3;
            // Hours are sorted by key ascending. Only hours present in the dictionary get a row,
            // so an hour with no requests is missing rather than shown as zero.
            foreach (var hour in result.HourlyDistribution.OrderBy(x => x.Key))
            {
                // The key is written with :00 appended, so a key of 9 appears as 9:00, with no
                // zero padding.
                worksheet.Cells[row, 1].Value = $"{hour.Key}:00";
                worksheet.Cells[row, 2].Value = hour.Value;
                row++;
            }
            
            worksheet.Column(1).Width = 15;
            worksheet.Column(2).Width = 15;
        }

        /// <summary>
        /// 创建用户行为工作表
        /// </summary>
        private void CreateUserBehaviorSheet(ExcelPackage package, AnalysisResult result)
        {
            // Browser and operating-system tables are stacked in columns A and B, with the same
            // title, header, data and blank-row pattern as the traffic sheet.
            var worksheet = package.Workbook.Worksheets.Add("用户行为");
            
            int row = 1;
            
            // 浏览器统计
            worksheet.Cells[row, 1].Value = "浏览器分布";
            worksheet.Cells[row, 1].Style.Font.Bold = true;
            row++;
            
            worksheet.Cells[row, 1].Value = "浏览器";
            worksheet.Cells[row, 2].Value = "使用次数";
            ApplyHeaderStyle(worksheet.Cells[row, 1, row, 2]);
            row++;
            
            // Sorted by count, highest first. OrderByDescending is stable, so entries with equal
            // counts keep their dictionary enumeration order.
            foreach (var browser in result.BrowserStats.OrderByDescending(x => x.Value))
            {
                worksheet.Cells[row, 1].Value = browser.Key;
                worksheet.Cells[row, 2].Value = browser.Value;
                row++;
            }
            
            row++;
            
            // 操作系统统计
            worksheet.Cells[row, 1].Value = "操作系统分布";
            worksheet.Cells[row, 1].Style.Font.Bold = true;
            row++;
            
            worksheet.Cells[row, 1].Value = "操作系统";
            worksheet.Cells[row, 2].Value = "使用次数";
            ApplyHeaderStyle(worksheet.Cells[row, 1, row, 2]);
            row++;
            
            foreach (var os in result.OsStats.OrderByDescending(x => x.Value))
            {
                worksheet.Cells[row, 1].Value = os.Key;
                worksheet.Cells[row, 2].Value = os.Value;
                row++;
            }
            
            worksheet.Column(1).Width = 20;
            worksheet.Column(2).Width = 15;
        }

        /// <summary>
        /// 创建安全分析工作表
        /// </summary>
        private void CreateSecuritySheet(ExcelPackage package, AnalysisResult result)
        {
            var worksheet = package.Workbook.Worksheets.Add("安全分析");
            
            worksheet.Cells[1, 1].Value = "检测到的安全问题";
            worksheet.Cells[1, 1].Style.Font.Bold = true;
            
            // With no issues, row 2 holds a green notice and no header row is written. Otherwise a
            // four-column table starts at row 2.
            if (result.SecurityIssues.Count == 0)
            {
                worksheet.Cells[2, 1].Value = "未检测到安全问题";
                worksheet.Cells[2, 1].Style.Font.Color.SetColor(System.Drawing.Color.Green);
            }
            else
            {
                worksheet.Cells[2, 1].Value = "类型";
                worksheet.Cells[2, 2].Value = "IP地址";
                worksheet.Cells[2, 3].Value = "描述";
                worksheet.Cells[2, 4].Value = "次数";
                ApplyHeaderStyle(worksheet.Cells[2, 1, 2, 4]);
                
                int row = 3;
                foreach (var issue in result.SecurityIssues)
                {
                    // One row per issue, in list order, with no sorting or grouping by type or IP.
                    worksheet.Cells[row, 1].Value = issue.Type;
                    worksheet.Cells[row, 2].Value = issue.IP;
                    worksheet.Cells[row, 3].Value = issue.Description;
                    worksheet.Cells[row, 4].Value = issue.Count;
                    row++;
                }
            }
            
            // Widths are set for all four columns even when only the notice row exists.
            worksheet.Column(1).Width = 15;
            worksheet.Column(2).Width = 20;
            worksheet.Column(3).Width = 40;
            worksheet.Column(4).Width = 10;
        }

        /// <summary>
        /// 添加数据行
        /// </summary>
        private void AddDataRow(ExcelWorksheet sheet, int row, string label, string value)
        {
            // The label goes in column A in bold and the preformatted value goes in column B.
            sheet.Cells[row, 1].Value = label;
            sheet.Cells[row, 1].Style.Font.Bold = true;
            sheet.Cells[row, 2].Value = value;
        }

        /// <summary>
        /// 应用表头样式
        /// </summary>
        private void ApplyHeaderStyle(ExcelRange range)
        {
            range.Style.Font.Bold = true;
            // The fill pattern must be Solid before the background colour is set, because EPPlus
            // does not accept a background colour on a range without a fill pattern.
            range.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
            range.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightBlue);
            range.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
        }
    }
}
