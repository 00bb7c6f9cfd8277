// The rules and error paths the jobs rest on, run from the host example like the jobs' tests.
using System.Text.RegularExpressions;
using Xunit;

namespace BelreRix.Tests;

public class RuleTests
{
    [Fact]
    public void Read_DoesNothingInAWorldWithAMapWithAnItemInAWardDuringAWriteOrWithoutAUrl()
    {
        // Each test starts its own Service and a Game pointed at its Url, so requests counted or
        // answers changed in one test never reach another.
        using var service = new Service();
        using var game = new Game(service.Url);

        // Each inner array is played in order and must leave no overlay: a read with the map on, a
        // read with an argument, a read inside a ward, and a write on its own.
        foreach (string[] refused in new[] { new[] { "map on", "read", "map off" }, new[] { "read Raspberries" }, new[] { "ward on", "read", "ward off" }, new[] { "write" } })
        {
            foreach (string action in refused) game.Do(action);
            Assert.Contains("Overlay: none", game.Do("show"));
        }
        // A bare read with none of those conditions shows a Viewport, so the refusals above come
        // from the conditions and not from the service.
        game.Do("read");
        Assert.Contains("Viewport", game.Do("show"));

        game.Do("key E");
        // Blanking the Snapshot URL in the config file and reloading makes the next read refuse
        // for want of a URL.
        File.WriteAllText(game.Config, Regex.Replace(File.ReadAllText(game.Config), "Snapshot URL = .*", "Snapshot URL = "));
        game.Do("reload");
        game.Do("read");
        Assert.Contains("Overlay: none", game.Do("show"));
    }

    [Fact]
    public void ReadFailing_SaysWhyForEachAnswer()
    {
        using var service = new Service();
        using var game = new Game(service.Url);
        const string access = "Map access token is missing or wrong (check the mod's config).", notLoaded = "Could not load the map.";

        // Each pair sets how the service answers and the centre message the read must show; a 302
        // to the Access login counts as refused access, like a 403.
        foreach ((Func<System.Net.HttpListenerContext, bool> answer, string message) in new (Func<System.Net.HttpListenerContext, bool>, string)[]
                 {
                     (c => Service.Reply(c, 403), access),
                     (c => Service.Reply(c, 302, null, ("Location", "/cdn-cgi/access/login")), access),
                     (c => Service.Reply(c, 503, null, ("Retry-After", "30")), "The map hasn't finished rendering yet - try again shortly."),
                     (c => Service.Reply(c, 500), notLoaded),
                     (c => Service.Reply(c, 200, "<html>Sign in</html>"u8.ToArray()), notLoaded),
                 })
        {
            service.Odd = answer;
            Assert.Contains("Message (Center): " + message, game.Do("read"));
        }

        // Once the service is disposed nothing listens, so the read fails with a connection
        // message instead of a status-based one, and no overlay opens.
        service.Dispose();
        Assert.Contains("Message (Center): Could not reach the map server.", game.Do("read"));
        Assert.Contains("Overlay: none", game.Do("show"));
    }

    [Fact]
    public void PlayerMarker_NotDrawnWhenOffOrWithoutTheGeometryHeaders()
    {
        using var service = new Service();
        // Turning the marker off in the config is enough to keep it out of the drawn scene even
        // with a normal answer.
        using (var off = new Game(service.Url, "Show Player Marker = false"))
        {
            off.Do("read");
            Assert.DoesNotContain("PlayerMarker", off.Do("show"));
        }

        // A PNG's signature and header are all the overview needs here.
        byte[] png = Convert.FromHexString("89504E470D0A1A0A0000000D49484452000004000000040008020000000000000000");
        // Only the request with an empty query gets the bare image; with no geometry headers the
        // map is still drawn at its usual 1x rectangle but the marker is left out.
        service.Odd = context => context.Request.Url.Query == "" && Service.Reply(context, 200, png);
        using var game = new Game(service.Url);
        game.Do("read");
        string shown = game.Do("show");
        Assert.Contains("Map (490.2, 86.4, 939.6, 939.6) texture 1024x1024", shown);
        Assert.DoesNotContain("PlayerMarker", shown);
    }

