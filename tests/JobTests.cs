// 每个任务（../shared/JOBS.md 的 J1–J9）一个测试：发布后的安装程序在 Wine 的终端里运行，一次只跑一个，每个都从干净状态开始。
using System.Text;

namespace JudgeInstaller.Tests;

/// <summary>
/// IClassFixture makes xUnit build one WineHost for all tests in this class and pass it to each
/// test's instance, so the slow publish and Wine prefix setup happen once.
/// </summary>
public sealed class JobTests : IClassFixture<WineHost>
{
    private readonly WineHost w;

    /// <summary>
    /// xUnit constructs a new JobTests for every test method, so calling Reset here gives each test
    /// a clean prefix without clearing anything itself.
    /// </summary>
    public JobTests(WineHost host)
    {
        w = host;
        w.Reset();
    }

    [Fact]
    public void J1_OnlineInstall_PutsBuildUninstallerShortcutsAndEntry()
    {
        // Run passes the URL to the installer through JUDGE_MANIFEST_URL, and the manifest's size
        // comes from Wine's own ping.exe, which the test expects to be shown as 0.1 MB.
        var (code, output) = w.Run(w.Installer, "--silent", w.Serve(w.System32("ping.exe"), "1.7.2"));
        Assert.Equal(0, code);
        Assert.Contains("云端版本：v1.7.2 · 0.1 MB", output);
        Assert.Contains("MD5 校验通过", output);
        Assert.Contains("✅ 安装完成：裁判监控 v1.7.2", output);
        // A byte-for-byte match with the served file proves the download was written as the app
        // exe.
        Assert.Equal(File.ReadAllBytes(w.System32("ping.exe")), File.ReadAllBytes(w.AppExe));
        Assert.Equal("1.7.2", w.InstalledVersion());
        // The uninstaller is expected to be a byte copy of the installer itself.
        Assert.Equal(File.ReadAllBytes(w.Installer), File.ReadAllBytes(w.Uninstaller));
        Assert.True(File.Exists(w.DesktopLnk));
        Assert.True(File.Exists(Path.Combine(w.StartMenu, "裁判监控.lnk")));
        // The test expects the target name and the argument to be stored in the shortcut as UTF-16
        // little-endian, which is what Encoding.Unicode produces, so it searches the raw bytes for
        // them.
        var uninstallLnk = File.ReadAllBytes(Path.Combine(w.StartMenu, "卸载裁判监控.lnk"));
        Assert.True(uninstallLnk.AsSpan().IndexOf(Encoding.Unicode.GetBytes("卸载裁判监控.exe")) >= 0);
        Assert.True(uninstallLnk.AsSpan().IndexOf(Encoding.Unicode.GetBytes("--uninstall")) >= 0);
        var entry = w.Entry();
        Assert.Contains(WineHost.RegLine("DisplayVersion", "1.7.2"), entry);
        // RegLine escapes the way reg export does, so the quoted Windows path must appear with
        // doubled backslashes.
        Assert.Contains(WineHost.RegLine("UninstallString", $"\"{w.WinPath(w.Uninstaller)}\" --uninstall"), entry);
    }

    [Fact]
    public void J2_OfflineInstall_UsesExeBesideInstaller_ElseExit1()
    {
        // Nothing listens on ClosedUrl's port, so the manifest fetch fails; the publish folder has
        // no 裁判监控.exe beside the installer, so there is nothing to fall back to and the exit code
        // is 1.
        var (code, output) = w.Run(w.Installer, "--silent", w.ClosedUrl);
        Assert.Equal(1, code);
        Assert.Contains("无法安装", output);

        var dir = Directory.CreateDirectory(Path.Combine(w.Root, "offline")).FullName;
        File.Copy(w.Installer, Path.Combine(dir, "JudgeInstaller.exe"), true);
        File.Copy(w.Installer, Path.Combine(dir, "裁判监控.exe"), true);
        (code, output) = w.Run(Path.Combine(dir, "JudgeInstaller.exe"), "--silent", w.ClosedUrl);
        Assert.Equal(0, code);
        Assert.Contains("⚠ 联网获取版本信息失败：改用本安装包同目录的 裁判监控.exe", output);
        Assert.Contains("✅ 安装完成：裁判监控 v1.0.0.0", output);
        Assert.Equal("1.0.0.0", w.InstalledVersion());
    }

