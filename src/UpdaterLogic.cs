/*
 * Compares a local version string with one read from a server. When they differ, or the main
 * executable is missing, it downloads an archive, extracts it into a temp folder and copies its
 * top-level files into the application directory. UpdateAndLaunchAsync and UpdateAsync repeat the
 * same steps. The first starts the main executable itself; the second returns whether the caller
 * may start it, which MainWindow does through LaunchMainExe. Before replacing files over an
 * existing executable, matching processes are offered for termination and WaitForFileUnlock must
 * open the executable exclusively. ShowOnUI shows every message box on the UI thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Text.RegularExpressions;

namespace UpdaterApp
{
    public static class UpdaterLogic
    {
        /// <summary>
        /// Network, HTTP-status and extraction exceptions propagate to the caller. Declining the
        /// prompt, a lock timeout or a copy failure return without starting anything; only the "no
        /// update" path and a completed copy start the executable.
        /// </summary>
        public static async Task UpdateAndLaunchAsync()
        {
            const string versionUrl = "https://updates.example/Vshift-Product/version.json";
            const string zipUrl = "https://updates.example/Vshift-Product/V-Shift.zip";
            const string tempDirName = "VShiftUpdate";
            const string mainExeName = "Main.exe";

            string exeDir = AppDomain.CurrentDomain.BaseDirectory;
            string mainExePath = Path.Combine(exeDir, mainExeName);
            const string localVersionFile = "version.json";

            // --- ローカルバージョン取得 ---
            string localVersion = "0.0.0";
            // The local version comes from the executable's assembly version when the file exists,
            // otherwise from version.json. If neither yields a value, "0.0.0" is kept.
            if (File.Exists(mainExePath))
            {
                try
                {
                    AssemblyName asmName = AssemblyName.GetAssemblyName(mainExePath);
                    localVersion = asmName.Version?.ToString() ?? "0.0.0";
                }
                catch { }
            }
            else
            {
                string localVersionFilePath = Path.Combine(exeDir, localVersionFile);
                if (File.Exists(localVersionFilePath))
                {
                    try
                    {
                        var json = File.ReadAllText(localVersionFilePath);
                        // A regex takes the first "version": "…" string pair anywhere in the text;
                        // the JSON structure is not parsed.
                        var match = Regex.Match(json, "\"version\"\\s*:\\s*\"([^\"]+)\"");
                        if (match.Success)
                            localVersion = match.Groups[1].Value;
                    }
                    catch { }
                }
            }

            // --- サーバー上のバージョン取得 ---
            string remoteVersion = null;
            using (var httpClient = new HttpClient())
            {
                // A fresh GUID query parameter makes each request URL unique, so intermediate
                // caches do not serve an older version file.
                string url = $"{versionUrl}?nocache={Guid.NewGuid()}";
                var response = await httpClient.GetAsync(url);
                // A non-success status throws HttpRequestException, which ends the method.
                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadAsStringAsync();
                var match = Regex.Match(json, "\"version\"\\s*:\\s*\"([^\"]+)\"");
                if (match.Success)
                    remoteVersion = match.Groups[1].Value;
            }

            // This is an ordinal string comparison. If the server text has no version pair,
            // remoteVersion stays null and an update always follows.
            bool updateExists = (localVersion != remoteVersion);
            bool forceUpdate = false;
            // With no executable there is nothing running from it and nothing to unlock, so the
            // process check and lock wait below are skipped.
            if (!File.Exists(mainExePath))
                forceUpdate = true;
            // バージョンが同じで本体もあれば、アップデートせずに起動する
            if (!updateExists && !forceUpdate)
            {
                LaunchMainExe();
                return;
            }

            if (!forceUpdate)
            {
                Process[] processes = Process.GetProcesses();
                int currentId = Process.GetCurrentProcess().Id;
                // A process matches when its lowercased name or module path contains "shift", its
                // path starts with the application directory, and it is not this updater.
                var shiftProcs = processes.Where(p =>
                {
                    try
                    {
                        string pname = p.ProcessName.ToLower();
                        string path = "";
                        // Reading MainModule can throw, for example for protected processes; the
                        // path then stays empty, fails the directory test, and the process is
                        // excluded.
                        try { path = p.MainModule.FileName.ToLower(); } catch { }
                        return (pname.Contains("shift") || path.Contains("shift")) && path.StartsWith(exeDir, StringComparison.OrdinalIgnoreCase) && p.Id != currentId;
                    }
                    catch { return false; }
                }).ToArray();

                if (shiftProcs.Any())
                {
                    // Yes kills the matches. No returns without updating or launching.
                    if (ShowOnUI("V-Shift本体または関連プロセスが起動中です。終了してアップデートを続行しますか？",
                                 "アップデート確認", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        foreach (var p in shiftProcs)
                        {
                            try
                            {
                                p.Kill();
                                // Kill or wait failures are ignored per process. The fixed
                                // ten-second pause follows regardless.
                                p.WaitForExit();
                            }
                            catch { }
                        }
                        await Task.Delay(10000);
                    }
                    else return;
                }

                // Forcing a collection and running finalizers releases file handles this process
                // may still hold through unreachable objects before the exclusive-open test.
                GC.Collect();
                GC.WaitForPendingFinalizers();

                // Polls for up to ten seconds. On timeout the update stops and nothing is
                // launched.
                if (!WaitForFileUnlock(mainExePath, 10000))
                {
                    ShowOnUI("V-Shift.exeのロックが解除されませんでした。", "アップデートエラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            // --- アップデートファイル展開処理 ---
            string tempDir = Path.Combine(Path.GetTempPath(), tempDirName);
            // Deleting the folder first keeps files from an earlier run out of this update, and
            // ExtractToDirectory would otherwise stop on a name that already exists.
            if (Directory.Exists(tempDir))
                Directory.Delete(tempDir, true);
            Directory.CreateDirectory(tempDir);

            string zipPath = Path.Combine(tempDir, "V-Shift.zip");
            using (var httpClient = new HttpClient())
            {
                string url = $"{zipUrl}?nocache={Guid.NewGuid()}";
                var response = await httpClient.GetAsync(url);
                response.EnsureSuccessStatusCode();
                using (var fs = new FileStream(zipPath, FileMode.Create, FileAccess.Write))
                    await response.Content.CopyToAsync(fs);
            }
            // Entries extract beside the downloaded archive. Only files at the folder's top level
            // are taken by the copy loop below.
            ZipFile.ExtractToDirectory(zipPath, tempDir);

            GC.Collect();
            GC.WaitForPendingFinalizers();

            // These names are matched case-insensitively and left in the temp folder.
            var skipList = new[] { "V-Shift.exe", "V-Shift.pdb" };
            foreach (var file in Directory.GetFiles(tempDir))
            {
                string fileName = Path.GetFileName(file);
                if (skipList.Contains(fileName, StringComparer.OrdinalIgnoreCase))
                    continue;
                string dest = Path.Combine(exeDir, fileName);
                try
                {
                    // Existing files are overwritten. The first failure stops the loop, and files
                    // already copied stay in place.
                    File.Copy(file, dest, true);
                }
                catch (Exception ex)
                {
                    string msg = $"ファイル {dest} のコピー中にエラーが発生しました。\n{ex.GetType().Name}: {ex.Message}";
                    ShowOnUI(msg, "アップデートエラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }
            // UseShellExecute starts the executable through the shell, as LaunchMainExe does.
            var psi = new ProcessStartInfo
            {
                FileName = Path.Combine(exeDir, mainExeName),
                UseShellExecute = true
            };
            Process.Start(psi);
        }
        // 本体を起動してよければ true を返す（ファイルのコピーに失敗したときは false）
        public static async Task<bool> UpdateAsync()
        {
            // Same steps as UpdateAndLaunchAsync, but nothing is started here. Exceptions still
            // propagate to MainWindow, which then launches the existing files.
            const string versionUrl = "https://updates.example/Vshift-Product/version.json";
            const string zipUrl = "https://updates.example/Vshift-Product/V-Shift.zip";
            const string tempDirName = "VShiftUpdate";
            const string mainExeName = "Main.exe";

            string exeDir = AppDomain.CurrentDomain.BaseDirectory;
            string mainExePath = Path.Combine(exeDir, mainExeName);
            const string localVersionFile = "version.json";

            // --- ローカルバージョン取得 ---
            string localVersion = "0.0.0";
            if (File.Exists(mainExePath))
            {
                try
                {
                    AssemblyName asmName = AssemblyName.GetAssemblyName(mainExePath);
                    localVersion = asmName.Version?.ToString() ?? "0.0.0";
                }
                catch { }
            }
            else
            {
                string localVersionFilePath = Path.Combine(exeDir, localVersionFile);
                if (File.Exists(localVersionFilePath))
                {
                    try
                    {
                        var json = File.ReadAllText(localVersionFilePath);
                        var match = Regex.Match(json, "\"version\"\\s*:\\s*\"([^\"]+)\"");
                        if (match.Success)
                            localVersion = match.Groups[1].Value;
                    }
                    catch { }
                }
            }

            // --- サーバー上のバージョン取得 ---
            string remoteVersion = null;
            using (var httpClient = new HttpClient())
            {
                string url = $"{versionUrl}?nocache={Guid.NewGuid()}";
                var response = await httpClient.GetAsync(url);
                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadAsStringAsync();
                var match = Regex.Match(json, "\"version\"\\s*:\\s*\"([^\"]+)\"");
                if (match.Success)
                    remoteVersion = match.Groups[1].Value;
            }

            bool updateExists = (localVersion != remoteVersion);
            bool forceUpdate = false;
            if (!File.Exists(mainExePath))
                forceUpdate = true;
            // バージョンが同じで本体もあれば、アップデートしない
            if (!updateExists && !forceUpdate)
                return true;

            if (!forceUpdate)
            {
                Process[] processes = Process.GetProcesses();
                int currentId = Process.GetCurrentProcess().Id;
                var shiftProcs = processes.Where(p =>
                {
                    try
                    {
                        string pname = p.ProcessName.ToLower();
                        string path = "";
                        try { path = p.MainModule.FileName.ToLower(); } catch { }
                        return (pname.Contains("shift") || path.Contains("shift")) && path.StartsWith(exeDir, StringComparison.OrdinalIgnoreCase) && p.Id != currentId;
                    }
                    catch { return false; }
                }).ToArray();

                if (shiftProcs.Any())
                {
                    // Declining returns true, so the caller starts the executable that is already
                    // installed.
                    if (ShowOnUI("V-Shift本体または関連プロセスが起動中です。終了してアップデートを続行しますか？",
                                 "アップデート確認", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        foreach (var p in shiftProcs)
                        {
                            try
                            {
                                p.Kill();
                                p.WaitForExit();
                            }
                            catch { }
                        }
                        await Task.Delay(10000);
                    }
                    else return true;
                }


                GC.Collect();
                GC.WaitForPendingFinalizers();

                if (!WaitForFileUnlock(mainExePath, 10000))
                {
                    ShowOnUI("V-Shift.exeのロックが解除されませんでした。", "アップデートエラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    // A lock timeout also returns true, so the unchanged executable is still
                    // started after the error message.
                    return true;
                }
            }

            // --- アップデートファイル展開処理 ---
            string tempDir = Path.Combine(Path.GetTempPath(), tempDirName);
            if (Directory.Exists(tempDir))
                Directory.Delete(tempDir, true);
            Directory.CreateDirectory(tempDir);

            string zipPath = Path.Combine(tempDir, "V-Shift.zip");
            using (var httpClient = new HttpClient())
            {
                string url = $"{zipUrl}?nocache={Guid.NewGuid()}";
                var response = await httpClient.GetAsync(url);
                response.EnsureSuccessStatusCode();
                using (var fs = new FileStream(zipPath, FileMode.Create, FileAccess.Write))
                    await response.Content.CopyToAsync(fs);
            }
            ZipFile.ExtractToDirectory(zipPath, tempDir);

            GC.Collect();
            GC.WaitForPendingFinalizers();

            var skipList = new[] { "V-Shift.exe", "V-Shift.pdb" };
            foreach (var file in Directory.GetFiles(tempDir))
            {
                string fileName = Path.GetFileName(file);
                if (skipList.Contains(fileName, StringComparer.OrdinalIgnoreCase))
                    continue;
                string dest = Path.Combine(exeDir, fileName);
                try
                {
                    File.Copy(file, dest, true);
                }
                catch(Exception ex)
                {
                    string msg = $"ファイル {dest} のコピー中にエラーが発生しました。\n{ex.GetType().Name}: {ex.Message}";
                    ShowOnUI(msg, "アップデートエラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    // False is the only result that stops MainWindow from launching.
                    return false;
                }
            }
            // Reached after every top-level file except the skipped names was copied.
            return true;
        }
        public static void LaunchMainExe()
        {
            // The path is built from the application base directory, not the current working
            // directory.
            string exeDir = AppDomain.CurrentDomain.BaseDirectory;
            var psi = new ProcessStartInfo
            {
                FileName = Path.Combine(exeDir, "Main.exe"),
                UseShellExecute = true
            };
            Process.Start(psi);
        }

        // UIスレッドでMessageBox.Showを呼ぶためのヘルパーメソッド
        public static MessageBoxResult ShowOnUI(string message, string caption, MessageBoxButton buttons, MessageBoxImage icon)
        {
            // Dispatcher.CheckAccess()でUIスレッドかどうかを判定し、
            // バックグラウンドスレッドからの呼び出しであればUIスレッドでInvokeして実行する
            if (Application.Current != null && !Application.Current.Dispatcher.CheckAccess())
            {
                // Invoke blocks the calling thread until the box closes, then passes the user's
                // choice back.
                return Application.Current.Dispatcher.Invoke(() => MessageBox.Show(message, caption, buttons, icon));
            }
            else
            {
                // Covers both calls already on the UI thread and the case with no Application
                // instance.
                return MessageBox.Show(message, caption, buttons, icon);
            }
        }
        /// <summary>
        /// Succeeds only when the file can be opened for read and write with no sharing, meaning no
        /// other handle is open. The stream is closed at once on success.
        /// </summary>
        public static bool WaitForFileUnlock(string filePath, int maxWaitMs = 10000)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < maxWaitMs)
            {
                try
                {
                    using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    {
                        return true;
                    }
                }
                catch
                {
                    // Any failure, including a missing file, retries every 200 ms. With the
                    // default 10000 ms that is about 50 attempts before returning false.
                    Thread.Sleep(200);
                }
            }
            return false;
        }
    }
}
