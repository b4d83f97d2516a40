/*
 * Tests two UpdaterLogic helpers against real files: WaitForFileUnlock on a temp file before and
 * while an exclusive handle holds it, and LaunchMainExe by putting an executable script named
 * Main.exe in the test's base directory and polling for the marker file it writes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Threading;
using Xunit;

namespace UpdaterApp.Tests
{
    public class UpdaterLogicTests
    {
        [Fact]
        public void WaitForFileUnlock_誰も開いていなければtrue_排他で開かれていればfalse()
        {
            string path = Path.GetTempFileName();
            try
            {
                Assert.True(UpdaterLogic.WaitForFileUnlock(path, 500));
                // FileShare.None makes other opens of the file fail until this stream is disposed,
                // so the 500 ms wait should run out and return false.
                using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    Assert.False(UpdaterLogic.WaitForFileUnlock(path, 500));
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        // Main.exe の代わりに実行ビットを立てたシェルスクリプトを置く（Linux 用）
        [Fact]
        [UnsupportedOSPlatform("windows")]
        public void LaunchMainExe_実行ファイルと同じフォルダのMainExeを起動する()
        {
            string mainExe = Path.Combine(AppContext.BaseDirectory, "Main.exe");
            string marker = Path.Combine(Path.GetTempPath(), $"updater-test-{Guid.NewGuid()}");
            // The script writes a uniquely named marker file, so the test can tell that the
            // launched process actually ran.
            File.WriteAllText(mainExe, $"#!/bin/sh\necho started > '{marker}'\n");
            File.SetUnixFileMode(mainExe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            try
            {
                UpdaterLogic.LaunchMainExe();
                var sw = Stopwatch.StartNew();
                // Polls for up to 10 seconds, checking every 50 ms, because the launched process
                // runs on its own and may write the marker later.
                while (!File.Exists(marker) && sw.ElapsedMilliseconds < 10000)
                    Thread.Sleep(50);
                Assert.True(File.Exists(marker));
            }
            finally
            {
                File.Delete(mainExe);
                File.Delete(marker);
            }
        }
    }
}
