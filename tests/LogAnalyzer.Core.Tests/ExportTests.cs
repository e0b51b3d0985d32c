using LogAnalyzer.Core.Models;
using LogAnalyzer.Core.Services;
using OfficeOpenXml;
using UglyToad.PdfPig;

namespace LogAnalyzer.Core.Tests;

public class ExportTests
{
    private static Task<AnalysisResult> AnalyzeSample() =>
        new CSharpAnalyzerService().AnalyzeLogAsync(TestLog.Write(TestLog.Sample), "Apache", null, CancellationToken.None);

    [Fact]
    public async Task ExportToExcelAsync_WritesTheFiveSheets()
    {
        var result = await AnalyzeSample();
        var path = Path.ChangeExtension(Path.GetTempFileName(), ".xlsx");

        await new ExportService().ExportToExcelAsync(result, path);

        using var package = new ExcelPackage(new FileInfo(path));
        var sheets = package.Workbook.Worksheets;
        Assert.Equal(new[] { "概览", "流量分析", "性能分析", "用户行为", "安全分析" }, sheets.Select(s => s.Name));
        Assert.Equal(("总请求数", "5"), (sheets["概览"].Cells["A3"].Text, sheets["概览"].Cells["B3"].Text));
        var trafficCells = sheets["流量分析"].Cells.Select(c => c.Text).ToList();
        Assert.Contains(result.TopUrls.First().Key, trafficCells);
        Assert.Equal(result.SecurityIssues[0].Type, sheets["安全分析"].Cells[3, 1].Text);
        Assert.Equal(result.SecurityIssues[0].Count.ToString(), sheets["安全分析"].Cells[3, 4].Text);
    }

    [Fact]
    public async Task ExportToPdfAsync_WritesTheReportText()
    {
        var result = await AnalyzeSample();
        var path = Path.ChangeExtension(Path.GetTempFileName(), ".pdf");

        await new PdfExportService().ExportToPdfAsync(result, path);

        using var document = PdfDocument.Open(path);
        var text = string.Join("\n", document.GetPages().Select(p => p.Text));
        Assert.Contains(result.TotalRequests.ToString(), text);
        Assert.Contains(result.TopUrls.First().Key, text);
        Assert.Contains(result.TopIPs.First().Key, text);
    }

    [Fact]
    public async Task ExportToPdfAsync_StartsNewPagesAndRethrowsWriteErrors()
    {
        var result = await AnalyzeSample();
        result.TopUrls = Enumerable.Range(0, 10).ToDictionary(i => $"/page/{i}", i => i);
        result.StatusCodeDistribution = Enumerable.Range(100, 60).ToDictionary(i => i.ToString(), i => 1);
        var path = Path.ChangeExtension(Path.GetTempFileName(), ".pdf");

        await new PdfExportService().ExportToPdfAsync(result, path);

        using (var document = PdfDocument.Open(path))
        {
            Assert.True(document.NumberOfPages > 1);
            Assert.Contains("/page/9", string.Join("\n", document.GetPages().Select(p => p.Text)));
        }
        await Assert.ThrowsAnyAsync<IOException>(() => new PdfExportService().ExportToPdfAsync(result, "/no/such/dir/report.pdf"));
    }
}
