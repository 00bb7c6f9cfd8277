using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace BelreRix
{
    // A client-side-only BepInEx mod: when a player reads a Cartography Table with the server's
    // "No Map" setting active (its default behavior intentionally does nothing in this mode), show a
    // snapshot image downloaded from a configured URL instead.
    //
    // Auth: sends an X-Snapshot-Key header (from this plugin's config) on every request when one
    // is configured, plus the Cloudflare Access service-token headers. Leave the key blank to send
    // no header.
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class CartographySnapshotPlugin : BaseUnityPlugin
    {
        private const string PluginGUID = "com.landenex.cartographysnapshot";
        private const string PluginName = "LandeNex Cartography Snapshot";
        private const string PluginVersion = "1.17.1";

        // Coroutines and the config drawer reach the plugin through the static instance set in
        // Awake().
        internal static ConfigEntry<string> snapshotUrl;
        internal static ConfigEntry<string> snapshotKey;
        internal static ConfigEntry<string> accessClientId;
        internal static ConfigEntry<string> accessClientSecret;
        internal static ConfigEntry<bool> onlyInNoMapMode;
        internal static ConfigEntry<int> requestTimeoutSeconds;
        internal static ConfigEntry<bool> showPlayerMarker;
        internal static ConfigEntry<bool> verboseTileLogging;
        internal static ConfigEntry<float> autoCloseDistance;
        internal static ConfigEntry<bool> downloadOnStartup;
        private static CartographySnapshotPlugin instance;

        /// <summary>
        /// Null until Awake has run.
        /// </summary>
        internal static MonoBehaviour CoroutineHost => instance;

        private void Awake()
        {
            instance = this;

            snapshotUrl = Config.Bind("1 - General", "Snapshot URL",
                "https://snapshot.example/valheim-snapshot.png",
                "URL to fetch a PNG from when a Cartography Table is read. Leave empty to disable this " +
                "plugin's behavior entirely.");
            snapshotKey = Config.Bind("1 - General", "Snapshot Key", "",
                "Shared secret sent as the X-Snapshot-Key request header. Get this from whoever runs the " +
                "snapshot service. If left empty, it's filled in on the next launch from the " +
                "snapshot-credentials.txt installed alongside the mod (the RalraDor package " +
                "includes one).");
            accessClientId = Config.Bind("1 - General", "Access Client Id", "",
                "Cloudflare Access service-token id, sent as the CF-Access-Client-Id header - the " +
                "snapshot service sits behind Cloudflare Access, which turns away requests without it. " +
                "Filled in from snapshot-credentials.txt like the Snapshot Key.");
            accessClientSecret = Config.Bind("1 - General", "Access Client Secret", "",
                "Cloudflare Access service-token secret, sent as the CF-Access-Client-Secret header. " +
                "Filled in from snapshot-credentials.txt like the Snapshot Key.");
            onlyInNoMapMode = Config.Bind("1 - General", "Only In No Map Mode", true,
                "If on, the snapshot only replaces the Cartography Table's (otherwise do-nothing) " +
                "behavior when the server's 'No Map' setting is active. If off, it always shows the " +
                "snapshot.");
            requestTimeoutSeconds = Config.Bind("1 - General", "Request Timeout Seconds", 15,
                "How long to wait for the snapshot image to download before giving up.");
            showPlayerMarker = Config.Bind("1 - General", "Show Player Marker", true,
                "If on, draws a dot on the snapshot at your current position, using the geometry " +
                "headers the snapshot service returns. If those headers are missing from a response, " +
                "no marker is drawn regardless of this setting.");
            verboseTileLogging = Config.Bind("2 - Debugging", "Verbose Tile Logging", false,
                "If on, logs detailed info about each map tile download to LogOutput.log (status, " +
                "timing, size, error text) - useful for diagnosing tile-loading issues. Off by " +
                "default to avoid log spam during normal play.");
            autoCloseDistance = Config.Bind("1 - General", "Auto-Close Distance", 10f,
                "If you walk more than this many meters from the Cartography Table while the " +
                "snapshot is open, it closes automatically - typical crafting-station behavior.");
            downloadOnStartup = Config.Bind("1 - General", "Download Map Detail On Startup", true,
                "If on, checks the map and starts downloading any missing or outdated sharp-zoom " +
                "tiles as soon as the game launches, in the background, so they're ready before you " +
                "reach a Cartography Table. If off, that only starts when a table is used.");
            Config.Bind("1 - General", "Reload Config From Disk", false,
                new ConfigDescription(
                    "Click to reload this plugin's settings from the .cfg file on disk immediately, " +
                    "without restarting Valheim - for after hand-editing Snapshot Key/URL.",
                    null,
                    new ConfigurationManagerAttributes { CustomDrawer = DrawReloadConfigButton }));

            // Must run after the Bind calls above, since it writes into those entries, and before
            // the startup refresh below sends them.
            ApplyBundledCredentials();

            Harmony harmony = new Harmony(PluginGUID);
            // Each class is patched on its own, so one hook that no longer matches the game
            // disables only that class and the rest still apply.
            foreach (Type patchClass in AccessTools.GetTypesFromAssembly(Assembly.GetExecutingAssembly()))
            {
                try
                {
                    harmony.CreateClassProcessor(patchClass).Patch();
                }
                catch (Exception e)
                {
                    Logger.LogWarning($"Couldn't apply patch {patchClass.Name} (a game update may have " +
                        $"changed what it hooks) - that part of the plugin is disabled: {e.Message}");
                }
            }
            Logger.LogInfo("Patched: " + string.Join(", ",
                harmony.GetPatchedMethods().Select(m => m.DeclaringType?.Name + "." + m.Name)));

            // The startup refresh is silent: its failures are only logged, never shown to the
            // player.
            if (downloadOnStartup.Value && !string.IsNullOrEmpty(snapshotUrl.Value))
            {
                StartCoroutine(SnapshotViewer.RefreshInBackground(snapshotUrl.Value, snapshotKey.Value,
                    requestTimeoutSeconds.Value, false));
            }
        }

        // Reads the credentials files installed next to the plugin DLL (snapshot-credentials.txt,
        // or the older snapshot-key.txt) and uses them to fill in any config entries that are
        // still empty. Values already set in the .cfg are left alone.
        private void ApplyBundledCredentials()
        {
            // If the directory is null, "" makes the file names below resolve against the working
            // directory.
            string modDir = Path.GetDirectoryName(Info.Location) ?? "";
            // One try covers both files, so an exception while reading the first one also skips
            // the second.
            try
            {
                string bundled = Path.Combine(modDir, "snapshot-credentials.txt");
                if (File.Exists(bundled))
                {
                    foreach (string line in File.ReadAllLines(bundled))
                    {
                        int split = line.IndexOf('=');
                        // split <= 0 drops lines with no '=' (-1) and lines whose name would be
                        // empty (0). A '#' line is skipped even if it holds '='. "Snapshot Key =
                        // x" gives name "Snapshot Key" and value "x", both trimmed.
                        if (split <= 0 || line.TrimStart().StartsWith("#")) continue;
                        string name = line.Substring(0, split).Trim();
                        string value = line.Substring(split + 1).Trim();
                        // Unknown names map to null, and FillIfEmpty ignores a null entry.
                        ConfigEntry<string> entry = name switch
                        {
                            "Snapshot Key" => snapshotKey,
                            "Access Client Id" => accessClientId,
                            "Access Client Secret" => accessClientSecret,
                            _ => null
                        };
                        FillIfEmpty(entry, value, "snapshot-credentials.txt");
                    }
                }

                // Read after snapshot-credentials.txt, and FillIfEmpty never overwrites, so when
                // both files carry a key the one from snapshot-credentials.txt wins.
                string bundledKey = Path.Combine(modDir, "snapshot-key.txt");
                if (File.Exists(bundledKey))
                {
                    FillIfEmpty(snapshotKey, File.ReadAllText(bundledKey).Trim(), "snapshot-key.txt");
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning($"Couldn't read the bundled credentials file: {e.Message}");
            }
        }

        private void FillIfEmpty(ConfigEntry<string> entry, string value, string source)
        {
            // A value already in the .cfg always wins. A blank value never fills anything, and
            // values are trimmed before they get here, so whitespace-only counts as blank.
            if (entry == null || value.Length == 0 || !string.IsNullOrEmpty(entry.Value)) return;
            entry.Value = value;
            Logger.LogInfo($"{entry.Definition.Key} was empty - filled it in from the {source} " +
                "installed with the mod.");
        }

        // Attaches this plugin's Cloudflare Access service-token headers (when configured) to a
        // snapshot-service request alongside the plugin's own Snapshot Key header.
        internal static void PrepareSnapshotRequest(UnityWebRequest request, string key)
        {
            // Redirects are disabled so a redirect answer is surfaced to the caller instead of
            // being followed.
            request.redirectLimit = 0;
            // A null or empty value sends no header; other values are trimmed first.
            SetHeaderIfPresent(request, "X-Snapshot-Key", key);
            SetHeaderIfPresent(request, "CF-Access-Client-Id", accessClientId.Value);
            SetHeaderIfPresent(request, "CF-Access-Client-Secret", accessClientSecret.Value);
        }

        private static void SetHeaderIfPresent(UnityWebRequest request, string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                request.SetRequestHeader(name, value.Trim());
            }
        }

        // A 403, a 300-series redirect (other than 304), or a redirect error from UnityWebRequest
        // all mean Cloudflare Access turned the request away.
        internal static bool IsAccessDenied(UnityWebRequest request)
        {
            // responseCode is 0 when no HTTP answer arrived; that is only reported as denied if
            // the error text mentions a redirect.
            long code = request.responseCode;
            if (code == 403)
            {
                return true;
            }
            // 304 is left out because it is the Not Modified answer to the If-None-Match request,
            // not a redirect. Example: 302 gives true, 304 gives false, 0 gives false.
            bool redirected = code >= 300 && code < 400 && code != 304;
            // error is null when nothing went wrong; the lifted comparison null >= 0 is false, so
            // a missing error never counts as a redirect error.
            bool redirectError = request.error?.IndexOf("redirect", StringComparison.OrdinalIgnoreCase) >= 0;
            return redirected || redirectError;
        }

        internal static string AccessDeniedMessage(UnityWebRequest request) =>
            $"Cloudflare Access turned the request away (HTTP {request.responseCode}) - access token " +
            "missing or wrong: check Access Client Id and Access Client Secret.";

        // The drawer is attached to a dummy config entry only so it has somewhere to hook into
        // ConfigurationManager.
        private static void DrawReloadConfigButton(ConfigEntryBase _)
        {
            if (GUILayout.Button("Reload now"))
            {
                // instance is set in Awake before this entry is bound, so the drawer always has
                // it.
                instance.Config.Reload();
                instance.Logger.LogInfo("Config reloaded from disk.");
            }
        }

        /// <summary>
        /// ConfigurationManager finds the drawer through this field's name, so the field must stay
        /// named CustomDrawer.
        /// </summary>
        private class ConfigurationManagerAttributes
        {
            public Action<ConfigEntryBase> CustomDrawer;
        }

        [HarmonyPatch(typeof(MapTable), "OnWrite")]
        private static class MapTable_OnWrite_TrackWriteInProgress
        {
            internal static bool isWriteInProgress = false;

            // Each completed write starts a forced background refresh, debounced so that
            // writes arriving close together only trigger one.
            private const float ForcedCheckDebounceSeconds = 5f;
            /// <summary>
            /// NegativeInfinity lets the first write always pass. The time is only updated when a
            /// refresh starts: writes at 10s, 13s and 16s start refreshes at 10s and 16s.
            /// </summary>
            private static float lastForcedCheckTime = float.NegativeInfinity;

            private static void Prefix()
            {
                isWriteInProgress = true;
            }

            private static void Postfix()
            {
                isWriteInProgress = false;

                // Same gating as the read patch, so writes never trigger downloads when a read
                // would show nothing.
                if (string.IsNullOrEmpty(snapshotUrl.Value) || (onlyInNoMapMode.Value && !Game.m_noMap))
                {
                    return;
                }

                // realtimeSinceStartup ignores time scale, so the debounce still works while game
                // time is paused or scaled.
                float now = Time.realtimeSinceStartup;
                if (now - lastForcedCheckTime < ForcedCheckDebounceSeconds)
                {
                    return;
                }
                lastForcedCheckTime = now;

                // forceTileCheck is true here, which also tells the player when the tiles couldn't
                // be checked.
                instance.StartCoroutine(SnapshotViewer.RefreshInBackground(snapshotUrl.Value, snapshotKey.Value,
                    requestTimeoutSeconds.Value, true));
            }
        }

        [HarmonyPatch(typeof(MapTable), "OnRead", new Type[] { typeof(Switch), typeof(Humanoid), typeof(ItemDrop.ItemData), typeof(bool) })]
        private static class MapTable_OnRead_ShowSnapshot
        {
            // item == null distinguishes "interacted with no Cartography Table item selected" from
            // a read that passes an actual item, which is left untouched.
            //
            // A snapshot-service request is only issued when the player is allowed to use this
            // table at all (PrivateArea.CheckAccess).
            private static void Postfix(MapTable __instance, ItemDrop.ItemData item)
            {
                if (item != null)
                {
                    return;
                }

                // Skip anything triggered while MapTable.OnWrite is running - see the matching
                // Prefix/Postfix above.
                if (MapTable_OnWrite_TrackWriteInProgress.isWriteInProgress)
                {
                    return;
                }

                if (string.IsNullOrEmpty(snapshotUrl.Value))
                {
                    return;
                }
                if (onlyInNoMapMode.Value && !Game.m_noMap)
                {
                    return;
                }
                if (!PrivateArea.CheckAccess(__instance.transform.position, 0f, true, false))
                {
                    return;
                }

                // The table position is captured now; the viewer closes once the player is farther
                // than autoCloseDistance from it.
                instance.StartCoroutine(SnapshotViewer.ShowSnapshot(snapshotUrl.Value, snapshotKey.Value,
                    requestTimeoutSeconds.Value, showPlayerMarker.Value, __instance.transform.position,
                    autoCloseDistance.Value));
            }
        }
    }
}
