/*
 * Exercises the registry cleanup against a throwaway registry folder. Each test builds ProfileList
 * entries, logged-on user keys under HKEY_USERS and tar-packed NTUSER.DAT hives, then either calls
 * the cleanup's methods or runs its program under mono. It then checks the returned text and the
 * hive contents. The instance constructor and Dispose create and delete the folder around each
 * test, so every test starts empty. Run drives tar and mono and fails the test on a timeout or a
 * nonzero exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace OBVOTIX.Tests
{
    /// <summary>
    /// Runs against Mono's file-backed registry in a temporary folder, never the machine's own.
    /// Hive files are tar archives of a key folder, as the advapi32 stand-in in stubs/ reads them.
    /// </summary>
    public class RegistryCleanupTests : IDisposable
    {
        private const string ProfileListPath = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\ProfileList";
        /// <summary>
        /// RepoKeyPath written as a lowercase, slash-separated folder path, which is how keys are
        /// laid out inside a hive archive.
        /// </summary>
        private const string RepoKeyFolder = "software/vb and vba program settings/talrazo associates, ltd/obvotixrepository";
        private const string RepoKeyPath = "SOFTWARE\\VB and VBA Program Settings\\Talrazo Associates, Ltd\\OBVOTIXRepository";

        /// <summary>
        /// The process id keeps concurrent runs apart, and the mono child started by Run inherits
        /// MONO_REGISTRY_PATH, so it sees the same keys.
        /// </summary>
        private static readonly string RegistryFolder = Path.Combine(Path.GetTempPath(), "registry-cleanup-tests-" + Process.GetCurrentProcess().Id);
        private readonly string Home = Path.Combine(RegistryFolder, "home");

        /// <summary>
        /// Runs before the first instance is built, hence before any test touches Registry.
        /// </summary>
        static RegistryCleanupTests()
        {
            // Mono reads this once, at the first registry access.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryFolder);
        }

        public RegistryCleanupTests()
        {
            Directory.CreateDirectory(Home);
        }

        public void Dispose()
        {
            // The recursive delete also removes Home and every hive file; the next test's
            // constructor recreates Home.
            Directory.Delete(RegistryFolder, true);
        }

        private string AddProfile(string SID, string ProfileImagePath)
        {
            // CreateSubKey creates any missing parents along ProfileListPath, so no separate setup
            // of ProfileList is needed.
            using (var key = Registry.LocalMachine.CreateSubKey(ProfileListPath + "\\" + SID))
                key.SetValue("ProfileImagePath", ProfileImagePath);
            return ProfileImagePath;
        }

        private string AddLoggedOnUser(string SID, bool WithRepoKey)
        {
            // With WithRepoKey the repository key gets a child named Sub, so the cleanup has to
            // remove a non-empty tree; without it only Software exists and the key should be
            // reported as not found.
            using (Registry.Users.CreateSubKey(SID + (WithRepoKey ? "\\" + RepoKeyPath + "\\Sub" : "\\Software")))
            { }
            return AddProfile(SID, Directory.CreateDirectory(Path.Combine(Home, SID)).FullName);
        }

        /// <summary>
        /// A user not logged on whose NTUSER.DAT holds the repository key beside another key.
        /// </summary>
        private string AddUserWithHive(string SID)
        {
            // The hive is first built as a folder tree holding the repository key with a child and
            // an unrelated software/other key, which must survive the cleanup.
            string hive = Directory.CreateDirectory(Path.Combine(Home, "hive-" + SID)).FullName;
            Directory.CreateDirectory(Path.Combine(hive, RepoKeyFolder, "sub"));
            Directory.CreateDirectory(Path.Combine(hive, "software", "other"));
            string profilePath = Directory.CreateDirectory(Path.Combine(Home, SID)).FullName;
            // -C makes the paths inside the archive relative to the hive root, so a tar listing
            // shows key paths the asserts can search.
            Run("tar", $"-cf \"{Path.Combine(profilePath, "NTUSER.DAT")}\" -C \"{hive}\" .");
            Directory.Delete(hive, true);
            return AddProfile(SID, profilePath);
        }

        private static string Run(string FileName, string Arguments)
        {
            // Stdin is redirected and never written, so a child that waits for a key press would
            // hit the 30-second limit and fail.
            var info = new ProcessStartInfo(FileName, Arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(info))
            {
                // Reading stdout before waiting keeps the child from blocking on a full pipe while
                // this thread waits for it to exit.
                var output = process.StandardOutput.ReadToEndAsync();
                bool exited = process.WaitForExit(30000);
                // Kills a hung child so it does not outlive the test; the assert that follows
                // names the tool that hung.
                if (!exited)
                    process.Kill();
                Assert.True(exited, $"{FileName} did not end by itself.");
                Assert.Equal(0, process.ExitCode);
                return output.Result;
            }
        }

        private static RegistryCleanup.UserProfile Find(IEnumerable<RegistryCleanup.UserProfile> Profiles, string SID)
        {
            // Single throws when the SID is listed zero times or twice. The match ignores case
            // because the program prints SIDs in lower case.
            return Profiles.Single(p => string.Equals(p.SID, SID, StringComparison.OrdinalIgnoreCase));
        }

        [Fact]
        public void ProgramRunDeletesTheKeyForEveryUserWithoutWaitingForEnter()
        {
            AddLoggedOnUser("S-1-5-21-1-1001", true);
            string hivePath = Path.Combine(AddUserWithHive("S-1-5-21-1-1002"), "NTUSER.DAT");

            string exe = typeof(RegistryCleanup).Assembly.Location;
            string[] lines = Run("mono", $"\"{exe}\"").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

            Assert.Equal("Setting privileges...", lines[0]);
            Assert.Equal("Loading user profiles...", lines[1]);
            // Two progress lines plus one result line per user.
            Assert.Equal(4, lines.Length);
            Assert.Contains(lines, l => l.StartsWith("Repo Keys deleted for ") && l.Contains("S-1-5-21-1-1001".ToLowerInvariant()));
            Assert.Contains(lines, l => l.StartsWith("Repo Keys deleted for ") && l.Contains("S-1-5-21-1-1002".ToLowerInvariant()));
            // Listing the archive shows that the key was removed from the hive file itself.
            Assert.DoesNotContain("obvotixrepository", Run("tar", $"-tf \"{hivePath}\""));
        }

        [Fact]
        public void GetUserProfilesListsOnlyUserProfiles()
        {
            string loggedOn = AddLoggedOnUser("S-1-5-21-1-1001", false);
            Environment.SetEnvironmentVariable("REGISTRY_CLEANUP_HOME", Home);
            // This path must come back with the variable expanded.
            AddProfile("S-1-5-21-1-1002", "%REGISTRY_CLEANUP_HOME%/S-1-5-21-1-1002");
            // This entry and the next three must be left out: a system SID, a service SID, a
            // _Classes key and a key without ProfileImagePath.
            AddProfile("S-1-5-18", Home);
            AddProfile("S-1-5-80-1-2-3-4-5", Home);
            AddProfile("S-1-5-21-1-1001_Classes", Home);
            using (Registry.LocalMachine.CreateSubKey(ProfileListPath + "\\S-1-5-21-1-1003"))
            { }

            var profiles = RegistryCleanup.GetUserProfiles();

            Assert.Equal(2, profiles.Count);
            var first = Find(profiles, "S-1-5-21-1-1001");
            Assert.Equal(loggedOn, first.ProfilePath);
            Assert.True(first.IsCurrentlyLoaded);
            var second = Find(profiles, "S-1-5-21-1-1002");
            Assert.Equal(Home + "/S-1-5-21-1-1002", second.ProfilePath);
            Assert.Equal(Path.Combine(second.ProfilePath, "NTUSER.DAT"), second.NtUserDat);
            Assert.False(second.IsCurrentlyLoaded);
        }

        [Fact]
        public void SetPrivilegeEnabledKnowsOnlyRealPrivileges()
        {
            Assert.True(RegistryCleanup.SetPrivilegeEnabled("SeRestorePrivilege", true));
            Assert.True(RegistryCleanup.SetPrivilegeEnabled("SeBackupPrivilege", false));
            Assert.False(RegistryCleanup.SetPrivilegeEnabled("SeNoSuchPrivilege", true));
        }

        [Fact]
        public void DeleteKeyForProfilesReportsEachOutcome()
        {
            // Four profiles, one for each outcome: a hive holding the key, a logged-on user
            // without it, a folder with no NTUSER.DAT, and a file that is not an archive.
            string hivePath = Path.Combine(AddUserWithHive("S-1-5-21-1-1001"), "NTUSER.DAT");
            AddLoggedOnUser("S-1-5-21-1-1002", false);
            AddProfile("S-1-5-21-1-1003", Directory.CreateDirectory(Path.Combine(Home, "empty")).FullName);
            string notAHive = AddProfile("S-1-5-21-1-1004", Directory.CreateDirectory(Path.Combine(Home, "broken")).FullName);
            File.WriteAllText(Path.Combine(notAHive, "NTUSER.DAT"), "not a hive");
            var profiles = RegistryCleanup.GetUserProfiles();

            var results = RegistryCleanup.DeleteKeyForProfiles(profiles);

            Assert.Equal(4, results.Count);
            // Messages embed each profile's ToString, so Find rebuilds the exact expected text.
            Assert.Contains($"Repo Keys deleted for {Find(profiles, "S-1-5-21-1-1001")}.", results);
            Assert.Contains($"Repo Keys not found for {Find(profiles, "S-1-5-21-1-1002")}.", results);
            Assert.Contains($"Skipping {Find(profiles, "S-1-5-21-1-1003")} — NTUSER.DAT not found.", results);
            Assert.Contains($"Failed to load hive for {Find(profiles, "S-1-5-21-1-1004")}. Error: 1009", results);
            string hiveKeys = Run("tar", $"-tf \"{hivePath}\"");
            Assert.DoesNotContain("obvotixrepository", hiveKeys);
            Assert.Contains("software/other", hiveKeys);
            // Neither the cleaned hive nor the failed load may leave a SID key behind under
            // HKEY_USERS.
            Assert.Null(Registry.Users.OpenSubKey("S-1-5-21-1-1001"));
            Assert.Null(Registry.Users.OpenSubKey("S-1-5-21-1-1004"));
        }
    }
}
