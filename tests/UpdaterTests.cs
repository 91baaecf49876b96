/*
 * The updater, started by the plug-in as the chainloader loads it from a temporary plugins
 * folder, against a feed served by an HttpListener on 127.0.0.1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace PitchHUD.Tests;

public class UpdaterTests
{
    /// <summary>
    /// There are three cases: a newer version on the feed, the same version as the plug-in, and no
    /// latest.txt at all, which the server answers with 404 and the updater logs as a failed check.
    /// </summary>
    [Theory]
    [InlineData("1.3.0\n", "takes effect at the next start", true)]
    [InlineData("1.2.6\n", "is up to date", false)]
    [InlineData(null, "[Warning:PitchHUD Legacy] [Updater] update check failed", false)]
    public void ANewerVersionReplacesThePluginAndKeepsTheOldOne(string? latest, string logged, bool replaced)
    {
        // The DLL is always served, so only latest.txt decides whether the updater downloads it.
        var feed = new Dictionary<string, byte[]> { ["/PitchHUD.FM27/PitchHUD.dll"] = Encoding.UTF8.GetBytes("new build") };
        if (latest != null)
        {
            feed["/PitchHUD.FM27/latest.txt"] = Encoding.UTF8.GetBytes(latest);
        }
        using var server = Serve(feed, out string url);
        using var game = new Game();
        // The feed URL is written into the updater's own config file before Start, so the check
        // goes to the local server.
        File.WriteAllText(Path.Combine(game.Root, "config", "FMActionLink.Updater.cfg"), $"[Updater]\nFeedUrl = {url}\n");
        // The plug-in's bytes are captured before Start so they can be compared with the result
        // and with the .old backup.
        byte[] plugin = File.ReadAllBytes(game.PluginCopy);
        game.Start();
        game.RunUntil(() => game.Log.Contains(logged));

        // A replacement puts the served DLL in the plug-in's place and keeps the previous bytes in
        // a .old file. Otherwise the plug-in is untouched and no .old file exists.
        Assert.Equal(replaced ? feed["/PitchHUD.FM27/PitchHUD.dll"] : plugin, File.ReadAllBytes(game.PluginCopy));
        Assert.Equal(replaced, File.Exists(game.PluginCopy + ".old"));
        if (replaced)
        {
            Assert.Equal(plugin, File.ReadAllBytes(game.PluginCopy + ".old"));
        }
    }

    /// <summary>
    /// Each dictionary entry is served by its request path, and any other path gets 404. The caller
    /// disposes the returned listener to stop it.
    /// </summary>
    private static HttpListener Serve(Dictionary<string, byte[]> files, out string url)
    {
        // Binding port 0 lets the OS pick a free port. The port is then released and reused in the
        // HttpListener prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        Task.Run(async () =>
        {
            // The loop runs on a background task until the listener stops. Close ends each
            // response so that the client receives it.
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                if (files.TryGetValue(context.Request.Url!.AbsolutePath, out byte[]? body))
                {
                    await context.Response.OutputStream.WriteAsync(body);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        });
        return listener;
    }
}
