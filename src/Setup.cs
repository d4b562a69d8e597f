/*
 * Installs a zip payload embedded in this executable into a chosen folder, either through a folder
 * dialog or, in test mode, into a path given on the command line. Control runs in order: argument
 * check, 64-bit check, target choice, an ownership check on a non-empty target, a lock probe on
 * known executables, extraction into a fresh temporary staging folder, a required-file check, a
 * copy into the target and a marker write. Only the interactive path then creates a desktop
 * shortcut. Staging is deleted in every outcome, and failures set exit code 1.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;

class Setup
{
    /// <summary>
    /// Fixed to true, so the preview dialog text, preview file list and preview notice below never
    /// run.
    /// </summary>
    static readonly bool Commercial = true;
    /// <summary>
    /// The marker file must hold exactly MarkerValue for a non-empty folder to count as an earlier
    /// install of this product.
    /// </summary>
    const string Title = "无限ToKen 1.01 商业版", InstallFolder = "InfiniteToken", Marker = ".infinite-token-commercial-install", MarkerValue = "InfiniteTokenCommercial";
    [STAThread]
    static void Main(string[] args)
    {
        bool test = args.Length == 2 && args[0] == "--test-install";
        // Only two forms are accepted: no arguments, or exactly "--test-install" followed by a
        // path; anything else exits with code 2 and shows no UI.
        if (args.Length != 0 && !test) { Environment.ExitCode = 2; return; }
        Application.EnableVisualStyles();
        if (!Environment.Is64BitOperatingSystem) { MessageBox.Show("仅支持 Windows 10/11 x64。", Title); return; }
        string target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), InstallFolder);
        if (test) target = Path.GetFullPath(args[1]);
        else using (var dialog = new FolderBrowserDialog { Description = Commercial ? "选择无限ToKen 1.01 安装目录。首次安装请选择空目录。" : "选择无限ToKen 1.01 预览独立目录；不得覆盖既有客户目录。", SelectedPath = target })
        {
            if (dialog.ShowDialog() != DialogResult.OK) return;
            target = Path.GetFullPath(dialog.SelectedPath);
        }
        string staging = Path.Combine(Path.GetTempPath(), "webbridge-v21-" + Guid.NewGuid().ToString("N"));
        try
        {
            string markerPath = Path.Combine(target, Marker);
            // A missing or empty target passes, and a non-empty one passes only with a matching
            // marker, so unrelated folders are never overwritten.
            if (Directory.Exists(target) && Directory.GetFileSystemEntries(target).Length > 0 && (!File.Exists(markerPath) || File.ReadAllText(markerPath) != MarkerValue)) throw new Exception("目录不为空且不是本产品的安装目录，请选择空目录。");
            foreach (string protectedExe in new[] { "无限ToKen.exe", "cloudflared.exe", "cpolar.exe", "natapp.exe" })
            {
                string p = Path.Combine(target, protectedExe);
                // An exclusive open fails if another process holds the file, such as a running
                // copy, so installation stops before anything is extracted.
                if (File.Exists(p)) using (File.Open(p, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
            }
            Directory.CreateDirectory(staging);
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
            {
                if (stream == null) throw new Exception("安装包缺少 payload.zip。");
                using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Read))
                {
                    // The trailing separator stops a sibling folder whose name merely starts with
                    // the staging name from passing the prefix check.
                    string stagingPrefix = staging + Path.DirectorySeparatorChar;
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        // Backslashes and colons are rejected, and the containment check that
                        // follows catches ".." segments that resolve outside staging.
                        if (entry.FullName.IndexOf('\\') >= 0 || entry.FullName.IndexOf(':') >= 0) throw new Exception("安装包路径不合法。");
                        string dest = Path.GetFullPath(Path.Combine(staging, entry.FullName));
                        if (!dest.StartsWith(stagingPrefix, StringComparison.OrdinalIgnoreCase)) throw new Exception("安装包路径越界。");
                        // An entry with an empty Name is a directory entry; ExtractToFile does not
                        // overwrite, so a duplicate entry throws.
                        if (entry.Name.Length == 0) Directory.CreateDirectory(dest); else { Directory.CreateDirectory(Path.GetDirectoryName(dest)); entry.ExtractToFile(dest); }
                    }
                }
            }
            // The zip must contain a top-level InstallFolder directory holding the files.
            string payload = Path.Combine(staging, InstallFolder);
            string[] required = Commercial ? new[] { "无限ToKen.exe", "BUILD-INFO.json", "LICENSE.txt", "THIRD-PARTY-NOTICES.txt", "THIRD-PARTY-NOTICES.json", "第三方隧道安装与使用指引.md", "商业使用与数据说明.md" } : new[] { "无限ToKen.exe", "cloudflared.exe", "BUILD-INFO.json", "THIRD-PARTY-NOTICES-INCOMPLETE.md", "CLOUDFLARED-NOTICES-INCOMPLETE.md" };
            foreach (string file in required) if (!File.Exists(Path.Combine(payload, file))) throw new Exception("安装包缺少 " + file);
            Directory.CreateDirectory(target);
            // Only top-level files are copied, overwriting existing ones; subfolders of the
            // payload are not copied.
            foreach (string source in Directory.GetFiles(payload)) File.Copy(source, Path.Combine(target, Path.GetFileName(source)), true);
            // Written after the copy, so the marker only lands once every file has been copied.
            File.WriteAllText(markerPath, MarkerValue);
            if (!test)
            {
                string exe = Path.Combine(target, "无限ToKen.exe");
                // The shortcut is built through the WScript.Shell COM object by late binding; ",0"
                // selects the executable's first icon.
                Type wshType = Type.GetTypeFromProgID("WScript.Shell");
                object wsh = Activator.CreateInstance(wshType);
                object shortcut = wshType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, wsh, new object[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "无限ToKen.lnk") });
                Type shortcutType = shortcut.GetType();
                shortcutType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, new object[] { exe });
                shortcutType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut, new object[] { target });
                shortcutType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, shortcut, new object[] { exe + ",0" });
                shortcutType.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut);
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(wsh);
                MessageBox.Show("安装完成。\n目录：" + target + "\n运行 无限ToKen.exe 打开控制面板。\n无需安装 Node.js。", Title);
                if (!Commercial) MessageBox.Show("这是开发预览包，请使用专用测试卡密与目录。", Title);
            }
        }
        catch (Exception error)
        {
            // Test mode prints the whole exception to standard error instead of showing a dialog.
            if (test) Console.Error.WriteLine(error); else MessageBox.Show("安装失败：" + error.Message + "\n如程序正在运行，请先退出后重试。", Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            Environment.ExitCode = 1;
        }
        finally { try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { } }
    }
}
