/*
 * Builds .lnk files through late-bound calls into the WScript.Shell COM object and removes them by
 * plain file deletion. Create ensures the folder exists, drops any old file, obtains a shortcut
 * object from CreateShortcut and sets its properties through Set. Nothing reaches disk until Save
 * runs last. Deletion errors are swallowed in both methods, while a missing Script Host raises
 * NotSupportedException.
 */
namespace JudgeInstaller;

/// <summary>创建/删除 .lnk 快捷方式：通过 WScript.Shell（后期绑定 COM，.NET 8 可用）。</summary>
internal static class Shortcuts
{
    /// <summary>创建快捷方式（已存在则先删除再重建）。</summary>
    /// <param name="lnkPath">.lnk 完整路径。</param>
    /// <param name="target">快捷方式指向的可执行文件。</param>
    /// <param name="description">注释/提示。</param>
    /// <param name="arguments">可选命令行参数。</param>
    public static void Create(string lnkPath, string target, string description, string? arguments = null)
    {
        string? dir = Path.GetDirectoryName(lnkPath);
        // A bare file name has no directory part, so no folder is created.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        if (File.Exists(lnkPath))
        {
            // A failed delete does not stop creation.
            try { File.Delete(lnkPath); } catch { /* ignore */ }
        }
        Type shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new NotSupportedException("系统缺少 WScript.Shell（Windows 脚本宿主被禁用）");
        object shell = Activator.CreateInstance(shellType)
            ?? throw new NotSupportedException("无法创建 WScript.Shell");
        object link = shellType.InvokeMember("CreateShortcut",
            System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath })!;
        if (link is null) throw new NotSupportedException("创建快捷方式对象失败");
        Type linkType = link.GetType();
        Set("TargetPath", target, link, linkType);
        // The target's folder becomes the working directory, or an empty string if the target has
        // no directory part.
        Set("WorkingDirectory", Path.GetDirectoryName(target) ?? "", link, linkType);
        Set("Description", description, link, linkType);
        // ",0" selects the first icon resource in the target file.
        Set("IconLocation", target + ",0", link, linkType);
        // Null or empty arguments leave the property unset.
        if (!string.IsNullOrEmpty(arguments))
            Set("Arguments", arguments, link, linkType);
        // All properties set above are written only by this call.
        linkType.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, link, null);
    }

    /// <summary>删除指定 .lnk 快捷方式。</summary>
    public static void Delete(string lnkPath)
    {
        try { if (File.Exists(lnkPath)) File.Delete(lnkPath); } catch { /* ignore */ }
    }

    /// <summary>
    /// Sets one property by name through late binding, passing the value as the single argument.
    /// </summary>
    private static void Set(string property, object value, object link, Type linkType) =>
        linkType.InvokeMember(property, System.Reflection.BindingFlags.SetProperty, null, link, new[] { value });
}
