/*
 * Writes string values and removes key trees in the current user's registry hive through direct
 * advapi32 calls, with every subkey path taken as relative to HKCU. SetString creates or opens the
 * key, writes one value and closes the handle it opened even when the write fails. DeleteTree
 * discards the return code, so a missing key passes silently.
 */
using System.Runtime.InteropServices;

namespace JudgeInstaller;

/// <summary>最小注册表 P/Invoke 封装：仅操作 HKEY_CURRENT_USER 下的键。</summary>
internal static class Reg
{
    /// <summary>
    /// The int cast sign-extends the predefined handle, so it has the form Windows expects in both
    /// 32-bit and 64-bit processes.
    /// </summary>
    private static readonly IntPtr HKCU = new(unchecked((int)0x80000001));   // HKEY_CURRENT_USER

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegCreateKeyEx(IntPtr hKey, string lpSubKey, int reserved,
        string? lpClass, uint dwOptions, uint samDesired, IntPtr lpSecAttr,
        out IntPtr phkResult, out uint lpdwDisposition);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegSetValueEx(IntPtr hKey, string? lpValueName, int reserved,
        uint dwType, string lpData, int cbData);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegDeleteTree(IntPtr hKey, string lpSubKey);

    [DllImport("advapi32.dll")]
    private static extern int RegCloseKey(IntPtr hKey);

    /// <summary>创建/打开 HKCU\<paramref name="subkey"/>，写入字符串值。
    /// <paramref name="expand"/> 为真时按 REG_EXPAND_SZ 写（值内 %VAR% 由系统展开）。</summary>
    public static void SetString(string subkey, string name, string value, bool expand = false)
    {
        // The key is created along with any missing path if it is absent, otherwise opened.
        // Nonzero is a Win32 error, and no handle exists yet, so the throw comes before the try.
        int rc = RegCreateKeyEx(HKCU, subkey, 0, null, 0, 0x20006 /*KEY_WRITE*/,
            IntPtr.Zero, out IntPtr h, out _);
        if (rc != 0) throw new IOException($"打开注册表失败：{subkey}");
        try
        {
            uint type = expand ? 2u /*REG_EXPAND_SZ*/ : 1u /*REG_SZ*/;
            // Byte size of the UTF-16 text plus its terminating null, e.g. "abc" gives (3+1)*2 = 8.
            int cbData = (value.Length + 1) * sizeof(char);
            int rc2 = RegSetValueEx(h, name, 0, type, value, cbData);
            if (rc2 != 0) throw new IOException($"写注册表失败：{name} (rc={rc2})");
        }
        finally { RegCloseKey(h); }
    }

    /// <summary>递归删除 HKCU\<paramref name="subkey"/> 整个子键树（不存在也不报错）。</summary>
    public static void DeleteTree(string subkey) => RegDeleteTree(HKCU, subkey);
}