    [Fact]
    public void J3_SameVersion_RepairsShortcutAndEntry_EnterStartsApp()
    {
        w.Install(w.Serve(w.System32("ping.exe"), "1.7.2"));
        // Breaking the shortcut and the registry entry lets the second run show that a
        // same-version run repairs them.
        File.Delete(w.DesktopLnk);
        w.DeleteEntry();
        var url = w.Serve(w.System32("ping.exe"), "1.7.2.0");
        var (code, output) = w.Run(w.Installer, "--silent", url);
        Assert.Equal(0, code);
        Assert.Contains("✅ 已是最新版本 v1.7.2", output);
        Assert.DoesNotContain("正在下载", output);
        Assert.True(File.Exists(w.DesktopLnk));
        Assert.Contains(WineHost.RegLine("DisplayVersion", "1.7.2"), w.Entry());

        (code, output) = w.Run(w.Installer, "", url, ("回车 = 直接启动裁判端", "\r"));
        Assert.Equal(0, code);
        Assert.Contains("已启动。", output);
    }

    [Fact]
    public void J4_Upgrade_ReplacesBuild_KeepsAppSettings()
    {
        w.Install(w.Serve(w.System32("ping.exe"), "1.2.0"));
        var settings = Path.Combine(w.InstallDir, "appsettings.json");
        // This file sits inside the install directory and must survive the upgrade unchanged.
        File.WriteAllText(settings, "{\"Judge\":1}");
        var (code, output) = w.Run(w.Installer, "--silent", w.Serve(w.System32("hostname.exe"), "1.3.0"));
        Assert.Equal(0, code);
        Assert.Contains("发现新版本：v1.2.0 → v1.3.0", output);
        Assert.Equal(File.ReadAllBytes(w.System32("hostname.exe")), File.ReadAllBytes(w.AppExe));
        Assert.Equal("1.3.0", w.InstalledVersion());
        Assert.Equal("{\"Judge\":1}", File.ReadAllText(settings));
    }

    [Fact]
    public void J5_Force_InstallsSameVersionAgain()
    {
        var url = w.Serve(w.System32("ping.exe"), "1.7.2");
        w.Install(url);
        // Deleting the exe shows that --force downloads again even though the versions match.
        File.Delete(w.AppExe);
        var (code, output) = w.Run(w.Installer, "--force --silent", url);
        Assert.Equal(0, code);
        Assert.Contains("✅ 安装完成：裁判监控 v1.7.2", output);
        Assert.Equal(File.ReadAllBytes(w.System32("ping.exe")), File.ReadAllBytes(w.AppExe));
    }

    [Fact]
    public void J6_ChangedDownload_FailsOnMd5AndSize_InstalledBuildUntouched()
    {
        w.Install(w.Serve(w.System32("ping.exe"), "1.7.2"));
        var build = Path.Combine(w.Root, "build.exe");
        File.Copy(w.System32("hostname.exe"), build, true);
        // The stub computes md5 and size when it starts, so the edits below change what is served
        // but not what the manifest advertises.
        var url = w.Serve(build, "1.8.0");
        var bytes = File.ReadAllBytes(build);
        // XOR with 0xFF flips all eight bits of byte 200, so the length stays the same and only
        // the MD5 can fail.
        bytes[200] ^= 0xFF;
        File.WriteAllBytes(build, bytes);
        var (code, output) = w.Run(w.Installer, "--silent", url);
        Assert.Equal(1, code);
        Assert.Contains("❌ 下载失败：MD5 校验失败", output);

        // One extra byte makes the download one byte longer than the manifest's size, which the
        // test expects to be reported as 下载不完整.
        File.AppendAllText(build, "x");
        (code, output) = w.Run(w.Installer, "--silent", url);
        Assert.Equal(1, code);
        Assert.Contains("❌ 下载失败：下载不完整", output);
        Assert.Equal("1.7.2", w.InstalledVersion());
        Assert.Equal(File.ReadAllBytes(w.System32("ping.exe")), File.ReadAllBytes(w.AppExe));
    }

