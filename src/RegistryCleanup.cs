/*
 * Removes one application settings key from the registry of every non-service user profile on the
 * machine. GetUserProfiles reads the ProfileList under HKLM, expands each profile path and records
 * whether that user's hive is already mounted under HKEY_USERS. DeleteKeyForProfiles then mounts
 * each unmounted hive from its NTUSER.DAT, deletes the key tree if present and unmounts only what
 * it mounted itself. SetPrivilegeEnabled must succeed for the restore and backup privileges before
 * those hive loads can work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using Microsoft.Win32;

namespace OBVOTIX
{
    public class RegistryCleanup
    {
        private const string KeyPath = "SOFTWARE\\VB and VBA Program Settings\\Talrazo Associates, Ltd\\OBVOTIXRepository";
        private const string ProfileListPath = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\ProfileList";
        /// <summary>
        /// These are matched as prefixes, so S-1-5-80 also covers every per-service SID that starts
        /// with it.
        /// </summary>
        private static readonly string[] ExcludedSIDPrefixes =
        {
            "S-1-5-18", // SYSTEM
            "S-1-5-19", // LOCAL SERVICE
            "S-1-5-20", // NETWORK SERVICE
            "S-1-5-80", // NT SERVICE
            "S-1-5-82"  // IIS_IUSRS
        };

        /// <summary>
        /// An immutable snapshot of one ProfileList entry; IsCurrentlyLoaded is captured during
        /// enumeration and is not rechecked when the key is deleted.
        /// </summary>
        public class UserProfile {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private string _SID;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private string _AccountName;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private string _ProfilePath;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private string _NtUserDat;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private bool _IsCurrentlyLoaded;

            public UserProfile(string SID, string AccountName, string ProfilePath, string NtUserDat, bool IsCurrentlyLoaded) {
                _SID = SID;
                _AccountName = AccountName;
                _ProfilePath = ProfilePath;
                _NtUserDat = NtUserDat;
                _IsCurrentlyLoaded = IsCurrentlyLoaded;
            }

            public string SID {
                get => _SID;
            }

            public string AccountName {
                get => _AccountName;
            }

            public string ProfilePath {
                get => _ProfilePath;
            }

            public string NtUserDat {
                get => _NtUserDat;
            }

            public bool IsCurrentlyLoaded {
                get => _IsCurrentlyLoaded;
            }


            public override string ToString() {
                return $"{AccountName} ({SID})";
            }
        }

        /// <summary>
        /// Returns an empty list when ProfileList cannot be opened. Entries that are skipped, that
        /// cannot be opened or that have no ProfileImagePath leave no trace in the result.
        /// </summary>
        public static List<UserProfile> GetUserProfiles() {
            var Profiles = new List<UserProfile>();

            using (var profileListKey = Registry.LocalMachine.OpenSubKey(ProfileListPath)) {

                if (profileListKey == null)
                    return Profiles;

                string[] subKeys = profileListKey.GetSubKeyNames();

                foreach (var sid in subKeys) {

                    if (IsSystemSID(sid)) {
                        continue;
                    }   

                    using (var profileKey = profileListKey.OpenSubKey(sid)) {

                        if (profileKey == null) {
                            continue;
                        }    

                        string profilePath = profileKey.GetValue("ProfileImagePath") as string;
                        

                        if (string.IsNullOrEmpty(profilePath)) {
                            continue;
                        }

                        // Expands any remaining %VAR% references; for example,
                        // %SystemDrive%\Users\ann becomes C:\Users\ann when SystemDrive is C:.
                        string expanded = Environment.ExpandEnvironmentVariables(profilePath);
                        string userName = GetUserAccountName(sid);
                        string ntUserDat = Path.Combine(expanded, "NTUSER.DAT");
                        // A user counts as loaded when HKEY_USERS already has a subkey named by
                        // the SID. The key is opened only to test that and is disposed at once.
                        using (RegistryKey check = Registry.Users.OpenSubKey(sid)) {
                            Profiles.Add(new UserProfile(sid, userName, expanded, ntUserDat, check != null));
                        }

                    }

                }
                    
            }

            return Profiles;
        }

        private static bool IsSystemSID(string SID) {

            if (ExcludedSIDPrefixes.Any(Prefix => SID.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))) {
                return true;
            }

            // Subkey names ending in _Classes are skipped as well, since that suffix marks a
            // per-user classes hive rather than a profile.
            if (SID.EndsWith("_Classes", StringComparison.OrdinalIgnoreCase)) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only IdentityNotMappedException is caught. Any other exception from constructing or
        /// translating the SID propagates out of GetUserProfiles.
        /// </summary>
        private static string GetUserAccountName(string SID) {
            try {
                var sidObj = new SecurityIdentifier(SID);
                return sidObj.Translate(typeof(NTAccount)).Value;
            } catch (IdentityNotMappedException) {
                return "Unknown (" + SID + ")";
            }
        }

        /// <summary>
        /// Returns false if the token cannot be opened or the privilege name is unknown. The opened
        /// token handle is closed before returning.
        /// </summary>
        public static bool SetPrivilegeEnabled(string PrivilegeName, bool Enable)
        {
            IntPtr tokenHandle = IntPtr.Zero;
            NativeMethods.LUID luid = new NativeMethods.LUID();

            // If the token cannot be opened, there is no handle to close, so the method returns
            // straight away.
            if (!NativeMethods.OpenProcessToken(Process.GetCurrentProcess().Handle, NativeMethods.TOKEN_ADJUST_PRIVILEGES | NativeMethods.TOKEN_QUERY, ref tokenHandle))
                return false;

            if (!NativeMethods.LookupPrivilegeValue(null, PrivilegeName, ref luid))
            {
                NativeMethods.CloseHandle(tokenHandle);
                return false;
            }

            var tp = new NativeMethods.TOKEN_PRIVILEGES();
            tp.PrivilegeCount = 1;
            tp.Luid = luid;
            // An attribute of 0 disables the privilege rather than enabling it.
            tp.Attributes = Enable ? NativeMethods.SE_PRIVILEGE_ENABLED : 0;

            // Zero length and null pointers mean the previous state is not captured. The handle is
            // closed whatever the outcome, and the result of this call is returned.
            bool adjusted = NativeMethods.AdjustTokenPrivileges(tokenHandle, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
            NativeMethods.CloseHandle(tokenHandle);
            return adjusted;
        }

        /// <summary>
        /// Returns messages in profile order. A profile whose hive cannot be opened for writing
        /// adds no message, and exceptions escape after the finally block has unloaded any hive
        /// mounted for that profile.
        /// </summary>
        public static List<string> DeleteKeyForProfiles(IEnumerable<UserProfile> Profiles)
        {
            var results = new List<string>();

            foreach (var profile in Profiles)
            {
                // Set only after a successful RegLoadKey, so the finally block never unloads the
                // hive of a user who was already logged on.
                bool hiveLoadedHere = false;

                try
                {
                    // If user not currently loaded, manually load their hive
                    if (!profile.IsCurrentlyLoaded)
                    {
                        if (!File.Exists(profile.NtUserDat))
                        {
                            results.Add($"Skipping {profile} — NTUSER.DAT not found.");
                            // Continuing inside the try still runs the finally block, but
                            // hiveLoadedHere is still false, so nothing is unloaded.
                            continue;
                        }

                        // The hive is mounted under the SID itself, the same name the loaded check
                        // uses, so the OpenSubKey below handles both cases the same way.
                        int loadResult = NativeMethods.RegLoadKey(NativeMethods.HKEY_USERS, profile.SID, profile.NtUserDat);
                        if (loadResult != NativeMethods.ERROR_SUCCESS)
                        {
                            results.Add($"Failed to load hive for {profile}. Error: {loadResult}");
                            continue;
                        }

                        hiveLoadedHere = true;
                    }

                    // Open HKEY_USERS\<SID> and delete the subkey if it exists
                    using (RegistryKey userKey = Registry.Users.OpenSubKey(profile.SID, writable: true))
                    {
                        if (userKey != null)
                        {
                            bool exists = false;
                            // Existence is tested first so the message can tell "deleted" apart
                            // from "not found"; the delete call alone would be silent on a missing
                            // key.
                            using (RegistryKey test = userKey.OpenSubKey(KeyPath))
                                exists = (test != null);

                            if (exists)
                            {
                                userKey.DeleteSubKeyTree(KeyPath, throwOnMissingSubKey: false);
                                results.Add($"Repo Keys deleted for {profile}.");
                            }
                            else
                            {
                                results.Add($"Repo Keys not found for {profile}.");
                            }
                        }
                    }
                }
                finally
                {
                    // Unload hive if we loaded it manually
                    if (hiveLoadedHere)
                    {
                        
                        // Collecting and running finalizers first releases any registry handles
                        // still waiting to be finalized, because an open handle into the hive
                        // makes RegUnLoadKey fail.
                        GC.Collect();
                        GC.WaitForPendingFinalizers();

                        int unloadResult = NativeMethods.RegUnLoadKey(NativeMethods.HKEY_USERS, profile.SID);
                        // A failed unload is only reported, and the hive stays mounted under the
                        // SID.
                        if (unloadResult != NativeMethods.ERROR_SUCCESS)
                            results.Add($"RegUnLoadKey returned error code {unloadResult}.");
                    }
                }
            }

            return results;
        }
    }
}
