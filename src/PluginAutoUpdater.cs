/*
 * Checks a feed for a newer build of the plug-in and puts it in place of the running DLL, to take
 * effect at the next start. The feed is any HTTP folder, named by FeedUrl in its own
 * FMActionLink.Updater.cfg (empty: no check). It holds <packageId>/latest.txt, whose first line is
 * the newest version, and the plug-in's DLL under its own file name. The check runs in the
 * background; a failure is one warning and the plug-in goes on.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace FMActionLink.Updater;

public static class PluginAutoUpdater
{
    /// <summary>Returns at once; the check runs on a background task.</summary>
    public static void Start(string packageId, string currentVersion, ManualLogSource log)
    {
        string dllPath = typeof(PluginAutoUpdater).Assembly.Location;
        Task.Run(() => CheckAsync(packageId, currentVersion, dllPath, log));
    }

    private static async Task CheckAsync(string packageId, string currentVersion, string dllPath, ManualLogSource log)
    {
        try
        {
            var config = new ConfigFile(Path.Combine(Paths.ConfigPath, "FMActionLink.Updater.cfg"), true);
            string feed = config.Bind("Updater", "FeedUrl", string.Empty,
                "Address of the update feed: an HTTP folder holding <package>/latest.txt and the plug-in DLL. " +
                "Empty: no update check.").Value.Trim().TrimEnd('/');
            if (feed.Length == 0)
            {
                log.LogInfo("[Updater] FeedUrl is empty in FMActionLink.Updater.cfg: no update check.");
                return;
            }

            using var http = new HttpClient();
            string latestText = await http.GetStringAsync($"{feed}/{packageId}/latest.txt");
            var latest = Version.Parse(latestText.Split('\n')[0].Trim());
            if (latest <= Version.Parse(currentVersion))
            {
                log.LogInfo($"[Updater] {packageId} {currentVersion} is up to date.");
                return;
            }

            byte[] build = await http.GetByteArrayAsync($"{feed}/{packageId}/{Path.GetFileName(dllPath)}");
            File.Move(dllPath, dllPath + ".old", true);
            File.WriteAllBytes(dllPath, build);
            log.LogInfo($"[Updater] {packageId} {latest} downloaded; it takes effect at the next start.");
        }
        catch (Exception ex)
        {
            log.LogWarning($"[Updater] update check failed: {ex.Message}");
        }
    }
}
