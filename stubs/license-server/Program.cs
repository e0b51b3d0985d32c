// 替身（stand-in）：授权服务器无法获得，这个控制台程序在本机监听，代替它回答
// LicenseService.ReportStartupAsync 的请求。它总是拒绝授权：code 不是 200，data 为空数组。
// 用法：dotnet run --project stubs/license-server [监听地址，默认 http://localhost:5080/]
using System.Net;
using System.Text;

var prefix = args.Length > 0 ? args[0] : "http://localhost:5080/";
using var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"授权服务替身已启动: {prefix}（拒绝所有授权请求）");

var reply = Encoding.UTF8.GetBytes("{\"code\":403,\"message\":\"授权服务替身：拒绝授权\",\"data\":[]}");
while (true)
{
    var context = await listener.GetContextAsync();
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {context.Request.HttpMethod} {context.Request.Url}");
    context.Response.StatusCode = 403;
    context.Response.ContentType = "application/json; charset=utf-8";
    await context.Response.OutputStream.WriteAsync(reply);
    context.Response.Close();
}
