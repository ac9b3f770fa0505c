/*
 * Runs the built PolicyRegister.exe under mono as a child process and checks the registry values,
 * exit codes, console messages and log files it leaves behind. All runs share one file-backed Mono
 * registry folder, set through MONO_REGISTRY_PATH before any registry access. The test process and
 * each child therefore read and write the same keys. Run builds a fresh working folder for each
 * launch and returns the exit code, stdout and that folder. Names and Value read results back from
 * Registry.Users.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace PolicyRegister.Tests
{
    /// <summary>
    /// ビルドした PolicyRegister.exe を利用者と同じく mono で起動して、レジストリとログを確認する
    /// </summary>
    public class PolicyRegisterTests
    {
        /// <summary>
        /// Both paths begin with a backslash so they can be appended directly to a SID to form a
        /// subkey path under Registry.Users.
        /// </summary>
        private const string EdgePath = "\\SOFTWARE\\Policies\\Microsoft\\Edge\\PopupsAllowedForUrls";
        private const string NewWindowsPath = "\\SOFTWARE\\Policies\\Microsoft\\Internet Explorer\\New Windows";

        // Mono のレジストリ保存先（子プロセスにも引き継がれる）
        private static readonly string RegistryDirectory = NewDirectory();

        /// <summary>
        /// Static field initializers run before this body, so RegistryDirectory already exists when
        /// the variable is set.
        /// </summary>
        static PolicyRegisterTests()
        {
            // 最初のレジストリアクセスより前に設定する
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryDirectory);
        }

        private static string NewDirectory()
        {
            // The "N" GUID format gives 32 hex digits with no hyphens, so each call makes a
            // distinct folder under one shared parent; nothing here deletes these folders.
            var dir = Path.Combine(Path.GetTempPath(), "PolicyRegisterTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// ビルド出力を一時フォルダへコピーし、json（null なら置かない）を置いて起動する
        /// </summary>
        private static (int ExitCode, string Output, string Directory) Run(string json, string config, params string[] args)
        {
            // A separate folder per launch keeps each run's json, config and log folder apart, and
            // the returned path lets the log test look inside it.
            var dir = NewDirectory();
            var buildDirectory = AppDomain.CurrentDomain.BaseDirectory;
            foreach (var file in new[] { "PolicyRegister.exe", "Newtonsoft.Json.dll" })
            {
                // File.Copy without overwrite would throw on an existing file; the folder is new,
                // so it only requires both files to be present in the test's build output.
                File.Copy(Path.Combine(buildDirectory, file), Path.Combine(dir, file));
            }
            if (json != null)
            {
                File.WriteAllText(Path.Combine(dir, "PopupBlockExclusionList.json"), json);
            }
            if (config != null)
            {
                File.WriteAllText(Path.Combine(dir, "PolicyRegister.exe.config"), config);
            }

            // Arguments are joined with single spaces and not quoted, so each one must contain no
            // spaces to reach the program as one argument.
            var startInfo = new ProcessStartInfo("mono", "PolicyRegister.exe " + string.Join(" ", args))
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // MONO_IOMAP=all turns on Mono's path mapping for letter case and separators in the
            // child process.
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(startInfo))
            {
                // Reading all of stdout before WaitForExit keeps the child from blocking on a full
                // output pipe.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output, dir);
            }
        }

        private static string[] Names(string path)
        {
            using (var key = Registry.Users.OpenSubKey(path))
            {
                // A missing key yields an empty array, and names are sorted so the assertions do
                // not depend on enumeration order.
                return key == null ? new string[0] : key.GetValueNames().OrderBy(n => n).ToArray();
            }
        }

        private static object Value(string path, string name)
        {
            using (var key = Registry.Users.OpenSubKey(path))
            {
                // Returns null when either the key or the value is missing.
                return key?.GetValue(name);
            }
        }

        [Fact]
        public void Edge_RegistersCountedUrlsNumberedAfterHighestNumericName()
        {
            // The seeded value "3" is the highest numeric name, and the non-numeric "x" does not
            // affect numbering. With -normal 1, the COMMON and NORMAL rows apply. old.example.com
            // is already present, and *.example.net appears twice but is stored once as
            // "[*.]example.net" under 4.
            var sid = "S-1-5-21-100";
            using (var key = Registry.Users.CreateSubKey(sid + EdgePath))
            {
                key.SetValue("3", "https://old.example.com");
                key.SetValue("x", "https://x.example.com");
            }
            var json = "[{\"Root\":\"COMMON\",\"URL\":\"https://old.example.com\"},"
                + "{\"Root\":\"NORMAL\",\"URL\":\"*.example.net\"},"
                + "{\"Root\":\"NGW\",\"URL\":\"https://ngw.example.org\"},"
                + "{\"Root\":\"COMMON\",\"URL\":\"*.example.net\"}]";

            var first = Run(json, null, "-sid", sid, "-normal", "1");
            Assert.Equal(0, first.ExitCode);
            Assert.Contains("登録が完了しました", first.Output);
            Assert.Equal(new[] { "3", "4", "x" }, Names(sid + EdgePath));
            Assert.Equal("[*.]example.net", Value(sid + EdgePath, "4"));

            // 2回目: 書き換え後の値も登録済みとして扱い、NGW の分だけ追加する
            var second = Run(json, null, "-sid", sid, "-ngw", "1");
            Assert.Equal(0, second.ExitCode);
            Assert.Equal(new[] { "3", "4", "5", "x" }, Names(sid + EdgePath));
            Assert.Equal("https://ngw.example.org", Value(sid + EdgePath, "5"));
        }

        [Fact]
        public void InternetExplorer_RegistersUrlsAsNameAndDataAndAllowsListBox()
        {
            var sid = "S-1-5-21-200";
            // With -hgw 1 only the COMMON and HGW rows apply, so the FGW URL is absent; each URL
            // becomes both the value name and its data.
            var json = "[{\"Root\":\"COMMON\",\"URL\":\"*.example.com\"},"
                + "{\"Root\":\"FGW\",\"URL\":\"https://fgw.example.org\"},"
                + "{\"Root\":\"HGW\",\"URL\":\"https://hgw.example.org\"}]";

            var result = Run(json, null, "-sid", sid, "-hgw", "1");

            Assert.Equal(0, result.ExitCode);
            Assert.Equal(new[] { "*.example.com", "https://hgw.example.org" }, Names(sid + NewWindowsPath + "\\Allow"));
            Assert.Equal("*.example.com", Value(sid + NewWindowsPath + "\\Allow", "*.example.com"));
            // Comparing with the int 1 checks that the value reads back as an integer, not a
            // string.
            Assert.Equal(1, Value(sid + NewWindowsPath, "ListBox_Support_Allow"));
        }

        [Fact]
        public void Mistakes_EndWithTheirExitCodeAndMessage()
        {
            var json = "[{\"Root\":\"COMMON\",\"URL\":\"https://www.example.com\"}]";

            // 引数不正
            foreach (var args in new[] { new[] { "-normal", "1" }, new[] { "-sid", "S-1-5-21-300", "-normal", "0" } })
            {
                // The first set omits -sid and the second passes 0 for -normal; both end with exit
                // code 1.
                var result = Run(json, null, args);
                Assert.Equal(1, result.ExitCode);
                Assert.Contains("コマンドライン引数が不正です", result.Output);
            }

            // 設定ファイルなし、空、JSON 不正
            foreach (var text in new[] { null, "", "[{\"Root\":" })
            {
                // null writes no json file, "" writes an empty one, and the third text is cut off
                // mid-object; each ends with exit code 2.
                var result = Run(text, null, "-sid", "S-1-5-21-300", "-normal", "1");
                Assert.Equal(2, result.ExitCode);
                Assert.Contains("設定ファイルの取得に失敗しました", result.Output);
            }

            // キーのフォルダの位置にファイルがあると登録に失敗する
            var microsoft = Path.Combine(RegistryDirectory, "Users", "s-1-5-21-301", "software", "policies", "microsoft");
            Directory.CreateDirectory(microsoft);
            File.WriteAllText(Path.Combine(microsoft, "edge"), "");
            var edge = Run(json, null, "-sid", "S-1-5-21-301", "-normal", "1");
            Assert.Equal(3, edge.ExitCode);
            Assert.Contains("PopupsAllowedForUrlsの登録に失敗しました", edge.Output);

            microsoft = Path.Combine(RegistryDirectory, "Users", "s-1-5-21-302", "software", "policies", "microsoft");
            Directory.CreateDirectory(microsoft);
            File.WriteAllText(Path.Combine(microsoft, "internet explorer"), "");
            // Edge is written before Internet Explorer, so the blocked "internet explorer" folder
            // fails with exit code 4 only after the Edge step.
            var ie = Run(json, null, "-sid", "S-1-5-21-302", "-normal", "1");
            Assert.Equal(4, ie.ExitCode);
            Assert.Contains("NewWindowsAllowの登録に失敗しました", ie.Output);
            // 失敗前に登録した Edge の値は残る
            Assert.Equal("https://www.example.com", Value("S-1-5-21-302" + EdgePath, "1"));
        }

        [Fact]
        public void Log_WritesInfoAndUpAtLevel2AndNothingAtLevel0()
        {
            var json = "[{\"Root\":\"COMMON\",\"URL\":\"https://www.example.com\"}]";
            // {0} is filled with the LogLevel value for each run.
            var config = "<configuration><appSettings><add key=\"LogLevel\" value=\"{0}\" /></appSettings></configuration>";

            var result = Run(json, string.Format(config, 2), "-sid", "S-1-5-21-400", "-normal", "1");
            // Single() requires exactly one file in the log folder; its name is eight digits
            // followed by _result.log.
            var logFile = Directory.GetFiles(Path.Combine(result.Directory, "log")).Single();
            Assert.Matches(@"^\d{8}_result\.log$", Path.GetFileName(logFile));
            var lines = File.ReadAllLines(logFile);
            // The first line may begin with a byte order mark; "I" lines appear at level 2 while "
            // D " lines must not.
            Assert.Matches(@"^\uFEFF?\d{4}/\d{2}/\d{2} \d{2}:\d{2}:\d{2}\.\d{3} I Program\.Main\(\) .*起動", lines.First());
            Assert.Matches(@"^\d{4}/\d{2}/\d{2} \d{2}:\d{2}:\d{2}\.\d{3} I Program\.Main\(\) .*終了 戻り値 --> \[0\]", lines.Last());
            Assert.DoesNotContain(lines, line => line.Contains(" D "));

            var silent = Run(json, string.Format(config, 0), "-sid", "S-1-5-21-401", "-normal", "1");
            Assert.Equal(0, silent.ExitCode);
            // At level 0 the run still succeeds but no log folder is created.
            Assert.False(Directory.Exists(Path.Combine(silent.Directory, "log")));
        }
    }
}
