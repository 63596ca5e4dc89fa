// 测试夹具：发布安装程序，建一个独立的 Wine 前缀与 HOME，在终端（script）里像用户一样运行它，并启动发布服务器替身。
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace JudgeInstaller.Tests;

public sealed class WineHost : IDisposable
{
    /// <summary>
    /// This is the per-user uninstall key that reg delete and reg export work on.
    /// </summary>
    public const string Key = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\裁判监控";
    public readonly string Repo, Root, Prefix, Home, Installer, UserDir;
    /// <summary>
    /// These are the stub server processes started by Serve; Reset kills them.
    /// </summary>
    private readonly List<Process> servers = [];

    public string InstallDir => Path.Combine(UserDir, "AppData", "Local", "Programs", "galroria", "裁判监控");
    public string AppExe => Path.Combine(InstallDir, "裁判监控.exe");
    public string Uninstaller => Path.Combine(InstallDir, "卸载裁判监控.exe");
    public string StartMenu => Path.Combine(UserDir, "AppData", "Roaming", "Microsoft", "Windows", "Start Menu", "Programs", "galroria");
    public string DesktopLnk => Path.Combine(UserDir, "Desktop", "裁判监控.lnk");
    public string System32(string exe) => Path.Combine(Prefix, "drive_c", "windows", "system32", exe);
    /// <summary>
    /// Each read yields a new port that was free a moment ago and has no listener, so connections
    /// to it are refused.
    /// </summary>
    public string ClosedUrl => $"http://127.0.0.1:{FreePort()}/apks/judge-update.json";

