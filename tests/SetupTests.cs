using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

// Starts Setup.exe under mono with --test-install, as a script would, and checks what it leaves on disk.
public class SetupTests : IDisposable
{
    /// <summary>
    /// Four levels up from tests/bin/&lt;configuration&gt;/&lt;framework&gt;/ is the repository
    /// root.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    /// <summary>
    /// The configuration folder name (for example Debug) is taken from the test's own output path,
    /// so Setup.exe is looked for in the same configuration under net48.
    /// </summary>
    static readonly string Built = Path.Combine(Root, "src/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net48/Setup.exe");
    static readonly string Stubs = Path.Combine(Root, "stubs/payload/InfiniteToken");
    const string Marker = ".infinite-token-commercial-install";
    readonly string dir = Directory.CreateTempSubdirectory().FullName, temp, target;

    public SetupTests()
    {
        temp = Directory.CreateDirectory(Path.Combine(dir, "tmp")).FullName;
        target = Path.Combine(dir, "target");
    }

    public void Dispose() => Directory.Delete(dir, true);

    // The process gets its own TMPDIR, so the staging folder can be looked for afterwards.
    (int code, string error) Run(string program, params string[] args)
    {
        var start = new ProcessStartInfo(program) { RedirectStandardError = true };
        foreach (string arg in args) start.ArgumentList.Add(arg);
        start.Environment["TMPDIR"] = temp;
        using var process = Process.Start(start);
        // Stderr is read to the end before WaitForExit, so a full pipe buffer cannot block the
        // child while the test waits on it.
        string error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, error);
    }

    [Fact]
    public void FreshInstallCopiesEveryRequiredFileAndTheMarker()
    {
        Assert.Equal(0, Run("mono", Built, "--test-install", target).code);
        foreach (string file in Directory.GetFiles(Stubs)) Assert.Equal(File.ReadAllText(file), File.ReadAllText(Path.Combine(target, Path.GetFileName(file))));
        Assert.Equal("InfiniteTokenCommercial", File.ReadAllText(Path.Combine(target, Marker)));
        // Nothing may be left in the process's TMPDIR after a successful install.
        Assert.Empty(Directory.GetFileSystemEntries(temp));
    }

    [Fact]
    public void UpgradeReplacesPayloadFilesAndKeepsTheUsersOwn()
    {
        Directory.CreateDirectory(target);
        File.WriteAllText(Path.Combine(target, Marker), "InfiniteTokenCommercial");
        File.WriteAllText(Path.Combine(target, "LICENSE.txt"), "old");
        File.WriteAllText(Path.Combine(target, "notes.txt"), "mine");
        Assert.Equal(0, Run("mono", Built, "--test-install", target).code);
        Assert.Equal(File.ReadAllText(Path.Combine(Stubs, "LICENSE.txt")), File.ReadAllText(Path.Combine(target, "LICENSE.txt")));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(target, "notes.txt")));
    }

    [Theory]
    [InlineData("notes.txt", "mine")]
    [InlineData(Marker, "InfiniteTokenPreview")]
    public void NonEmptyFolderWithoutTheExactMarkerIsRefused(string name, string content)
    {
        Directory.CreateDirectory(target);
        File.WriteAllText(Path.Combine(target, name), content);
        var (code, error) = Run("mono", Built, "--test-install", target);
        Assert.Equal(1, code);
        Assert.Contains("目录不为空且不是本产品的安装目录", error);
        // The refused folder keeps only the one file written above.
        Assert.Single(Directory.GetFileSystemEntries(target));
    }

    [Theory]
    [InlineData("--test-install", false)]
    [InlineData("--install", true)]
    public void OtherArgumentListsExitWithTwo(string flag, bool withPath)
    {
        Assert.Equal(2, Run("mono", withPath ? new[] { Built, flag, target } : new[] { Built, flag }).code);
        // A rejected argument list must not create the target folder.
        Assert.False(Directory.Exists(target));
    }

    // Each package lacks LICENSE.txt, so an unsafe entry that got through would end in another message.
    [Theory]
    [InlineData("../x", "安装包路径越界。")]
    [InlineData("InfiniteToken\\LICENSE.txt", "安装包路径不合法。")]
    [InlineData("InfiniteToken/notes.txt", "安装包缺少 LICENSE.txt")]
    [InlineData(null, "安装包缺少 payload.zip。")]
    public void UnsafeOrIncompletePackageIsRefused(string entry, string message)
    {
        string exe = Path.Combine(dir, "Setup.exe"), zip = Path.Combine(dir, "payload.zip");
        var compile = new[] { "-out:" + exe, "-r:System.Windows.Forms.dll", "-r:System.IO.Compression.dll", "-r:System.IO.Compression.FileSystem.dll", Path.Combine(Root, "src/Setup.cs") };
        if (entry != null)
        {
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                foreach (string file in Directory.GetFiles(Stubs).Where(f => Path.GetFileName(f) != "LICENSE.txt")) archive.CreateEntryFromFile(file, "InfiniteToken/" + Path.GetFileName(file));
                // This adds an empty entry under the exact name given, separators included.
                archive.CreateEntry(entry);
            }
            compile = compile.Append("-resource:" + zip + ",payload.zip").ToArray();
        }
        Assert.Equal(0, Run("mcs", compile).code);
        var (code, error) = Run("mono", exe, "--test-install", target);
        Assert.Equal(1, code);
        Assert.Contains(message, error);
        Assert.False(Directory.Exists(target));
        // The staging folder must be gone even when the install is refused.
        Assert.Empty(Directory.GetFileSystemEntries(temp));
    }
}
