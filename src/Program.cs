/*
 * Uninstalls in two passes, because a running executable inside the install folder would hold
 * files there open. The installed Uninstall.exe confirms with the user, checks the app and the
 * folder, copies itself to the temp folder, starts that copy with --cleanup, and exits at once.
 * The copy repeats the checks, deletes the manifest's files, the manifest and the marker, prunes
 * emptied folders, then removes matching shortcuts and the registry entry. Every path is resolved
 * against the shared Root, and any exception becomes a report file and exit code 1.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

static class Program {
    internal const string Product = "V-GUARD";
    internal const string Marker = "VGuard.Windows.UserInstall.v1";
    internal const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\VGuard";
    /// <summary>
    /// Root is normalised with GetFullPath, so it compares exactly with other normalised paths and
    /// with the registry InstallLocation.
    /// </summary>
    internal static readonly string Root = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "VGuard"));
    internal static string ErrorReport = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VGuard", "diagnostics", "installer-error.txt");
    [STAThread] static int Main(string[] args) {
        try {
            if (!Environment.Is64BitOperatingSystem) throw new InvalidOperationException("Cần Windows 10/11 x64.");
            // The cleanup pass skips the location check below because it runs from the temp copy,
            // not from Root.
            if (args.Contains("--cleanup")) { RemoveInstalledFiles(); return 0; }
            if (!string.Equals(Path.GetFullPath(Assembly.GetExecutingAssembly().Location), Path.Combine(Root, "Uninstall.exe"), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Chỉ gỡ cài đặt từ mục V-GUARD trong Settings → Apps.");
            if (!args.Contains("--silent") && MessageBox.Show("Gỡ V-GUARD khỏi máy này? Tài khoản Firebase vẫn được giữ.", Product, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 0;
            AssertNoRunningApp(); ValidateExistingInstall();
            // The GUID makes the name unique, so File.Copy with overwrite set to false does not
            // collide with an earlier copy.
            string copy = Path.Combine(Path.GetTempPath(), "VGuard-Uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
            File.Copy(Assembly.GetExecutingAssembly().Location, copy, false);
            // The launcher does not wait for the copy. The copy's failures only reach the report
            // file, because --cleanup suppresses the message box.
            Process.Start(new ProcessStartInfo(copy, "--cleanup") { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
            return 0;
        } catch (Exception exception) {
            // The report is overwritten on each failure, so it holds only the latest error.
            Directory.CreateDirectory(Path.GetDirectoryName(ErrorReport));
            File.WriteAllText(ErrorReport, exception.GetType().Name + ": " + exception.Message, Encoding.UTF8);
            if (!args.Contains("--silent") && !args.Contains("--cleanup") && !args.Contains("--verify-package"))
                MessageBox.Show(exception.Message, Product, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
    internal static void AssertNoRunningApp() {
        // Matching on the full module path means a same-named program elsewhere does not block. An
        // unreadable module raises Win32Exception, which is treated as a refusal rather than
        // ignored.
        foreach (Process process in Process.GetProcessesByName("VGuard")) using (process) {
            try {
                if (string.Equals(Path.GetFullPath(process.MainModule.FileName), Path.Combine(Root, "VGuard.exe"), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Đóng V-GUARD trước khi cài đặt hoặc gỡ chương trình.");
            } catch (Win32Exception) { throw new InvalidOperationException("Không xác minh được V-GUARD đang chạy. Hãy đóng ứng dụng rồi thử lại."); }
        }
    }
    internal static void RejectReparsePath(string path) {
        // Walks from the path up to the drive root. Parts that don't exist are skipped, and any
        // existing junction or symbolic link aborts the run.
        for (string cursor = path; !string.IsNullOrEmpty(cursor); cursor = Path.GetDirectoryName(cursor))
            if ((Directory.Exists(cursor) || File.Exists(cursor)) && (File.GetAttributes(cursor) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("Thư mục cài đặt có liên kết chuyển hướng; cần chọn thư mục thông thường.");
    }
    internal static string OwnedFile(string relative) {
        // Empty, absolute and drive-qualified names are refused before combining.
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(":")) throw new InvalidDataException("Đường dẫn gói cài không hợp lệ.");
        string full = Path.GetFullPath(Path.Combine(Root, relative.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator matters. A sibling folder such as ...\VGuard2\x fails, as does
        // Root itself. A name like "../x" normalises to Programs\x and is rejected.
        if (!full.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Đường dẫn vượt thư mục V-GUARD.");
        RejectReparsePath(full);
        return full;
    }
    internal static void ValidateExistingInstall() {
        RejectReparsePath(Root);
        if (!Directory.Exists(Root)) throw new InvalidOperationException("Không tìm thấy thư mục đã cài V-GUARD.");
        string marker = Path.Combine(Root, ".vguard-install");
        if (!File.Exists(marker) || File.ReadAllText(marker, Encoding.UTF8).Trim() != Marker) throw new InvalidOperationException("Không xác minh được thư mục thuộc bộ cài V-GUARD.");
    }
    static Dictionary<string,string> ParseManifest(Stream stream) { using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string,string>>(reader.ReadToEnd()); }
    internal static void RemoveInstalledFiles() {
        // The 500 ms pause lets the launching uninstaller exit. Both checks are repeated because
        // the state may have changed since launch.
        Thread.Sleep(500); AssertNoRunningApp(); ValidateExistingInstall();
        Dictionary<string, string> manifest; using (Stream source = File.OpenRead(OwnedFile(".vguard-manifest.json"))) manifest = ParseManifest(source);
        // ToList resolves every manifest key first, so one bad entry throws before anything is
        // deleted.
        List<string> owned = manifest.Keys.Select(OwnedFile).ToList(); owned.Add(OwnedFile(".vguard-manifest.json")); owned.Add(OwnedFile(".vguard-install"));
        // Locked files get up to 15 attempts 200 ms apart, about 2.8 s in all. The last
        // IOException is rethrown. A file that is already missing counts as done.
        foreach (string path in owned) for (int i = 0; i < 15; i++) { try { if (File.Exists(path)) File.Delete(path); break; } catch (IOException) { if (i == 14) throw; Thread.Sleep(200); } }
        HashSet<string> directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Collects every ancestor folder strictly below Root; Root itself is handled separately.
        foreach (string path in owned) for (string parent = Path.GetDirectoryName(path); parent != null && parent.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); parent = Path.GetDirectoryName(parent)) directories.Add(parent);
        // Longest paths go first, so child folders are removed before their parents. Folders still
        // holding files not named in the manifest stay.
        foreach (string directory in directories.OrderByDescending(d => d.Length)) if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory, false);
        if (Directory.Exists(Root) && !Directory.EnumerateFileSystemEntries(Root).Any()) Directory.Delete(Root, false);
        RemoveOwnedShortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        RemoveOwnedShortcut(Environment.GetFolderPath(Environment.SpecialFolder.Programs));
        // The key is deleted only when InstallLocation equals Root, so another installation's
        // entry survives. It is closed before deletion, and passing false means a missing key does
        // not throw.
        using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryPath)) if (key != null && string.Equals((string)key.GetValue("InstallLocation"), Root, StringComparison.OrdinalIgnoreCase)) { key.Close(); Microsoft.Win32.Registry.CurrentUser.DeleteSubKey(RegistryPath, false); }
    }
    static void RemoveOwnedShortcut(string directory) {
        string shortcut = Path.Combine(directory, "V-GUARD.lnk");
        if (!File.Exists(shortcut)) return;
        // The WScript.Shell object opens the existing .lnk to read its target. The file is deleted
        // only when it points at the installed VGuard.exe.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        dynamic link = shell.CreateShortcut(shortcut);
        if (string.Equals((string)link.TargetPath, Path.Combine(Root, "VGuard.exe"), StringComparison.OrdinalIgnoreCase)) File.Delete(shortcut);
    }
}
