/*
 * Starts a copied AppManager next to a copied player in a fresh temporary folder and checks,
 * through running processes and the closed.data file, how AppManager reacts to a killed player and
 * to a normal close. xUnit builds a new instance for each test, so every test gets its own folder
 * and an AppManager process that is prepared with redirected standard input but not yet started.
 * Players already running when the instance is made are recorded, so each test finds and ends only
 * players that appeared during it. Dispose kills whatever is still running and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace BackEnd.Tests
{
    public class AppManagerTests : IDisposable
    {
        /// <summary>bin/ at the root, where the build puts every program.</summary>
        public static readonly string InstallFolder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "bin"));

        readonly string folder = Path.Combine(Path.GetTempPath(), "AppManager" + Guid.NewGuid().ToString("N"));
        Process appManager;
        /// <summary>
        /// Filled in when the instance is created, before any AppManager of this test runs, so
        /// every id here belongs to a player the test must leave alone.
        /// </summary>
        readonly int[] playersBefore = PlayerIds();

        public AppManagerTests()
        {
            Directory.CreateDirectory(folder);
            foreach (string file in new[] { "AppManager.exe", "Style Jukebox.exe" })
                File.Copy(Path.Combine(InstallFolder, file), Path.Combine(folder, file));

            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(folder, "AppManager.exe"))
            {
                UseShellExecute = false,
                RedirectStandardInput = true
            };
            // Under Mono this lets file paths match regardless of letter case and of backslash or
            // slash.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            appManager = new Process { StartInfo = start };
        }

        static int[] PlayerIds()
        {
            return Process.GetProcessesByName("Style Jukebox").Select(p => p.Id).ToArray();
        }

        /// <summary>Players that started while the test ran: the only ones it may end.</summary>
        Process[] NewPlayers()
        {
            return Process.GetProcessesByName("Style Jukebox").Where(p => !playersBefore.Contains(p.Id)).ToArray();
        }

        Process WaitForPlayer(int notThisId)
        {
            Process player = null;
            // Polls for up to 20 seconds, and the assignment inside the lambda hands the found
            // process out. A player whose id equals notThisId does not count, so passing a killed
            // player's id waits for a different, newly started one.
            Assert.True(SpinWait.SpinUntil(() => (player = NewPlayers().FirstOrDefault(p => p.Id != notThisId)) != null, 20000));
            return player;
        }

        [Fact]
        public void RestartsACrashedPlayerAndEndsAfterANormalClose()
        {
            appManager.Start();
            // -1 is never a process id, so the first new player counts.
            Process player = WaitForPlayer(-1);

            player.Kill();
            player.WaitForExit();
            // A second new player, other than the one just killed, shows that AppManager restarted
            // it.
            WaitForPlayer(player.Id);

            // The player inherits AppManager's standard input: a line closes it normally.
            appManager.StandardInput.WriteLine();
            // The player writes closed.data only after reading that line, so the file together
            // with AppManager's exit shows that a normal close ends AppManager instead of
            // restarting the player.
            Assert.True(appManager.WaitForExit(20000));
            Assert.True(File.Exists(Path.Combine(folder, "closed.data")));
        }

        [Fact]
        public void EndsWithoutStartingThePlayerAfterANormalClose()
        {
            // A closed.data left by an earlier normal close must make AppManager exit within 20
            // seconds without starting any player.
            File.WriteAllText(Path.Combine(folder, "closed.data"), string.Empty);
            appManager.Start();

            Assert.True(appManager.WaitForExit(20000));
            Assert.Empty(NewPlayers());
        }

        public void Dispose()
        {
            foreach (Process process in NewPlayers().Concat(new[] { appManager }))
            {
                // HasExited and Kill throw InvalidOperationException when no process is associated
                // or it has already gone. That exception is ignored, so cleanup still reaches the
                // folder.
                try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { }
            }
            Directory.Delete(folder, true);
        }
    }
}
