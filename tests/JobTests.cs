// One test for each job in shared/JOBS.md, run from the host example against the snapshot stand-in.
using Xunit;

namespace BelreRix.Tests;

public class JobTests
{
    private const string MapAtRest = "Map (490.2, 86.4, 939.6, 939.6) texture 1024x1024";

    [Fact]
    public void Load_WritesTheSettingsFillsTheCredentialsAppliesThePatchesAndDownloadsAtOnce()
    {
        // The folder is made here, not by Game, so the credentials file is in place before the
        // host starts; Game then leaves the folder alone and the finally block deletes it.
        using var service = new Service(new SnapshotService(key: "K"));
        string folder = Directory.CreateTempSubdirectory("belrerix-game").FullName;
        Directory.CreateDirectory(Path.Combine(folder, "BepInEx/plugins"));
        File.WriteAllText(Path.Combine(folder, "BepInEx/plugins/snapshot-credentials.txt"),
            "# bundled with the mod\nSnapshot Key = K\nAccess Client Id = bundled-id\nAccess Client Secret = bundled-secret\n");
        try
        {
            using var game = new Game(service.Url, "Access Client Id = mine\nDownload Map Detail On Startup = true", folder);

            string config = File.ReadAllText(game.Config);
            foreach (string setting in new[]
                     {
                         "Snapshot URL = " + service.Url, "Snapshot Key = K", "Access Client Id = mine", "Access Client Secret = bundled-secret",
                         "Only In No Map Mode = true", "Request Timeout Seconds = 15", "Show Player Marker = true", "Auto-Close Distance = 10",
                         "Download Map Detail On Startup = true", "Reload Config From Disk = false", "[2 - Debugging]", "Verbose Tile Logging = false",
                         "## How long to wait for the snapshot image to download before giving up.\n# Setting type: Int32\n# Default value: 15",
                     })
                Assert.Contains(setting, config);
            // The host's startup output must list every patched method, in this order.
            Assert.Contains("Patched: MapTable.OnWrite, MapTable.OnRead, Player.SetControls, Player.SetMouseLook, ZInput.GetMouseDelta, " +
                            "ZInput.GetMouseScrollWheel, Menu.Update, Menu.Show", game.Startup);
            Assert.Contains("Map tiles: all up to date.", game.Startup);
            Assert.Equal((1, 76), (service.Overviews, service.Tiles));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void Read_OpensTheOverlayWithTheMapItsFrameTheMarkerAndTheHint()
    {
        // Both the key and the Access pair must match, or the read would get a 401 or a 302
        // instead of the map.
        using var service = new Service(new SnapshotService(key: "K", accessId: "id", accessSecret: "secret"));
        using var game = new Game(service.Url, "Snapshot Key = K\nAccess Client Id = id\nAccess Client Secret = secret");

        game.Do("read");
        string shown = game.Do("show");

        // The viewport is inset 96 px on each side, so 1920 − 2 × 96 = 1728, and 86.4 px from the
        // bottom.
        Assert.Contains("Background (0, 0, 1920, 1080)", shown);
        Assert.Contains("Viewport (96, 86.4, 1728, 939.6)", shown);
        Assert.Contains(MapAtRest, shown);
        // Each strip is 5 px thick and sits inside the map's edges, for example 86.4 + 939.6 − 5 ≈
        // 1021. The marker uses the same scale of 939.6 px for 8192 units: its x is 490.2 + 5098 ×
        // 0.1147 − 8 ≈ 1066.9.
        foreach (string strip in new[] { "FrameTop (490.2, 1021, 939.6, 5)", "FrameBottom (490.2, 86.4, 939.6, 5)", "FrameLeft (490.2, 86.4, 5, 939.6)", "FrameRight (1424.8, 86.4, 5, 939.6)" })
            Assert.Contains(strip, shown);
        // The player stands at x 1002, z -2000 of a map from x -4096, z 4096 at 0.125 px a unit.
        Assert.Contains("PlayerMarkerBacking (1066.9, 318.8, 16, 16)", shown);
        Assert.Contains("Hint (0, 0, 1920, 64.8) \"Scroll: zoom", shown);
        // The player's Update locks and hides the cursor every frame, so a free, visible cursor
        // shows that the open overlay has taken it back.
        Assert.Contains("Cursor: None, visible", shown);

        game.Do("key E");
        game.Do("read");
        Assert.Contains(MapAtRest, game.Do("show"));
        // Reopening must start at rest again and reuse the overview already downloaded: the
        // service still counts a single overview request.
        Assert.Equal(1, service.Overviews);
    }

    [Fact]
    public void ReadFailing_TellsThePlayerWhy()
    {
        using var service = new Service(new SnapshotService(key: "K"));
        using var game = new Game(service.Url, "Snapshot Key = wrong");

        Assert.Contains("Message (Center): Map snapshot key is missing or wrong (check the mod's config).", game.Do("read"));
        // After the 401 no overlay is built at all.
        Assert.Contains("Overlay: none", game.Do("show"));
    }

    [Fact]
    public void Overlay_ZoomsPansResetsAndClosesOnAClick()
    {
        using var service = new Service();
        using var game = new Game(service.Url);
        game.Do("read");

        game.Do("scroll 2");
        game.Do("drag 50 -30");
        // Two notches double the size to 1879.2. The map stays centred on (960, 556.2), so x = 960
        // − 939.6 + 50 = 70.4 and y = 556.2 − 939.6 − 30 = −413.4.
        Assert.Contains("Map (70.4, -413.4, 1879.2, 1879.2)", game.Do("show"));

        game.Do("key R");
        Assert.Contains(MapAtRest, game.Do("show"));

        game.Do("click");
        string shown = game.Do("show");
        Assert.Contains("Overlay: none", shown);
        Assert.Contains("Player: 0 attacks", shown);
        // The click that closes the overlay must not reach the player as an attack, and the game's
        // cursor lock must be back.
        Assert.Contains("Cursor: Locked, hidden", shown);
    }

    [Fact]
    public void SharpZoom_DrawsTheCellsInViewAndSavesThem()
    {
        using var service = new Service();
        service.Odd = context =>
        {
            // Slow tiles: the pass outlasts the status line's refresh.
            if (context.Request.Url.Query.Contains("x0=")) Thread.Sleep(20);
            return false;
        };
        using var game = new Game(service.Url);

        Assert.Contains("Text: Downloading map detail: ", game.Do("read"));
        Assert.Contains("Text: Loading sharper view...", game.Do("scroll 4"));
        string shown = game.Do("show");

        // 704.7 px for a 2048-unit cell makes 2818.8 px for the whole map, three times its size at
        // rest. Cell (0, 0) starts at the viewport's centre, which is world x 0, z 0.
        Assert.Contains("L0_0_0 (960, 556.2, 704.7, 704.7) texture 512x512", shown);
        Assert.Contains("L1_0_0 (960, 556.2, 352.4, 352.4) texture 512x512", shown);
        Assert.True(File.Exists(Path.Combine(game.Cache, "L1_0_0.png")));
        // The meta's first line is the tile's URL. L1_0_0 is the 1024-unit cell east of x 0 and
        // north of z 0, with z0 as its north edge.
        Assert.Equal(service.Url + "?x0=0&z0=1024&x1=1024&z1=0&w=512", File.ReadLines(Path.Combine(game.Cache, "L1_0_0.meta")).First());
    }

    [Fact]
    public void TileErrors_RefusedOnceRetriedAfterRetryAfterAndFailedOtherwise()
    {
        // Each prefix picks out one tile by its west and north edges.
        const string refused = "x0=0&z0=1024&", throttled = "x0=1024&z0=1024&", notPng = "x0=2048&z0=1024&";
        var throttledAt = new List<DateTime>();
        using var service = new Service();
        service.Odd = context =>
        {
            string query = context.Request.Url.Query;
            if (query.Contains(throttled)) lock (throttledAt) throttledAt.Add(DateTime.UtcNow);
            return query.Contains(refused) ? Service.Reply(context, 404)
                : query.Contains(throttled) && throttledAt.Count == 1 ? Service.Reply(context, 429, null, ("Retry-After", "1"))
                : query.Contains(notPng) && Service.Reply(context, 200, "not a picture"u8.ToArray());
        };
        using var game = new Game(service.Url, "Download Map Detail On Startup = true");
        // Two seconds leave time for the 1-second Retry-After and the second attempt.
        game.Do("wait 2");

        Assert.Contains("Map update incomplete: 1 areas couldn't be downloaded.", game.Do("write"));
        Assert.Equal(1, service.Count(q => q.Contains(refused)));
        Assert.Equal(2, throttledAt.Count);
        // The margin below a full second allows for timer slack.
        Assert.True(throttledAt[1] - throttledAt[0] >= TimeSpan.FromSeconds(0.95));
        Assert.True(service.Count(q => q.Contains(notPng)) > 1);
    }

    [Fact]
    public void Write_RefreshesTheMapAndRebuildsTheOpenOverlay()
    {
        using var service = new Service();
        using var game = new Game(service.Url);
        game.Do("read");

        // A new seed changes the islands, so the hashes in the manifest and the ETags change too.
        service.Map = new SnapshotService(seed: 2);
        string written = game.Do("write");

        Assert.Contains("Message (Center): Map updated.", written);
        Assert.Matches(@"Message \(TopLeft\): Map updated: \d+ areas\.", written);
        Assert.Contains(MapAtRest, game.Do("show"));

        // Tile metas that can't be written: the next refreshes still finish, with the manifest and without it (304s).
        foreach (string meta in Directory.GetFiles(game.Cache, "*.meta")) { File.Delete(meta); Directory.CreateDirectory(meta); }
        foreach (int seed in new[] { 3, 4 })
        {
            service.Map = new SnapshotService(seed: seed);
            game.Do("wait 5");
            Assert.Matches(@"Message \(TopLeft\): Map updated: \d+ areas\.", game.Do("write"));
            // This is set only after the first pass, so the seed-4 refresh runs without a
            // manifest.
            service.Odd = context => context.Request.Url.Query.Contains("manifest=1") && Service.Reply(context, 404);
        }
    }

    [Fact]
    public void Reload_TakesUpAHandEditedKey()
    {
        using var service = new Service(new SnapshotService(key: "K"));
        using var game = new Game(service.Url, "Snapshot Key = wrong");
        Assert.Contains("Map snapshot key is missing or wrong", game.Do("read"));

        File.WriteAllText(game.Config, File.ReadAllText(game.Config).Replace("Snapshot Key = wrong", "Snapshot Key = K"));
        // The reload action clicks "Reload now" in the setting's custom drawer, which rereads the
        // file that was edited by hand.
        Assert.Contains("Config reloaded from disk.", game.Do("reload"));

        game.Do("read");
        Assert.Contains(MapAtRest, game.Do("show"));
    }

    [Fact]
    public void VerboseTileLogging_LogsTheGridAndEachDownloadOnlyWhenOn()
    {
        using var service = new Service();
        using (var quiet = new Game(service.Url, "Download Map Detail On Startup = true"))
            Assert.DoesNotContain("[MapTile]", quiet.Startup);

        using var verbose = new Game(service.Url, "Download Map Detail On Startup = true\n[2 - Debugging]\nVerbose Tile Logging = true");
        // 80 counts every cell of the square, 16 + 64, corners included, unlike the 76 downloaded.
        Assert.Contains("[MapTile] grid: 80 tiles over x -4096..4096, z -4096..4096.", verbose.Startup);
        Assert.Matches(@"\[MapTile\] L1_0_0 attempt 1: 200 Success in [\d.]+s \(\d+ bytes\)", verbose.Startup);
    }
}
