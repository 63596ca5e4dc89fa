// 替身（stand-in）：发布服务器的本地替身，不是真正的发布服务器。只在 127.0.0.1:PORT 上提供安装程序用到的两个地址：
//   GET /apks/judge-update.json（任意查询串）→ 清单 version/url/md5/size/note；GET 清单里的 url → 构建文件的字节。其它一律 404。
// 用法：dotnet run stubs/UpdateServer.cs -- BUILD.exe VERSION PORT
// 启动时按发布步骤从 BUILD.exe 算出 md5 与 size；每次下载都读取文件此刻在磁盘上的字节（之后改动文件会造成真实的校验不符）。
using System.Net;
using System.Security.Cryptography;
using System.Text;

var (build, version, port) = (Path.GetFullPath(args[0]), args[1], int.Parse(args[2]));
var published = File.ReadAllBytes(build);
var md5 = Convert.ToHexString(MD5.HashData(published)).ToLowerInvariant();
var size = published.Length;
var buildPath = "/apks/judge-" + version + ".exe";
var manifest = Encoding.UTF8.GetBytes(
    $"{{\"version\":\"{version}\",\"url\":\"http://127.0.0.1:{port}{buildPath}\",\"md5\":\"{md5}\",\"size\":{size},\"note\":\"stand-in\"}}");

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"发布服务器替身：http://127.0.0.1:{port}/apks/judge-update.json → v{version}，{size} 字节，md5 {md5}");
while (true)
{
    var ctx = listener.GetContext();
    try
    {
        var path = ctx.Request.Url!.AbsolutePath;
        var body = path == "/apks/judge-update.json" ? manifest : path == buildPath ? File.ReadAllBytes(build) : null;
        if (body == null) ctx.Response.StatusCode = 404;
        else
        {
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body);
        }
        ctx.Response.Close();
    }
    catch (Exception e) { Console.WriteLine("请求失败：" + e.Message); }
}