    [Fact]
    public void Overlay_ZoomsFromOneToEightTimesAndNeverPansPastTheMapsEdges()
    {
        using var service = new Service();
        using var game = new Game(service.Url);
        game.Do("read");

        // Scrolling far past the limit stops at 8x, and the huge drag is clamped so the map's
        // corner sits on the viewport's corner instead of leaving a gap.
        game.Do("scroll 100");
        game.Do("drag 100000 -100000");
        // 8 x 939.6 wide, its left edge on the viewport's left (96), its top on the viewport's top (1026).
        Assert.Contains("Map (96, -6490.8, 7516.8, 7516.8)", game.Do("show"));

        game.Do("drag -100000 0");
        // Dragging the other way stops when the right edge reaches the viewport's right: -5692.8 +
        // 7516.8 = 1824, which with the left edge at 96 puts the 1x map's centre at (96 + 1824) /
        // 2 = 960.
        Assert.Contains("Map (-5692.8, -6490.8, 7516.8, 7516.8)", game.Do("show"));

        game.Do("scroll -100");
        // Zooming back to 1x restores the centred rectangle whatever the earlier pan.
        Assert.Contains("Map (490.2, 86.4, 939.6, 939.6)", game.Do("show"));
    }

    [Fact]
    public void Overlay_HoldsThePlayerAndTheMenuWhileOpenAndFreesThemAfter()
    {
        using var service = new Service();
        using var game = new Game(service.Url);
        game.Do("read");

        game.Do("scroll 3");
        game.Do("drag 40 20");
        // While the overlay is open, scroll and drag move only the map: the player has not turned,
        // attacked or zoomed.
        Assert.Contains("Player: 0 attacks, 0 blocks, turned (0, 0), camera zoom 0", game.Do("show"));

        // Escape closes the overlay without opening the game menu, and the cursor goes back to
        // locked and hidden.
        game.Do("key Escape");
        string closed = game.Do("show");
        Assert.Contains("Overlay: none", closed);
        Assert.Contains("Game menu: closed. Cursor: Locked, hidden", closed);

        game.Do("drag 40 20");
        game.Do("scroll 3");
        game.Do("key Escape");
        string played = game.Do("show");
        // With the overlay closed the same input reaches the player: the drag turns by (40, 20)
        // and counts as one attack, the scroll zooms the camera by 3, and Escape opens the menu.
        Assert.Contains("Player: 1 attacks, 0 blocks, turned (40, 20), camera zoom 3", played);
        Assert.Contains("Game menu: open.", played);
    }

    [Fact]
    public void Overlay_ClosesOnEAndBeyondTheAutoCloseDistance()
    {
        using var service = new Service();
        using var game = new Game(service.Url);
        game.Do("read");
        game.Do("key E");
        Assert.Contains("Overlay: none", game.Do("show"));

        game.Do("read");
        // Seven units from where the map was read is still inside the auto-close distance, while
        // two more make nine and close the overlay.
        game.Do("walk 7 0");
        Assert.Contains("Viewport", game.Do("show"));
        game.Do("walk 2 0");
        Assert.Contains("Overlay: none", game.Do("show"));
    }

    [Fact]
    public void TileErrors_NoAnswerIsRetriedOnceAndEightFailuresPauseThePass()
    {
        using var service = new Service();
        // The manifest is answered normally, then the service shuts down, so every tile request
        // that follows fails to connect.
        service.Odd = context =>
        {
            if (!context.Request.Url.Query.Contains("manifest")) return false;
            service.Map.Respond(context);
            service.Dispose(); // nothing answers the tiles
            return true;
        };
        using var game = new Game(service.Url, "Download Map Detail On Startup = true\n[2 - Debugging]\nVerbose Tile Logging = true");

        Assert.Contains("Map tiles: 8 downloads failed in a row - pausing", game.Startup);
        // Each cell logs a first and a second attempt and never a third, and the pass pauses after
        // eight failures in a row; the range allows eight or nine cells.
        int cells = Regex.Matches(game.Startup, @"attempt 1: 0 ConnectionError").Count;
        Assert.InRange(cells, 8, 9);
        Assert.Equal(cells, Regex.Matches(game.Startup, @"attempt 2: 0 ConnectionError").Count);
        Assert.DoesNotContain("attempt 3", game.Startup);
    }

