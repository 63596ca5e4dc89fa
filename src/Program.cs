/*
 * Installs, upgrades or uninstalls a single-executable app for the current user, and `Main`
 * chooses between uninstall and install from the command-line flags. Install works out the
 * installed version and fetches a JSON manifest from the first mirror that gives a usable one. If
 * none does, it falls back to an exe beside the installer. When the versions already match it only
 * restores the shortcuts and the uninstall entry. Otherwise it downloads and verifies the new exe,
 * closes any running copy, copies the exe in, copies the installer itself in as the uninstaller,
 * and writes the shortcuts and the uninstall registry entry. Exit codes are 0 for done or nothing
 * to do, 1 for failure and 3 when the app stays running.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace JudgeInstaller;

internal static class Program
{
    /// <summary>
    /// Used as the uninstall registry key name, as the process name matched in
    /// `EnsureNotRunningAsync`, and as the exe name `FindLocalAppExe` looks for.
    /// </summary>
    private const string AppName = "裁判监控";
    private const string Publisher = "galroria";
    private const string HomeUrl = "https://live.example/";

    private static string InstallDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "galroria", "裁判监控");
    private static string AppExe => Path.Combine(InstallDir, "裁判监控.exe");
    /// <summary>
    /// When present, this file takes precedence over the exe's file version in `InstalledVersion`.
    /// It is rewritten after every copy.
    /// </summary>
    private static string VersionFile => Path.Combine(InstallDir, "version.txt");
    /// <summary>
    /// This is a copy of the installer itself, and it is started with `--uninstall`.
    /// </summary>
    private static string UninstallExe => Path.Combine(InstallDir, "卸载裁判监控.exe");
    private static string StartMenuDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs", "galroria");
    private static string DesktopDir => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    // 设置：环境变量 JUDGE_MANIFEST_URL 给出时，以它代替下面两个镜像地址。
    private static readonly string[] ManifestUrls = Environment.GetEnvironmentVariable("JUDGE_MANIFEST_URL") is { Length: > 0 } url ? [url] :
    [
        "https://live.example/apks/judge-update.json",
        "https://apk.example/apks/judge-update.json",
    ];
    /// <summary>
    /// One client is shared by the manifest fetch and the download.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Flags match case-insensitively anywhere in `args`. `--uninstall` overrides install,
    /// `--silent` skips every key prompt, and `--force` reinstalls even when the versions match.
    /// </summary>
    private static int Main(string[] args)
    {
        // Setting the encoding can throw when there is no usable console, and the error is ignored
        // so the installer still runs.
        try { Console.OutputEncoding = Encoding.UTF8; } catch { }
        var silent = args.Any(x => x.Equals("--silent", StringComparison.OrdinalIgnoreCase));
        var uninstallOnly = args.Any(x => x.Equals("--uninstall", StringComparison.OrdinalIgnoreCase));
        var force = args.Any(x => x.Equals("--force", StringComparison.OrdinalIgnoreCase));
        Console.Title = "裁判监控 安装程序";
        Line("════ galroria · 裁判监控 安装程序 ════");
        return uninstallOnly ? DoUninstall(silent) : DoInstall(silent, force).GetAwaiter().GetResult();
    }

    private static async Task<int> DoInstall(bool silent, bool force)
    {
        // Created first so the later copy has a target folder. It stays even if the install fails
        // afterwards.
        Directory.CreateDirectory(InstallDir);
        var current = InstalledVersion();
        Line("安装位置：" + InstallDir);
        Line("已安装版本：" + (current.Length > 0 ? "v" + current : "（未安装）"));

        // `null` means every mirror failed or lacked a version or url.
        var info = await FetchManifestAsync();
        string? src = null;
        if (info == null)
        {
            src = FindLocalAppExe();
            Line("⚠ 联网获取版本信息失败：" + (src != null ? "改用本安装包同目录的 裁判监控.exe" : "且同目录没有 裁判监控.exe，无法安装"));
            if (src == null)
            {
                if (!silent) { Line("按任意键退出…"); Console.ReadKey(true); }
                return 1;
            }
        }
        else Line($"云端版本：v{info.Version} · {info.Size / 1048576.0:F1} MB");
        // Offline, the version comes from the local exe's file version, or is "" if it has none.
        var latest = info?.Version ?? FileVer(src!);
        if (!force && current.Length > 0 && SameVersion(current, latest))
        {
            Line("✅ 已是最新版本 v" + current + "，无需重复安装。");
            CreateShortcuts(); WriteArp(current);
            Line("   已检查/补回 桌面与开始菜单快捷方式。");
            if (!silent)
            {
                Line("回车 = 直接启动裁判端；输入 r 回车 = 重新安装；其它键 = 退出。");
                var k = Console.ReadKey(true);
                if (k.Key != ConsoleKey.R)
                {
                    if (k.Key == ConsoleKey.Enter) Start(AppExe);
                    return 0;
                }
            }
            else return 0;
        }
        // A forced reinstall of the same version skips this message.
        if (current.Length > 0 && !SameVersion(current, latest))
            Line($"发现新版本：v{current} → v{latest}，开始升级（配置 appsettings.json 会保留）…");

        string tmp;
        if (info != null)
        {
            // The download lands in a ".part" file first and is renamed to this path only after it
            // passes its checks.
            tmp = Path.Combine(Path.GetTempPath(), "裁判监控-" + info.Version + ".exe");
            Line("正在下载…");
            try { await DownloadAsync(info, tmp); }
            catch (Exception e) { Line("❌ 下载失败：" + e.Message); if (!silent) { Line("按任意键退出…"); Console.ReadKey(true); } return 1; }
        }
        else tmp = src!;

        // Checked only after the download, so the app keeps running while the file is fetched.
        if (!await EnsureNotRunningAsync(silent)) { Line("❌ 裁判端正在运行且未能关闭，取消安装。"); if (!silent) { Line("按任意键退出…"); Console.ReadKey(true); } return 3; }

        Line("安装中…");
        try
        {
            // Only the exe and version.txt are written, so other files in the folder, such as
            // appsettings.json, are kept.
            File.Copy(tmp, AppExe, true);
            File.WriteAllText(VersionFile, latest);
        }
        catch (Exception e) { Line("❌ 写入安装目录失败：" + e.Message); if (!silent) { Line("按任意键退出…"); Console.ReadKey(true); } return 1; }
        // Must come before `CreateShortcuts`, which creates the uninstall shortcut only if this
        // copy exists. Failures are ignored.
        try { File.Copy(Environment.ProcessPath ?? "", UninstallExe, true); } catch { }
        CreateShortcuts();
        WriteArp(latest);
        Line("");
        Line("✅ 安装完成：裁判监控 v" + latest);
        Line("   桌面快捷方式：" + Path.Combine(DesktopDir, "裁判监控.lnk"));
        Line("   开始菜单：" + Path.Combine(StartMenuDir, "裁判监控.lnk"));
        Line("   卸载：开始菜单 → galroria → 卸载裁判监控（或 设置 → 已安装的应用）");
        // Only a downloaded temp file is deleted. A local fallback source is left in place.
        if (info != null) { try { File.Delete(tmp); } catch { } }
        if (!silent)
        {
            Line("");
            Line("回车 = 立即启动裁判端；其它键 = 退出。");
            if (Console.ReadKey(true).Key == ConsoleKey.Enter) Start(AppExe);
        }
        return 0;
    }

    /// <summary>
    /// Returns 0 when nothing is installed, when the user cancels or after removal, and 1 if a step
    /// inside the try throws.
    /// </summary>
    private static int DoUninstall(bool silent)
    {
        if (!Directory.Exists(InstallDir))
        {
            Line("未检测到安装目录，无需卸载。");
            if (!silent) { Line("按任意键退出…"); Console.ReadKey(true); }
            return 0;
        }
        // Only Y confirms; any other key cancels with exit code 0.
        if (!silent) { Line($"将卸载 {AppName}（安装目录：{InstallDir}）"); Line("⚠ 配置文件 appsettings.json 会一起删除。输入 y 回车确认："); if (Console.ReadKey(true).Key != ConsoleKey.Y) { Line("已取消。"); Line("按任意键退出…"); Console.ReadKey(true); return 0; } }
        try
        {
            Shortcuts.Delete(Path.Combine(DesktopDir, "裁判监控.lnk"));
            Shortcuts.Delete(Path.Combine(StartMenuDir, "裁判监控.lnk"));
            Shortcuts.Delete(Path.Combine(StartMenuDir, "卸载裁判监控.lnk"));
            // The start-menu folder is removed only when it is empty, so any other entries in it
            // survive.
            try { if (Directory.Exists(StartMenuDir) && !Directory.EnumerateFileSystemEntries(StartMenuDir).Any()) Directory.Delete(StartMenuDir); } catch { }
            Reg.DeleteTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppName);
            // 正在运行的 exe 无法删除 -> 先删文件，再起一次性清理
            foreach (var f in Directory.GetFiles(InstallDir)) { try { File.Delete(f); } catch { } }
            // The recursive delete also fails while the uninstaller's own exe is locked, so the
            // fallback below handles what is left.
            try { Directory.Delete(InstallDir, true); } catch { }
            Line("✅ 已卸载。");
        }
        catch (Exception e)
        {
            Line("❌ 卸载失败：" + e.Message);
            if (!silent) { Line("按任意键退出…"); Console.ReadKey(true); }
            return 1;
        }
        if (!silent) { Line("按任意键退出…"); Console.ReadKey(true); }
        if (Directory.Exists(InstallDir))
        {
            // 兜底：让 cmd 等本进程结束后再删目录（卸载器自身的 exe 被占用先删不掉）
            // 放在最后的按键之后：cmd 只等约 2 秒，须在本进程快要退出时才起
            try
            {
                var psi = new ProcessStartInfo("cmd.exe")
                {
                    Arguments = "/c ping 127.0.0.1 -n 3 >nul & rmdir /s /q \"" + InstallDir + "\"",
                    UseShellExecute = true, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden
                }; Process.Start(psi);
            }
            catch { }
        }
        return 0;
    }

    /// <summary>
    /// Shared by the fresh-install path and the already-up-to-date path, which uses it to restore
    /// deleted shortcuts. The first exception stops any remaining shortcuts but only produces a
    /// warning.
    /// </summary>
    private static void CreateShortcuts()
    {
        try
        {
            Shortcuts.Create(Path.Combine(DesktopDir, "裁判监控.lnk"), AppExe, "galroria · 裁判监控 裁判/监控大屏", null);
            Shortcuts.Create(Path.Combine(StartMenuDir, "裁判监控.lnk"), AppExe, "galroria · 裁判监控 裁判/监控大屏", null);
            if (File.Exists(UninstallExe))
                Shortcuts.Create(Path.Combine(StartMenuDir, "卸载裁判监控.lnk"), UninstallExe, "卸载 裁判监控", "--uninstall");
        }
        catch (Exception e) { Line("⚠ 创建快捷方式失败（程序已装好，可到安装目录直接运行）：" + e.Message); }
    }

    /// <summary>
    /// Writes the per-app values of the Windows uninstall key. `QuietUninstallString` adds
    /// `--silent` so `Main` skips all prompts, and `NoModify`/`NoRepair` hide the modify and repair
    /// options.
    /// </summary>
    private static void WriteArp(string ver)
    {
        try
        {
            string k = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppName;
            Reg.SetString(k, "DisplayName", AppName);
            Reg.SetString(k, "DisplayVersion", ver);
            Reg.SetString(k, "Publisher", Publisher);
            Reg.SetString(k, "InstallLocation", InstallDir);
            Reg.SetString(k, "DisplayIcon", AppExe);
            string uninstallString = "\"" + UninstallExe + "\" --uninstall";
            Reg.SetString(k, "UninstallString", uninstallString);
            Reg.SetString(k, "QuietUninstallString", uninstallString + " --silent");
            Reg.SetString(k, "NoModify", "1");
            Reg.SetString(k, "NoRepair", "1");
            Reg.SetString(k, "HelpLink", HomeUrl);
        }
        catch (Exception e) { Line("⚠ 写入「已安装的应用」失败（不影响使用）：" + e.Message); }
    }

    /// <summary>
    /// Returns "" (not installed) when neither file exists or reading fails.
    /// </summary>
    private static string InstalledVersion()
    {
        try { if (File.Exists(VersionFile)) return File.ReadAllText(VersionFile).Trim(); if (File.Exists(AppExe)) return FileVer(AppExe); } catch { }
        return "";
    }

    /// <summary>
    /// Returns "" when the exe has no version resource or cannot be read.
    /// </summary>
    private static string FileVer(string exe) { try { return FileVersionInfo.GetVersionInfo(exe).FileVersion ?? ""; } catch { return ""; } }

    /// <summary>版本值等（把缺的位补齐 0 再比较，避免 1.7.2.0 vs 1.7.2 被误判成不同）。</summary>
    private static bool SameVersion(string a, string b) => Norm(a) == Norm(b);
    private static string Norm(string v)
    {
        var parts = new List<int>();
        foreach (var p in (v ?? "").Split('.')) if (int.TryParse(p.Trim(), out var n)) parts.Add(n);
        while (parts.Count < 4) parts.Add(0);
        return string.Join('.', parts.Take(4));
    }

    /// <summary>
    /// Looks next to the running installer, or in `AppContext.BaseDirectory` when the process path
    /// is null. Returns null on a miss or an error.
    /// </summary>
    private static string? FindLocalAppExe()
    {
        try
        {
            var dir = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
            var exe = Path.Combine(dir, AppName + ".exe");
            return File.Exists(exe) ? exe : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns false only when an interactive user declines. In silent mode the app is closed
    /// without asking.
    /// </summary>
    private static async Task<bool> EnsureNotRunningAsync(bool silent)
    {
        var procs = Process.GetProcessesByName(AppName);
        if (procs.Length == 0) return true;
        if (!silent) { Line("⚠ 检测到 " + AppName + " 正在运行，需要关闭后才能替换文件。输入 y 回车自动关闭并继续："); if (Console.ReadKey(true).Key != ConsoleKey.Y) return false; }
        // Each instance is asked to close its window and is killed if it has not exited within 8
        // seconds. Errors per process are ignored.
        foreach (var p in procs) { try { p.CloseMainWindow(); if (!p.WaitForExit(8000)) p.Kill(); } catch { } }
        // Gives the exiting processes time to release the exe before `File.Copy` overwrites it.
        await Task.Delay(1200);
        return true;
    }

    /// <summary>
    /// Runs through the shell with the exe's folder as the working directory. A failure is only
    /// printed.
    /// </summary>
    private static void Start(string exe)
    {
        try { Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) ?? "" }); Line("已启动。"); }
        catch (Exception e) { Line("启动失败：" + e.Message); }
    }

    private static void Line(string s) => Console.WriteLine(s);

    /// <summary>
    /// Tries the mirrors in order. A non-success status, unparsable JSON, a network error or a
    /// manifest missing version or url moves on to the next mirror.
    /// </summary>
    private static async Task<ManifestInfo?> FetchManifestAsync()
    {
        foreach (var u in ManifestUrls)
        {
            try
            {
                // The seconds-based query parameter makes each request URL unique.
                using var resp = await Http.GetAsync(u + "?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                if (!resp.IsSuccessStatusCode) continue;
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                var root = doc.RootElement;
                var m = new ManifestInfo
                {
                    Version = S("version"),
                    Url = S("url"),
                    Md5 = S("md5"),
                };
                // A missing or non-numeric size leaves 0, which disables the length check in
                // `DownloadAsync`.
                long.TryParse(S("size"), out var sz);
                m.Size = sz;
                m.Note = S("note");
                if (!string.IsNullOrWhiteSpace(m.Version) && !string.IsNullOrWhiteSpace(m.Url)) return m;
                // `S` accepts a string value or the raw text of a number, so "size": 123 and
                // "size": "123" both work. Any other kind, or a missing key, gives "".
                string S(string k) => root.TryGetProperty(k, out var v) ? (v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ValueKind == JsonValueKind.Number ? v.GetRawText() : "") : "";
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Any failure throws to `DoInstall`, which reports it and exits with 1. `dest` is replaced
    /// only after the size and MD5 checks pass.
    /// </summary>
    private static async Task DownloadAsync(ManifestInfo info, string dest)
    {
        // Reading only the headers lets the body stream in 1 MiB chunks instead of being buffered
        // whole.
        using var resp = await Http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        // A missing Content-Length falls back to the manifest size. If both are 0, the percentage
        // stays at 0.
        var total = resp.Content.Headers.ContentLength ?? info.Size;
        await using var src = await resp.Content.ReadAsStreamAsync();
        long got = 0;
        using (var fs = new FileStream(dest + ".part", FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
        {
            var buf = new byte[1 << 20]; var lastPct = -1; var r = 0;
            while ((r = await src.ReadAsync(buf)) > 0)
            {
                await fs.WriteAsync(buf.AsMemory(0, r));
                got += r;
                // For example, 3 MiB of 20 MiB gives 300/20 = 15%. Progress is printed only when
                // the percent is a new multiple of 5, overwriting the same console line.
                var pct = total > 0 ? (int)(got * 100 / total) : 0;
                if (pct != lastPct && pct % 5 == 0) { Console.Write($"\r   下载 {pct}%  ({got / 1048576}/{total / 1048576} MB)   "); lastPct = pct; }
            }
        }
        Console.WriteLine();
        var size = new FileInfo(dest + ".part").Length;
        // A mismatch throws and leaves the ".part" file behind.
        if (info.Size > 0 && size != info.Size) throw new IOException($"下载不完整：{size} / {info.Size} 字节");
        if (!string.IsNullOrWhiteSpace(info.Md5))
        {
            var bytes = File.ReadAllBytes(dest + ".part");
            var gotMd5 = Convert.ToHexString(MD5.HashData(bytes)).ToLowerInvariant();
            // The comparison ignores case and surrounding whitespace in the manifest value.
            if (!string.Equals(gotMd5, info.Md5.Trim(), StringComparison.OrdinalIgnoreCase)) throw new IOException("MD5 校验失败（" + gotMd5 + "）");
            Line("   MD5 校验通过");
        }
        if (File.Exists(dest)) File.Delete(dest);
        File.Move(dest + ".part", dest);
    }

    private sealed class ManifestInfo
    {
        public string Version { get; set; } = "";
        public string Url { get; set; } = "";
        public string Md5 { get; set; } = "";
        public long Size { get; set; }
        public string Note { get; set; } = "";
    }
}