    public WineHost()
    {
        // Climbs up from the test output folder to the repository root; if the file is never
        // found, GetDirectoryName yields null at the root and Path.Combine throws.
        Repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(Repo, "src", "JudgeInstaller.csproj"))) Repo = Path.GetDirectoryName(Repo)!;
        Root = Path.Combine(Path.GetTempPath(), "judge-installer-tests");
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
        Prefix = Path.Combine(Root, "prefix");
        Home = Directory.CreateDirectory(Path.Combine(Root, "home")).FullName;
        var rid = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "win-arm64" : "win-x64";
        // The runtime is chosen to match the host CPU; a failed publish fails the fixture, and
        // with it every test.
        Assert.Equal(0, Exec(new ProcessStartInfo("dotnet", ["publish", Path.Combine(Repo, "src"), "-c", "Release", "-r", rid, "-o", Path.Combine(Root, "pub")])));
        Installer = Path.Combine(Root, "pub", "JudgeInstaller.exe");
        // Blanking mscoree and mshtml stops wineboot from offering the Mono and Gecko installs;
        // Psi applies this override after its defaults, so it replaces winemenubuilder.exe=d for
        // this call.
        Assert.Equal(0, Exec(Psi("wineboot", ["-i"], ("WINEDLLOVERRIDES", "mscoree,mshtml="))));
        // Single throws unless the prefix has exactly one user folder besides Public.
        UserDir = Directory.GetDirectories(Path.Combine(Prefix, "drive_c", "users")).Single(d => Path.GetFileName(d) != "Public");
    }

    /// <summary>每个测试之前：停掉替身与 Wine 进程，清掉安装目录、快捷方式和「已安装的应用」键。</summary>
    public void Reset()
    {
        // Kill(true) kills the whole tree, since dotnet run starts the server as a child process.
        foreach (var s in servers) s.Kill(true);
        servers.Clear();
        // wineserver -k ends every Wine process in the prefix, for example the app J7 left
        // running.
        Exec(Psi("wineserver", ["-k"]));
        foreach (var d in new[] { InstallDir, StartMenu }) if (Directory.Exists(d)) Directory.Delete(d, true);
        File.Delete(DesktopLnk);
        // If the key is missing, reg delete fails and its exit code is ignored.
        DeleteEntry();
    }

    public void DeleteEntry() => Exec(Psi("wine", ["reg", "delete", Key, "/f"]));

    /// <summary>起 stubs/UpdateServer.cs，等它开始监听，返回清单地址。</summary>
    public string Serve(string build, string version)
    {
        var port = FreePort();
        var p = Process.Start(new ProcessStartInfo("dotnet", ["run", "--file", Path.Combine(Repo, "stubs", "UpdateServer.cs"), "--", build, version, port.ToString()])
            { RedirectStandardOutput = true })!;
        servers.Add(p);
        string? line;
        // The stub prints this line only after listener.Start, so returning here guarantees the
        // port is listening; if the stub exits first, line is null and the assertion fails.
        while ((line = p.StandardOutput.ReadLine()) != null && !line.StartsWith("发布服务器替身")) { }
        Assert.NotNull(line);
        return $"http://127.0.0.1:{port}/apks/judge-update.json";
    }

    /// <summary>在终端里运行 wine EXE ARGS；每见到一个提示就按下对应的键。返回退出码与屏幕输出。</summary>
    public (int Code, string Output) Run(string exe, string args, string manifestUrl, params (string Prompt, string Key)[] keys)
    {
        // script runs wine in a pseudo-terminal so the installer gets a real console; -e returns
        // wine's exit code, and args are left unquoted so "--force --silent" becomes two words.
        var psi = Psi("script", ["-qec", $"wine '{exe}' {args}", "/dev/null"], ("JUDGE_MANIFEST_URL", manifestUrl));
        psi.RedirectStandardInput = psi.RedirectStandardOutput = true;
        var output = new StringBuilder();
        using var p = Process.Start(psi)!;
        // Output is appended on the event thread while the prompt loop reads it, hence the lock.
        p.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        p.BeginOutputReadLine();
        var from = 0;
        foreach (var (prompt, key) in keys)
        {
            var at = -1;
            Assert.True(SpinWait.SpinUntil(() => { lock (output) at = output.ToString().IndexOf(prompt, from); return at >= 0; }, 60000), "未见提示：" + prompt + "\n" + output);
            // Later prompts are searched only after the previous match, so a prompt text that
            // appears twice is answered twice.
            from = at + prompt.Length;
            Thread.Sleep(3000);   // 像人一样过一会儿才按键；须长于卸载时 cmd 兜底清理的约 2 秒等待，J9 才能查出清理起得太早
            p.StandardInput.Write(key);
            p.StandardInput.Flush();
        }
        if (!p.WaitForExit(120000)) { p.Kill(true); Assert.Fail("安装程序未退出：\n" + output); }
        // The parameterless WaitForExit also waits for the asynchronous output handlers to drain,
        // so the returned output is complete.
        p.WaitForExit();
        return (p.ExitCode, output.ToString());
    }

    public void Install(string manifestUrl)
    {
        var (code, output) = Run(Installer, "--silent", manifestUrl);
        Assert.True(code == 0, output);
    }

    /// <summary>不经终端直接在 Wine 里启动一个程序（如正在运行的裁判端）。</summary>
    public Process Start(string exe, params string[] args)
    {
        var psi = Psi("wine", [exe, .. args]);
        psi.RedirectStandardOutput = true;
        return Process.Start(psi)!;
    }

    /// <summary>
    /// The file is compared exactly, so any trailing newline written by the installer would fail
    /// the version checks.
    /// </summary>
    public string InstalledVersion() => File.ReadAllText(Path.Combine(InstallDir, "version.txt"));

    /// <summary>用 reg export 读出「已安装的应用」键（UTF-16 文件，中文完整）；键不存在时为空串。</summary>
    public string Entry()
    {
        var file = Path.Combine(Root, "entry.reg");
        // Deleting first stops a missing key from returning the previous export; File.ReadAllText
        // detects the UTF-16 byte order mark.
        File.Delete(file);
        Exec(Psi("wine", ["reg", "export", Key, file, "/y"]));
        return File.Exists(file) ? File.ReadAllText(file) : "";
    }

    /// <summary>.reg 文件里的一行字符串值。</summary>
    public static string RegLine(string name, string value) => $"\"{name}\"=\"{value.Replace(@"\", @"\\").Replace("\"", "\\\"")}\"";

    /// <summary>Wine 里看到的 Windows 路径，例如安装目录下的文件。</summary>
    public string WinPath(string path) => @"C:\" + Path.GetRelativePath(Path.Combine(Prefix, "drive_c"), path).Replace('/', '\\');

    public void Dispose()
    {
        Reset();
        Directory.Delete(Root, true);
    }

    /// <summary>
    /// Later pairs overwrite earlier ones in Environment; winemenubuilder.exe=d keeps Wine from
    /// creating host menu entries, and LANG keeps the Chinese output in UTF-8.
    /// </summary>
    private ProcessStartInfo Psi(string file, string[] args, params (string, string)[] env)
    {
        var psi = new ProcessStartInfo(file, args) { WorkingDirectory = Root };
        foreach (var (k, v) in new[] { ("WINEPREFIX", Prefix), ("HOME", Home), ("WINEDEBUG", "-all"), ("WINEDLLOVERRIDES", "winemenubuilder.exe=d"), ("LANG", "C.UTF-8") }.Concat(env))
            psi.Environment[k] = v;
        return psi;
    }

    private static int Exec(ProcessStartInfo psi)
    {
        psi.RedirectStandardOutput = psi.RedirectStandardError = true;
        using var p = Process.Start(psi)!;
        // stderr is drained asynchronously while stdout is read, so a full pipe on either side
        // cannot block the child.
        p.StandardError.ReadToEndAsync();
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return p.ExitCode;
    }

    private static int FreePort()
    {
        // Port 0 lets the OS choose the port, and disposing the listener frees it again for the
        // caller.
        using var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        return ((IPEndPoint)l.LocalEndpoint).Port;
    }
}
