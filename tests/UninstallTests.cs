/*
 * Integration tests for the uninstaller. Each test instance makes throwaway HOME and TMPDIR
 * folders, runs the install stub to lay out an install, then launches Uninstall.exe under mono
 * with those variables. Message boxes are answered by finding the window with xdotool and sending
 * it a key. Each test checks exit codes, which files remain, the registry key folder and the
 * leading text of the error report.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// Each test lays out an install with stubs/install.sh in a HOME and TMPDIR of its own and runs the
// built Uninstall.exe there with mono, as a user does. The tests share one X display for the
// message boxes, so they stay in one class, which xunit runs one test at a time.
public sealed class UninstallTests : IDisposable {
    /// <summary>
    /// Here is the test output folder. The stub is reached by climbing four levels from it, and the
    /// built Uninstall.exe is expected to sit beside the tests.
    /// </summary>
    static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Field initializers run per instance, and xunit creates a new instance for each test, so
    /// every test gets fresh folders.
    /// </summary>
    readonly string home = Folder(), temp = Folder(), root, exe, report, key;
    public UninstallTests() {
        root = Path.Combine(home, ".local", "share", "Programs", "VGuard"); exe = Path.Combine(root, "Uninstall.exe");
        report = Path.Combine(home, ".local", "share", "VGuard", "diagnostics", "installer-error.txt");
        // Mono keeps the current-user registry as folders under ~/.mono/registry, so this folder
        // disappearing shows the uninstall entry was removed.
        key = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "uninstall", "vguard");
        // If the stub does not exit with 0, construction fails and the test never runs.
        Assert.Equal(0, Exit(Start("sh", Path.Combine(Here, "..", "..", "..", "..", "stubs", "install.sh"), "\"" + Path.Combine(Here, "Uninstall.exe") + "\"")));
    }
    public void Dispose() { Directory.Delete(home, true); Directory.Delete(temp, true); }
    static string Folder() { string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")); Directory.CreateDirectory(path); return path; }
    Process Start(string file, string path, string args = "") {
        ProcessStartInfo info = new ProcessStartInfo(file, "\"" + path + "\" " + args) { UseShellExecute = false };
        // Only HOME and TMPDIR point at the test folders; XDG_DATA_HOME is removed so an inherited
        // value does not reach the child.
        info.EnvironmentVariables["HOME"] = home; info.EnvironmentVariables["TMPDIR"] = temp; info.EnvironmentVariables.Remove("XDG_DATA_HOME");
        return Process.Start(info);
    }
    /// <summary>
    /// Waits at most 30 seconds, so a hung process fails the assert instead of blocking the run.
    /// </summary>
    static int Exit(Process process) { using (process) { Assert.True(process.WaitForExit(30000)); return process.ExitCode; } }
    // The cleanup copy runs after the launcher has exited, so its effect is polled for.
    static bool Until(Func<bool> done) { for (int i = 0; !done(); i++) { if (i == 100) return false; Thread.Sleep(100); } return true; }
    /// <summary>
    /// Polls up to about ten seconds for a window titled exactly V-GUARD, then sends the key to the
    /// first window id xdotool printed.
    /// </summary>
    static void Press(string key) {
        string window = "";
        Assert.True(Until(() => {
            using (Process search = Process.Start(new ProcessStartInfo("xdotool", "search --name ^V-GUARD$") { UseShellExecute = false, RedirectStandardOutput = true })) return (window = search.StandardOutput.ReadToEnd().Trim()) != "";
        }));
        Process.Start("xdotool", "key --window " + window.Split('\n')[0] + " " + key).WaitForExit();
    }
    void Refused(string path, string args, string message) {
        // The old report is deleted first so a stale one cannot satisfy StartsWith; if the program
        // writes none, ReadAllText throws.
        File.Delete(report); Assert.Equal(1, Exit(Start("mono", path, args)));
        Assert.StartsWith(message, File.ReadAllText(report)); Assert.True(File.Exists(exe));
    }

    [Fact] public void ConfirmedUninstallAsksFirst() {
        // Escape declines the prompt: the exit code is still 0, nothing is copied into TMPDIR and
        // the install marker stays.
        Process no = Start("mono", exe); Press("Escape"); Assert.Equal(0, Exit(no));
        Assert.Empty(Directory.GetFiles(temp)); Assert.True(File.Exists(Path.Combine(root, ".vguard-install")));
        Process yes = Start("mono", exe); Press("Return"); Assert.Equal(0, Exit(yes));
        Assert.True(Until(() => !Directory.Exists(root) && !Directory.Exists(key)));
    }

    [Fact] public void SilentUninstallKeepsOnlyFilesOutsideTheManifest() {
        Directory.CreateDirectory(Path.Combine(root, "docs", "en")); File.WriteAllText(Path.Combine(root, "docs", "en", "readme.txt"), "");
        // The manifest lists docs/en/readme.txt and data/settings.json but not data/extra.txt.
        File.WriteAllText(Path.Combine(root, ".vguard-manifest.json"), "{\"Uninstall.exe\":\"\",\"VGuard.exe\":\"\",\"data/settings.json\":\"\",\"docs/en/readme.txt\":\"\"}");
        File.WriteAllText(Path.Combine(root, "data", "extra.txt"), "");
        Assert.Equal(0, Exit(Start("mono", exe, "--silent")));
        Assert.True(Until(() => !Directory.Exists(key)));
        // Only data and data/extra.txt may remain. Listed files and the emptied docs/en folders
        // are gone, while data survives because it holds an unlisted file.
        Assert.Equal(new[] { "data", Path.Combine("data", "extra.txt") }, Directory.GetFileSystemEntries(root, "*", SearchOption.AllDirectories).Select(p => p.Substring(root.Length + 1)).OrderBy(p => p));
    }

    [Fact] public void CleanupRefusesEntriesOutsideRootAndKeepsAnotherInstallsKey() {
        string copy = Path.Combine(temp, "VGuard-Uninstall.exe"); File.Copy(exe, copy);
        string manifest = Path.Combine(root, ".vguard-manifest.json"), installed = File.ReadAllText(manifest);
        // A parent escape, an absolute path and a drive-relative form must each end with exit 1
        // and a report.
        foreach (string entry in new[] { "../x", "/tmp/x", "C:x" }) {
            File.WriteAllText(manifest, "{\"Uninstall.exe\":\"\",\"" + entry + "\":\"\"}");
            Refused(copy, "--cleanup", "InvalidDataException: ");
        }
        File.WriteAllText(manifest, installed);
        // Replacing root with home in values.xml makes the key describe another folder, so cleanup
        // removes root but must keep the key.
        string values = Path.Combine(key, "values.xml"); File.WriteAllText(values, File.ReadAllText(values).Replace(root, home));
        Assert.Equal(0, Exit(Start("mono", copy, "--cleanup")));
        Assert.False(Directory.Exists(root)); Assert.True(File.Exists(values));
    }

    [Fact] public void RefusalsReportTheirError() {
        string copy = Path.Combine(temp, "Uninstall.exe"); File.Copy(exe, copy);
        // Running a copy that sits outside the install folder must be refused with exit 1 after
        // confirming.
        Process outside = Start("mono", copy); Press("Return"); Assert.Equal(1, Exit(outside));
        Assert.StartsWith("InvalidOperationException: Chỉ gỡ cài đặt từ mục V-GUARD", File.ReadAllText(report));
        // A v0 marker is refused; writing v1 restores a valid marker for the later checks.
        string marker = Path.Combine(root, ".vguard-install"); File.WriteAllText(marker, "VGuard.Windows.UserInstall.v0");
        Refused(exe, "--silent", "InvalidOperationException: Không xác minh được thư mục thuộc bộ cài V-GUARD.");
        File.WriteAllText(marker, "VGuard.Windows.UserInstall.v1");
        // /bin/sleep stands in for a running VGuard.exe for 30 seconds and is killed once the
        // refusal is checked.
        File.Copy("/bin/sleep", Path.Combine(root, "VGuard.exe"), true);
        using (Process app = Start(Path.Combine(root, "VGuard.exe"), "30")) { Refused(exe, "--silent", "InvalidOperationException: Đóng V-GUARD"); app.Kill(); }
        // data becomes a symbolic link to a folder outside the install, which cleanup must refuse.
        Directory.Move(Path.Combine(root, "data"), Path.Combine(home, "data"));
        Assert.Equal(0, Exit(Start("ln", "-s", Path.Combine(home, "data") + " " + Path.Combine(root, "data"))));
        Refused(copy, "--cleanup", "InvalidOperationException: Thư mục cài đặt có liên kết chuyển hướng");
    }
}
