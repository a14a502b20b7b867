/*
 * Records at startup which other plugins are loaded by looking up their GUIDs in BepInEx's
 * Chainloader.PluginInfos, and later answers questions about them by reading their live config
 * entries and, for one of them, a static member found through reflection. Detect must run first:
 * until it does every flag is false, so FixesPlusOn and SharedUpgradesHandlesLateJoin return false
 * and SharePermissionsWhoCanJoin returns null. Each query catches its own exceptions, logs them at
 * debug level and falls back to false or null.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;

namespace LateJoin.Core
{
    /// <summary>Detects other mods at startup. Only ever reads their config.</summary>
    internal static class Compat
    {
        /// <summary>
        /// Checked in array order by Detect; only the first GUID found is recorded.
        /// </summary>
        static readonly string[] LateJoinGuids =
        {
            "ricketywrecked.repo.latejoinplus", "zichen.latejoinnow", "repolatejoin.unified",
            "cn_xc.LateJoinSimple", "ozoka.latejoin", "chaos.holz.laterepo",
            "laterepo.fix.runtime", "jp.laterepo.introfix", "knightmike.latejoin",
            "com.repo.latejoinfixed", "rebateman.latejoin",
        };

        /// <summary>
        /// Null when none of LateJoinGuids is loaded, otherwise the first matching GUID.
        /// </summary>
        internal static string OtherLateJoinMod;
        internal static bool FixesPlus, SharePermissions, SharedUpgradesPlus, JoinPlayerAudit,
            RepoLib, RepoAdminMenu;

        /// <summary>
        /// Resolved once in Detect; at most one of the property and the field ends up set.
        /// </summary>
        static Type _spModConfig;
        static PropertyInfo _spWhoProp;
        static FieldInfo _spWhoField;

        internal static void Detect()
        {
            var infos = Chainloader.PluginInfos;
            foreach (var guid in LateJoinGuids)
                if (infos.ContainsKey(guid)) { OtherLateJoinMod = guid; break; }
            FixesPlus = infos.ContainsKey("ricketywrecked.repo.fixesplus");
            SharePermissions = infos.ContainsKey("RED.SharePermissions");
            SharedUpgradesPlus = infos.ContainsKey("Vippy.SharedUpgradesPlus");
            JoinPlayerAudit = infos.ContainsKey("veltafen.joinplayeraudit");
            RepoLib = infos.ContainsKey("REPOLib");
            RepoAdminMenu = infos.ContainsKey("proferabg.REPO.RepoAdminMenu");

            if (SharePermissions)
            {
                _spModConfig = AccessTools.TypeByName("SharePermissions.Core.ModConfig");
                _spWhoProp = _spModConfig?.GetProperty("WhoCanJoin",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                // The field is looked up only when no property of that name exists, so a property
                // wins if both are present.
                if (_spWhoProp == null)
                    _spWhoField = _spModConfig?.GetField("WhoCanJoin",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            }
        }

        internal static string Summary()
        {
            var found = new List<string>();
            if (FixesPlus) found.Add("Fixes+");
            if (SharePermissions) found.Add("SharePermissions");
            if (SharedUpgradesPlus) found.Add("SharedUpgradesPlus");
            if (JoinPlayerAudit) found.Add("JoinPlayerAudit");
            if (RepoLib) found.Add("REPOLib");
            if (RepoAdminMenu) found.Add("RepoAdminMenu");
            // OtherLateJoinMod is left out; an empty list gives "none" rather than an empty
            // string.
            return found.Count == 0 ? "none" : string.Join(", ", found);
        }

        /// <summary>Whether Fixes+ is installed and its fix is switched on in its config.</summary>
        internal static bool FixesPlusOn(string key)
        {
            if (!FixesPlus) return false;
            try
            {
                if (!Chainloader.PluginInfos.TryGetValue("ricketywrecked.repo.fixesplus", out var info) || info.Instance == null) return false;
                foreach (var kv in info.Instance.Config)
                {
                    // Only a bool entry in section Fixes whose key matches counts; the first such
                    // entry decides, and a missing or non-bool entry falls through to false.
                    if (kv.Key.Section == "Fixes" && kv.Key.Key == key && kv.Value.BoxedValue is bool b) return b;
                }
            }
            catch (Exception e) { Log.Debug("Fixes+ config read failed: " + e.Message); }
            return false;
        }

        /// <summary>Whether SharedUpgradesPlus is installed and has taken over late-join upgrade sync.</summary>
        internal static bool SharedUpgradesHandlesLateJoin()
        {
            if (!SharedUpgradesPlus) return false;
            try
            {
                if (!Chainloader.PluginInfos.TryGetValue("Vippy.SharedUpgradesPlus", out var info)
                    || info.Instance == null) return false;
                // Unlike FixesPlusOn, this matches the key LateJoinSync in any section and returns
                // the first bool entry found.
                foreach (var kv in info.Instance.Config)
                    if (kv.Key.Key == "LateJoinSync" && kv.Value.BoxedValue is bool b) return b;
            }
            catch (Exception e) { Log.Debug("SharedUpgradesPlus config read failed: " + e.Message); }
            return false;
        }

        /// <summary>SharePermissions' WhoCanJoin entry rendered as text, or null if unknown.
        /// Used by code that does not reference that assembly.</summary>
        internal static string SharePermissionsWhoCanJoin()
        {
            if (_spWhoProp == null && _spWhoField == null) return null;
            try
            {
                // Both members were looked up as static, so GetValue takes null as its target.
                object v = _spWhoProp != null ? _spWhoProp.GetValue(null) : _spWhoField.GetValue(null);
                // The member may hold a config entry or a plain value; an entry is unwrapped to
                // its BoxedValue first, so an enum setting comes back as its name through
                // ToString.
                if (v is ConfigEntryBase ce) v = ce.BoxedValue;
                return v?.ToString();
            }
            catch (Exception e) { Log.Debug("SharePermissions WhoCanJoin read failed: " + e.Message); return null; }
        }
    }
}