    [Fact]
    public void TileErrors_AnAccessRefusalStopsThePass()
    {
        using var service = new Service();
        // Only tile requests carrying x0= are redirected to the Access login; the manifest still
        // loads.
        service.Odd = context => context.Request.Url.Query.Contains("x0=") && Service.Reply(context, 302, null, ("Location", "/cdn-cgi/access/login"));
        using var game = new Game(service.Url, "Download Map Detail On Startup = true");

        Assert.Contains("Map tiles: Cloudflare Access turned the requests away", game.Startup);
        // The pass stops after the first one or two refused tiles, and the refusal is remembered,
        // so a later write reports the access message at the top left.
        Assert.InRange(service.Tiles, 1, 2);
        Assert.Contains("Message (TopLeft): Map access token is missing or wrong (check the mod's config).", game.Do("write"));
    }

    [Fact]
    public void SharpZoom_KeepsCellsTheManifestDoesNotListEmptyAndUndrawn()
    {
        using var service = new Service();
        using var game = new Game(service.Url);
        game.Do("read");

        // The north-west corner at 8x: the corner cell lies outside the round world.
        game.Do("scroll 14");
        // At 8x the drag brings the north-west corner into view, where cell L1_-4_3 is not drawn
        // but L1_-3_3 is.
        game.Do("drag 100000 -100000");
        string shown = game.Do("show");

        Assert.Contains("L1_-3_3 (", shown);
        Assert.DoesNotContain("L1_-4_3", shown);
        // An unlisted cell gets a meta file whose last line is "-" and no image, and the count
        // shows only listed cells were downloaded.
        Assert.Equal("-", File.ReadLines(Path.Combine(game.Cache, "L1_-4_3.meta")).Last());
        Assert.False(File.Exists(Path.Combine(game.Cache, "L1_-4_3.png")));
        Assert.Equal(76, service.Tiles);
    }

    [Fact]
    public void SharpZoom_TheNextSessionDrawsFromDiskAndDownloadsOnlyChangedCells()
    {
        using var service = new Service();
        string folder = Directory.CreateTempSubdirectory("belrerix-game").FullName;
        try
        {
            // The first session fills the shared folder; the second service, built with a
            // different seed, changes some cells.
            using (new Game(service.Url, "Download Map Detail On Startup = true", folder)) { }
            int firstSession = service.Tiles;
            service.Map = new SnapshotService(seed: 2);

            using var game = new Game(service.Url, "Download Map Detail On Startup = true", folder);
            // The second session downloads just the cells it reports as needing it, at least one
            // and fewer than all of them.
            int changed = int.Parse(Regex.Match(game.Startup, @"Map tiles: (\d+) of 80 need downloading").Groups[1].Value);
            Assert.InRange(changed, 1, 75);
            Assert.Equal(changed, service.Tiles - firstSession);

            game.Do("read");
            game.Do("scroll 4");
            // Scrolling to 4 draws 24 cells at 512x512 with no new downloads, so they come from
            // the folder on disk.
            Assert.Equal(24, Regex.Matches(game.Do("show"), @"L1_\S+ \(.*\) texture 512x512").Count);
            Assert.Equal(firstSession + changed, service.Tiles);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void Write_RefreshesAtMostOnceInFiveSeconds()
    {
        using var service = new Service();
        using var game = new Game(service.Url);
        game.Do("read");

        // The first write asks for a fresh snapshot; a second write straight after adds no fresh=1
        // request.
        Assert.Contains("Message (TopLeft): Map up to date.", game.Do("write"));
        game.Do("write");
        Assert.Equal(1, service.Count(q => q.Contains("fresh=1")));

        // After five seconds the limit has passed and the next write refreshes again.
        game.Do("wait 5");
        game.Do("write");
        Assert.Equal(2, service.Count(q => q.Contains("fresh=1")));
    }
}
