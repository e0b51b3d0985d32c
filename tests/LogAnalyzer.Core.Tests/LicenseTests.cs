using System.Net;
using System.Net.Sockets;
using System.Text;
using LogAnalyzer.Core.Config;
using LogAnalyzer.Core.Services;
using Newtonsoft.Json.Linq;

namespace LogAnalyzer.Core.Tests;

public class LicenseTests
{
    public LicenseTests()
    {
        // ReportStartupAsync also looks up the public IP on the Internet; send that through a
        // closed local proxy so that the tests reach only this machine.
        HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:9") { BypassProxyOnLocal = true };
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task ReportStartupAsync_PostsTheReportAndThrowsOnRefusal()
    {
        var url = $"http://127.0.0.1:{FreePort()}/";
        using var server = new HttpListener();
        server.Prefixes.Add(url);
        server.Start();
        var received = Task.Run(async () =>
        {
            var context = await server.GetContextAsync();
            var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            context.Response.StatusCode = 403;
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes("{\"code\":403,\"message\":\"设备未授权\",\"data\":[]}"));
            context.Response.Close();
            return JObject.Parse(body);
        });

        var error = await Assert.ThrowsAsync<LicenseValidationException>(() =>
            new LicenseService(url, "test-key", "1.2.0").ReportStartupAsync(startupArgs: new[] { "--x" }));

        Assert.Equal("授权验证失败: 设备未授权", error.Message);
        Assert.Null(error.ResponseData);
        var body = await received;
        Assert.Equal("test-key", (string?)body["api_key"]);
        Assert.Equal("web_log_analysis120", (string?)body["soft"]);
        Assert.Equal(64, ((string?)body["deviceInfo"]?["device_id"])?.Length);
        Assert.NotNull(body["osInfo"]?["os_version"]);
        Assert.Equal("1.2.0", (string?)body["softwareInfo"]?["version"]);
        Assert.Equal("--x", (string?)body["runtimeInfo"]?["startup_args"]?[0]);
    }

    [Fact]
    public async Task ReportStartupAsync_WithNoServer_ReportsANetworkFailure()
    {
        var error = await Assert.ThrowsAnyAsync<Exception>(() =>
            new LicenseService($"http://127.0.0.1:{FreePort()}/", "", "1.2.0").ReportStartupAsync());

        Assert.StartsWith("网络请求失败", error.Message);
    }

    [Fact]
    public void LicenseManager_TextAndColourFollowTheStatus()
    {
        var manager = LicenseManager.Instance;

        manager.SetLicenseInvalid("网络请求失败");
        Assert.Equal(("未授权 - 网络请求失败", "#F44336", false), (manager.GetStatusText(), manager.GetStatusColor(), manager.IsLicenseValid));

        var expected = new Dictionary<string, (string, string)>
        {
            ["active"] = ("✅ 已授权", "#4CAF50"),
            ["expired"] = ("⚠ 已过期", "#FF9800"),
            ["disabled"] = ("❌ 已禁用", "#F44336"),
            ["unknown"] = ("状态: unknown", "#9E9E9E")
        };
        foreach (var (status, (text, colour)) in expected)
        {
            manager.UpdateLicenseStatus(new LicenseResponse { LicenseStatus = status, DeviceCount = 2, AllowOffline = 1 });
            Assert.Equal((text, colour), (manager.GetStatusText(), manager.GetStatusColor()));
        }
        Assert.Equal((2, 0, true, false), (manager.DeviceCount, manager.DeviceLimit, manager.AllowOffline, manager.AllowUnactivated));
    }

    [Fact]
    public void MaskedLicenseKey_ShowsTenCharactersAtEachEndOfALongKey()
    {
        var manager = LicenseManager.Instance;

        manager.Config = new LicenseConfig();
        Assert.Equal("未配置", manager.MaskedLicenseKey);
        manager.Config.LicenseKey = "ABCDEFGHIJ0123456789";
        Assert.Equal("ABCDEFGHIJ0123456789", manager.MaskedLicenseKey);
        manager.Config.LicenseKey = "ABCDEFGHIJ-middle-0123456789";
        Assert.Equal("ABCDEFGHIJ...0123456789", manager.MaskedLicenseKey);
    }
}