    [Fact]
    public void J7_RunningApp_KeptUnlessY_ClosedBySilent()
    {
        w.Install(w.Serve(w.System32("ping.exe"), "1.7.2"));
        // The installed app is ping.exe, so sending 60 echoes keeps it running for about a minute;
        // the 2 s sleep gives Wine time to start it.
        using var app = w.Start(w.AppExe, "-n", "60", "127.0.0.1");
        Thread.Sleep(2000);
        var url = w.Serve(w.System32("hostname.exe"), "1.8.0");
        // Answering n to the close prompt must abort with exit code 3 and leave the process alive.
        var (code, output) = w.Run(w.Installer, "", url, ("输入 y 回车自动关闭并继续", "n"), ("按任意键退出", "x"));
        Assert.Equal(3, code);
        Assert.Contains("❌ 裁判端正在运行且未能关闭，取消安装。", output);
        Assert.False(app.HasExited);

        (code, output) = w.Run(w.Installer, "--silent", url);
        Assert.Equal(0, code);
        // A silent run closes the app without asking, so the process must end within 5 s.
        Assert.True(app.WaitForExit(5000));
        Assert.Equal(File.ReadAllBytes(w.System32("hostname.exe")), File.ReadAllBytes(w.AppExe));
    }

    [Fact]
    public void J8_EnterAfterInstall_StartsApp()
    {
        var (code, output) = w.Run(w.Installer, "", w.Serve(w.System32("ping.exe"), "1.7.2"), ("回车 = 立即启动裁判端", "\r"));
        Assert.Equal(0, code);
        Assert.Contains("✅ 安装完成：裁判监控 v1.7.2", output);
        Assert.Contains("已启动。", output);
    }

    [Fact]
    public void J9_Uninstall_NCancels_YOrSilentRemovesAll()
    {
        // ClosedUrl is enough here because an uninstall with nothing installed never needs the
        // manifest.
        var (code, output) = w.Run(w.Installer, "--uninstall --silent", w.ClosedUrl);
        Assert.Equal(0, code);
        Assert.Contains("未检测到安装目录，无需卸载。", output);

        var url = w.Serve(w.System32("ping.exe"), "1.7.2");
        w.Install(url);
        (code, output) = w.Run(w.Uninstaller, "--uninstall", url, ("输入 y 回车确认", "n"), ("按任意键退出", "x"));
        Assert.Equal(0, code);
        Assert.Contains("已取消。", output);
        Assert.True(File.Exists(w.AppExe) && File.Exists(w.DesktopLnk));

        AssertRemoved(w.Run(w.Uninstaller, "--uninstall", url, ("输入 y 回车确认", "y"), ("按任意键退出", "x")));
        w.Install(url);
        AssertRemoved(w.Run(w.Uninstaller, "--uninstall --silent", url));

        // Both the y path and the --silent path must leave the same end state.
        void AssertRemoved((int Code, string Output) run)
        {
            Assert.Equal(0, run.Code);
            Assert.Contains("✅ 已卸载。", run.Output);
            Assert.False(File.Exists(w.DesktopLnk));
            Assert.False(Directory.Exists(w.StartMenu));
            Assert.Equal("", w.Entry());
            // The directory holding the running uninstaller may vanish only after that process has
            // exited, so it is polled for up to 15 s instead of checked once.
            Assert.True(SpinWait.SpinUntil(() => !Directory.Exists(w.InstallDir), 15000), "安装目录仍在");
        }
    }
}
