using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Networking;

namespace BelreRix;

/// <summary>
/// Streams the server's map tiles: the configured area is cut into grids of fixed-size cells, one grid per level
/// (a coarse one and a finer one). Each cell downloads separately with the version the player last got, its PNG
/// is cached under BepInEx/cache so the next session only needs the cells that changed, and cells near the
/// player are downloaded first.
/// </summary>
internal static class TileCache
{
	/// <summary>One zoom level: the world size of its cells and the pixel width a full cell is drawn at.</summary>
	internal sealed class Level
	{
		public readonly int Index;
		public readonly float CellWorldSize;
		public readonly int CellPixels;

		public Level(int index, float cellWorldSize, int cellPixels) => (Index, CellWorldSize, CellPixels) = (index, cellWorldSize, cellPixels);

		/// <summary>
		/// For example, 512/2048 = 0.25 at level 0 and 512/1024 = 0.5 at level 1.
		/// </summary>
		public float PixelsPerUnit => CellPixels / CellWorldSize;
	}

	/// <summary>One cell: its level, the world region it covers and its URL.</summary>
	internal sealed class Cell
	{
		public readonly string Key;
		public readonly Level Level;
		public readonly Rect WorldRect;
		public readonly string Url;

		public Cell(string key, Level level, Rect worldRect, string url) => (Key, Level, WorldRect, Url) = (key, level, worldRect, url);
	}

	/// <summary>The cell sizes the server's tile manifest is keyed by.</summary>
	internal static readonly Level[] Levels =
	{
		new(0, cellWorldSize: 2048f, cellPixels: 512),
		new(1, cellWorldSize: 1024f, cellPixels: 512),
	};

	/// <summary>Slivers narrower than this along the area's edge aren't worth a download of their own.</summary>
	private const float MinCellWorldSide = 10f;

	/// <summary>Lower bound for each request's timeout, in seconds.</summary>
	private const int MinTimeoutSeconds = 30;

	/// <summary>
	/// Tries per cell, including the first.
	/// </summary>
	private const int MaxAttempts = 4;

	/// <summary>Wait before a retry when the server gives no usable Retry-After.</summary>
	private const float DefaultRetryDelaySeconds = 2f;

	/// <summary>
	/// Minimum pixel width requested for a clipped edge cell.
	/// </summary>
	private const int MinTilePixelWidth = 64;

	/// <summary>TileCache's own logger so its lines get their own log prefix, separate from everything else the mod logs.</summary>
	private static readonly ManualLogSource logger = BepInEx.Logging.Logger.CreateLogSource(nameof(BelreRix));

	private static string snapshotUrl = "";
	private static string snapshotKey = "";
	private static int timeoutSeconds;

	/// <summary>The overview's current map version, to detect changed tiles and as the reference for when an absent
	/// tile's old copy is outdated.</summary>
	private static string overviewETag = "";

	/// <summary>The world area the cells are built over.</summary>
	private static float minX;
	private static float maxX;
	private static float minZ;
	private static float maxZ;

	/// <summary>Bumped whenever the configured area changes, so a running worker rebuilds its work list.</summary>
	private static int configVersion;

	/// <summary>Fires when any tile texture is added, replaced or removed so the viewer can rebuild its tile map.</summary>
	public static event Action TexturesChanged;

	private static readonly List<Cell> cells = new();
	private static readonly Dictionary<string, Cell> cellsByKey = new();

	/// <summary>Each cell's last download: the exact tile URL it was cached for (so a request whose URL changed is
	/// never answered with a stale 304), the tile's own version, the overview version it was last verified against,
	/// and the hash of what the server holds for it - or "-" when that's nothing.</summary>
	private static readonly Dictionary<string, Meta> metas = new();
	/// <summary>
	/// Cells confirmed with the server this session, for the mode without an overview version.
	/// </summary>
	private static readonly HashSet<string> refreshedThisSession = new();
	/// <summary>Cells the server refused with a 4xx - not retried until the plugin restarts.</summary>
	private static readonly HashSet<string> rejectedThisSession = new();

	private sealed class Meta
	{
		public string Url = "";
		public string TileETag = "";
		public string OverviewETag = "";
		public string ContentHash = "";

		public bool IsEmpty => ContentHash == EmptyHash;
	}

	/// <summary>For cells the server says are empty: not drawn, not retried.</summary>
	private const string EmptyHash = "-";

	// Decoded textures, loaded from disk as each becomes wanted, evicted when they pile up.
	private static readonly Dictionary<string, Texture2D> loaded = new();
	/// <summary>
	/// The frame each cell was last asked for, used by EvictIfNeeded.
	/// </summary>
	private static readonly Dictionary<string, int> lastUsedFrame = new();
	private static string cacheDirectory;

	/// <summary>The current or last pass's download totals.</summary>
	public static int SyncTotal { get; private set; }
	public static int SyncDone { get; private set; }

	/// <summary>True while the worker is running.</summary>
	public static bool IsSyncing => workerRunning;

	/// <summary>True while cached tiles are being read from disk.</summary>
	public static bool IsLoadingFromDisk => diskLoaderRunning;

	private static readonly Queue<string> diskLoadQueue = new();
	private static readonly HashSet<string> diskLoadPending = new();
	private static bool diskLoaderRunning;
	private static readonly HashSet<string> failedThisPass = new();
	private static readonly List<Cell> wanted = new();
	private static readonly HashSet<string> inFlight = new();
	private static bool workerRunning;
	private static bool forceQueued;

	/// <summary>This pass's counts for the finish message - cells it actually updated, those of the finest level
	/// vs the coarser ones.</summary>
	private static int updatedFine;
	private static int updatedCoarse;

	/// <summary>Downloads running at once.</summary>
	private const int MaxConcurrentFetches = 2;

	/// <summary>Failed downloads in a row after which the pass stops starting new ones; the next pass resumes.</summary>
	private const int MaxConsecutiveFailures = 8;
	private static int consecutiveFailures;
	private static bool pauseSync;

	/// <summary>Cloudflare Access is turning the player's requests away - retrying won't help.</summary>
	private static bool accessDenied;

	/// <summary>Starts a download toward the map version <paramref name="etag"/> for the area the viewer shows
	/// (<paramref name="width"/> x <paramref name="height"/> pixels from <paramref name="leftX"/>,
	/// <paramref name="topZ"/> at <paramref name="pixelsPerUnit"/>). Each request gets <paramref name="timeout"/>
	/// seconds, at least 30. Only cells that need it are fetched; a running worker picks the new area up and a
	/// forced request is queued behind it. <paramref name="force"/> runs a pass even when nothing seems stale.</summary>
	public static void EnsureSynced(string url, string key, int timeout, string etag, float leftX, float topZ, float pixelsPerUnit, int width, int height, bool force = false)
	{
		// Guards the divisions below against zero or negative scale and size.
		if (pixelsPerUnit <= 0 || width <= 0 || height <= 0) return;

		// The world area the viewer is showing.
		float worldLeft = leftX;
		// Width and height in pixels become world units. For example, 1024 pixels at 0.25 per unit
		// span 4096.
		float worldRight = leftX + width / pixelsPerUnit;
		float worldBottom = topZ - height / pixelsPerUnit;
		float worldTop = topZ;

		Configure(url, key, timeout, etag ?? "", worldLeft, worldRight, worldBottom, worldTop);

		// A pass is already running: a forced request runs another once it ends.
		if (workerRunning) { forceQueued |= force; return; }
		// Nothing to download: nothing new in view, no newer version on the server.
		if (!force && !cells.Any(NeedsFetch)) return;
		CartographySnapshotPlugin.CoroutineHost.StartCoroutine(Worker(fresh: force));
	}

	/// <summary>Takes the new settings; a new server URL switches cache folders and a new area rebuilds the cells.</summary>
	private static void Configure(string url, string key, int timeout, string etag, float newMinX, float newMaxX, float newMinZ, float newMaxZ)
	{
		// The key and map version can change for the same server and area, so take the new ones regardless.
		snapshotKey = key;
		timeoutSeconds = timeout;
		overviewETag = etag;

		// An unchanged URL and area keeps the built cells; floats are compared exactly.
		if (url == snapshotUrl && newMinX == minX && newMaxX == maxX && newMinZ == minZ && newMaxZ == maxZ) return;

		// A new server URL gets its own cache folder.
		if (url != snapshotUrl) SetCacheDirectory(url);

		snapshotUrl = url;

		minX = newMinX;
		maxX = newMaxX;
		minZ = newMinZ;
		maxZ = newMaxZ;
		// Bumped so a running worker rebuilds its list on its next loop.
		configVersion++;
		BuildCells();
	}

	private static void BuildCells()
	{
		cells.Clear();
		cellsByKey.Clear();

		// Every cell of every level that overlaps the configured area. Tiles at a fixed cell size line up
		// at every zoom level.
		string separator = snapshotUrl.Contains("?") ? "&" : "?";

		foreach (Level level in Levels)
		{
			float cellSize = level.CellWorldSize;

			// Indices run from floor(min/size) to ceil(max/size)-1. For example, x -3000..5000 at
			// 2048 gives -2..2. With maxX at exactly 4096, the -1 leaves out an empty cell 2.
			int firstX = Mathf.FloorToInt(minX / cellSize);
			int lastX = Mathf.CeilToInt(maxX / cellSize) - 1;
			int firstZ = Mathf.FloorToInt(minZ / cellSize);
			int lastZ = Mathf.CeilToInt(maxZ / cellSize) - 1;

			for (int ix = firstX; ix <= lastX; ix++)
				for (int iz = firstZ; iz <= lastZ; iz++)
				{
					// Clipped at the area's edge.
					float x0 = Mathf.Max(ix * cellSize, minX);
					float x1 = Mathf.Min((ix + 1) * cellSize, maxX);
					float z0 = Mathf.Max(iz * cellSize, minZ);
					float z1 = Mathf.Min((iz + 1) * cellSize, maxZ);

					// A sliver along the area's edge: too small to be worth a download on its own.
					if (x1 - x0 < MinCellWorldSide || z1 - z0 < MinCellWorldSide) continue;

					// The width follows the clipped share of the cell, with 64 as the minimum. For
					// example, a 904-wide clip at level 0 gives 512*904/2048 = 226 pixels.
					int widthPixels = Mathf.Max(MinTilePixelWidth, Mathf.RoundToInt(level.CellPixels * (x1 - x0) / cellSize));
					// The clipped bounds go into the URL, so when the configured area moves, an
					// edge cell keeps its key but gets a new URL. That URL mismatch with the
					// stored meta is what makes it download again.
					string url = snapshotUrl + separator +
					             "x0=" + F(x0) + "&z0=" + F(z1) + "&x1=" + F(x1) + "&z1=" + F(z0) +
					             "&w=" + widthPixels.ToString(CultureInfo.InvariantCulture);
					// The key is built from grid indices only, never from the clipped bounds. The
					// same cell keeps one key (and one cache file name) across areas.
					string key = CellKey(level.Index, ix, iz);
					// z0 is the NORTH (north-up) edge - it holds the higher Z - hence server z0=z1(top) z1=z0(bot).
					Cell cellInfo = new(key, level, new Rect(x0, z0, x1 - x0, z1 - z0), url);
					cells.Add(cellInfo);
					cellsByKey[key] = cellInfo;
				}
		}

		SnapshotViewer.LogDebug($"[MapTile] grid: {cells.Count} tiles over x {F(minX)}..{F(maxX)}, z {F(minZ)}..{F(maxZ)}.");
	}

	private static string CellKey(int level, int ix, int iz) => $"L{level}_{ix}_{iz}";

	/// <summary>The cells of one level covering a world-space rectangle (clipped to what was built; nothing outside).</summary>
	public static void CellsIntersecting(Level level, float x0, float x1, float z0, float z1, List<Cell> output)
	{
		output.Clear();

		float cellSize = level.CellWorldSize;
		int firstX = Mathf.FloorToInt(x0 / cellSize);
		// The last index uses floor, unlike BuildCells, so an x1 exactly on a cell boundary also
		// takes the next cell when it was built. Keys never built (slivers, outside the area) are
		// skipped.
		int lastX = Mathf.FloorToInt(x1 / cellSize);
		int firstZ = Mathf.FloorToInt(z0 / cellSize);
		int lastZ = Mathf.FloorToInt(z1 / cellSize);

		for (int ix = firstX; ix <= lastX; ix++)
			for (int iz = firstZ; iz <= lastZ; iz++)
				if (cellsByKey.TryGetValue(CellKey(level.Index, ix, iz), out Cell hit))
					output.Add(hit);
	}

	/// <summary>Cells of interest to the viewer, downloaded before everything else - the ones in the player's view now.</summary>
	public static void SetWanted(List<Cell> cellsInView)
	{
		wanted.Clear();
		wanted.AddRange(cellsInView);
	}

	/// <summary>
	/// The cell's texture, or null while it's still downloading or cached without one loaded (it loads in from
	/// disk, calling TexturesChanged - callers ask again then). Empty cells can't be asked about:
	/// <see cref="IsKnownEmpty" />.
	/// </summary>
	public static Texture2D GetTexture(Cell cell)
	{
		// Recorded even when there is no texture yet, so eviction sees the cell as in use.
		lastUsedFrame[cell.Key] = Time.frameCount;
		if (loaded.TryGetValue(cell.Key, out Texture2D texture)) return texture;

		// Only cached, non-empty cells load from disk. diskLoadPending.Add returning false keeps a
		// key from being queued twice.
		if (metas.TryGetValue(cell.Key, out Meta meta) && !meta.IsEmpty && diskLoadPending.Add(cell.Key))
		{
			diskLoadQueue.Enqueue(cell.Key);
			if (!diskLoaderRunning) CartographySnapshotPlugin.CoroutineHost.StartCoroutine(DiskLoader());
		}

		return null;
	}

	/// <summary>True when the server has told this player this cell holds nothing - the viewer leaves it empty.</summary>
	public static bool IsKnownEmpty(Cell cell) =>
		metas.TryGetValue(cell.Key, out Meta meta) && meta.IsEmpty && meta.Url == cell.Url;

	private static bool NeedsFetch(Cell cell)
	{
		// Already failed this pass or refused this session: not asked again.
		if (failedThisPass.Contains(cell.Key) || rejectedThisSession.Contains(cell.Url)) return false;

		// Nothing cached, or cached for a different request URL: fetch it.
		if (!metas.TryGetValue(cell.Key, out Meta meta) || meta.Url != cell.Url) return true;

		// What the server holds for this cell differs from the cached copy.
		if (manifest != null) return meta.ContentHash != ManifestHash(cell);

		// No manifest: compare overview versions; with no overview version, re-check each cached cell once per session.
		return overviewETag.Length > 0 ? meta.OverviewETag != overviewETag : !refreshedThisSession.Contains(cell.Key);
	}

	private static IEnumerator Worker(bool fresh)
	{
		workerRunning = true;
		failedThisPass.Clear();
		inFlight.Clear();
		consecutiveFailures = 0;
		pauseSync = false;
		accessDenied = false;
		// -1 never equals configVersion, so the first loop iteration always builds the work list.
		int seenConfigVersion = -1;
		List<Cell> ordered = new();
		int orderedIndex = 0;
		SyncDone = 0;

		// First the manifest: what every cell holds now, so changed and emptied cells are known up front.
		// fresh asks the server for the live overview.
		yield return LoadManifest(fresh);

		// The manifest request was already turned away by Access: the tiles would be too.
		pauseSync |= accessDenied;

		while (true)
		{
			// Layout changed (configured for a new area): rebuild the work list from scratch.
			if (seenConfigVersion != configVersion)
			{
				// Runs on every rebuild because a new area brings cells the manifest may list as
				// empty.
				ApplyManifest();
				seenConfigVersion = configVersion;
				Vector3 playerPos = Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero;
				// Coarse cells come first so the whole area gets a rough picture early. Within a
				// level, cells nearest the player come first, measured from the origin when there
				// is no local player.
				ordered = cells.Where(NeedsFetch)
					.OrderBy(c => c.Level.Index).ThenBy(c => (c.WorldRect.center - new Vector2(playerPos.x, playerPos.z)).sqrMagnitude)
					.ToList();
				orderedIndex = 0;
				// Downloads already done or running this pass stay in the total when the list is
				// rebuilt.
				SyncTotal = SyncDone + inFlight.Count + ordered.Count;
				logger.LogInfo($"Map tiles: {ordered.Count} of {cells.Count} need downloading.");
			}

			// Fill lanes with the cells the viewer wants first, then the rest in 'ordered'.
			Cell pick = null;
			if (!pauseSync && inFlight.Count < MaxConcurrentFetches)
			{
				// The wanted list may hold Cell objects from before the last BuildCells. Only the
				// instance currently in cellsByKey counts, since a stale one can carry an old URL.
				pick = wanted.FirstOrDefault(c => cellsByKey.TryGetValue(c.Key, out var live) && ReferenceEquals(live, c) &&
				                                  !inFlight.Contains(c.Key) && NeedsFetch(c));
				if (pick == null)
				{
					while (orderedIndex < ordered.Count && (inFlight.Contains(ordered[orderedIndex].Key) || !NeedsFetch(ordered[orderedIndex]))) orderedIndex++;
					pick = orderedIndex < ordered.Count ? ordered[orderedIndex] : null;
				}
			}

			if (pick != null)
			{
				inFlight.Add(pick.Key);
				CartographySnapshotPlugin.CoroutineHost.StartCoroutine(Lane(pick));
				// Loops again without yielding so both lanes can fill in the same frame. The loop
				// stops adding once inFlight reaches MaxConcurrentFetches.
				continue;
			}

			// Nothing to start right now: wait while downloads are out or cells are still queued.
			if (inFlight.Count > 0 || (!pauseSync && orderedIndex < ordered.Count))
			{
				yield return null;
				continue;
			}

			// This break is reached only once no download is in flight, because the wait above
			// holds the loop while lanes are out. A paused pass still lets its running downloads
			// finish.
			if (pauseSync) break;

			// Queue's done: finish, unless a wanted cell still needs fetching - the next round starts it.
			if (!wanted.Any(c => cellsByKey.TryGetValue(c.Key, out var live) && ReferenceEquals(live, c) && NeedsFetch(c))) break;
		}

		// Say once why the pass stopped.
		if (accessDenied)
			logger.LogWarning("Map tiles: Cloudflare Access turned the requests away - access token missing or wrong: check Access Client Id and Access Client Secret. Stopping until the next time a Cartography Table is used.");
		else if (pauseSync)
			logger.LogWarning($"Map tiles: {MaxConsecutiveFailures} downloads failed in a row - pausing until the next time a Cartography Table is used.");

		// A refused cell (4xx) is the server's word for it, not a network failure: it's reported on its own.
		int rejectedCells = cells.Count(c => rejectedThisSession.Contains(c.Url));
		if (!accessDenied)
			logger.LogInfo((failedThisPass.Count == 0 ? "Map tiles: all up to date." : $"Map tiles: done, but {failedThisPass.Count} couldn't be downloaded - they'll be retried the next time a Cartography Table is used.") +
			               (rejectedCells > 0 ? $" {rejectedCells} were refused by the server (see the [MapTile] lines with Verbose Tile Logging on)." : ""));

		// A player-started pass ends with one message: the finest cells updated if any, else the coarser ones.
		if (fresh)
		{
			int reloaded = updatedFine > 0 ? updatedFine : updatedCoarse;
			string reloadMessage = accessDenied ? "Map access token is missing or wrong (check the mod's config)." :
				failedThisPass.Count > 0 ? $"Map update incomplete: {failedThisPass.Count} areas couldn't be downloaded." :
				reloaded > 0 ? $"Map updated: {reloaded} {(reloaded == 1 ? "area" : "areas")}." : "Map up to date.";
			Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, reloadMessage);
		}

		// Cleared after every pass. Between passes, NeedsFetch (including EnsureSynced's check)
		// falls back to comparing overview versions.
		manifest = null;
		workerRunning = false;
		// Fires after workerRunning is cleared, so handlers see IsSyncing as false.
		TexturesChanged?.Invoke();

		// A forced pass queued behind this one reports this one's updates too: they came with the same refresh.
		if (fresh || !forceQueued)
		{
			updatedFine = 0;
			updatedCoarse = 0;
		}

		// A forced pass asked for while this one ran starts now.
		if (forceQueued)
		{
			forceQueued = false;
			// The queued pass runs as fresh, so it fetches the live overview and ends with a
			// player message.
			CartographySnapshotPlugin.CoroutineHost.StartCoroutine(Worker(fresh: true));
		}
	}

	private static void CountUpdated(Cell cell)
	{
		// The finest level is the last entry of Levels.
		if (cell.Level.Index == Levels.Length - 1) updatedFine++;
		else updatedCoarse++;
	}

	/// <summary>One of the worker's download lanes - <see cref="MaxConcurrentFetches" /> run at a time.</summary>
	private static IEnumerator Lane(Cell cell)
	{
		FetchOutcome outcome = FetchOutcome.Failed;
		yield return FetchCell(cell, result => outcome = result);

		inFlight.Remove(cell.Key);
		// Counted for every outcome, so SyncDone reaches SyncTotal even when cells fail.
		SyncDone++;

		switch (outcome)
		{
			case FetchOutcome.Updated:
				consecutiveFailures = 0;
				CountUpdated(cell);
				break;
			case FetchOutcome.Unchanged:
				consecutiveFailures = 0;
				break;
			// The server refused this URL (4xx): repeating it this session can't help.
			case FetchOutcome.Rejected:
				rejectedThisSession.Add(cell.Url);
				break;
			// Cloudflare Access's login page: not this cell's fault and not something another tile will fix - stop now.
			case FetchOutcome.AccessDenied:
				accessDenied = true;
				pauseSync = true;
				break;
			default:
				failedThisPass.Add(cell.Key);
				// A run of failures pauses the sync: the tunnel (or the player's connection) being down makes every
				// cell fail; the next pass resumes from here.
				if (++consecutiveFailures >= MaxConsecutiveFailures) pauseSync = true;
				break;
		}
	}

	/// <summary>
	/// Downloads one cell, retrying a throttled or unavailable answer (after its Retry-After) up to MaxAttempts times.
	/// </summary>
	private static IEnumerator FetchCell(Cell cell, Action<FetchOutcome> done)
	{
		for (int attempt = 1; attempt <= MaxAttempts; attempt++)
		{
			using UnityWebRequest request = UnityWebRequest.Get(cell.Url);
			request.timeout = Mathf.Max(timeoutSeconds, MinTimeoutSeconds);
			CartographySnapshotPlugin.PrepareSnapshotRequest(request, snapshotKey);

			// Validator: an unchanged answer skips the PNG. A request URL the old copy wasn't cut for gets no
			// validator at all - a 304 for the wrong cut would keep the stale PNG.
			if (metas.TryGetValue(cell.Key, out Meta oldMeta) && oldMeta.Url == cell.Url && oldMeta.TileETag.Length > 0)
				request.SetRequestHeader("If-None-Match", oldMeta.TileETag);

			float started = Time.realtimeSinceStartup;
			yield return request.SendWebRequest();
			float elapsed = Time.realtimeSinceStartup - started;

			long code = request.responseCode;
			SnapshotViewer.LogDebug($"[MapTile] {cell.Key} attempt {attempt}: {code} {request.result} in {elapsed:F1}s ({request.downloadHandler?.data?.Length ?? 0} bytes) {cell.Url}"
				+ (string.IsNullOrEmpty(request.error) ? "" : $" error=\"{request.error}\"")
				+ (code >= 400 ? $" body=\"{ShortBody(request)}\"" : ""));

			if (CartographySnapshotPlugin.IsAccessDenied(request))
			{
				done(FetchOutcome.AccessDenied);
				yield break;
			}

			// A 304 is only used when a validator was sent. A 304 without an old meta falls
			// through to the failure path below.
			if (code == 304 && oldMeta != null)
			{
				oldMeta.OverviewETag = overviewETag;
				// Without a manifest, ManifestHash is null and the stored hash stays as it was.
				oldMeta.ContentHash = ManifestHash(cell) ?? oldMeta.ContentHash;
				try { SaveMeta(cell.Key, oldMeta); }
				catch (Exception ex) { logger.LogWarning($"Couldn't update saved map tile {cell.Key}: {ex.Message}"); }
				// Marks the cell as checked, for the mode without an overview version where each
				// cell is re-checked once per session.
				refreshedThisSession.Add(cell.Key);
				done(FetchOutcome.Unchanged);
				yield break;
			}

			if (code == 200 && request.result == UnityWebRequest.Result.Success)
			{
				byte[] bytes = request.downloadHandler.data ?? Array.Empty<byte>();
				// A non-PNG body counts as a failure and adds to the consecutive-failure run.
				if (!Store(cell, bytes, request.GetResponseHeader("ETag") ?? "")) { done(FetchOutcome.Failed); yield break; }
				refreshedThisSession.Add(cell.Key);
				done(FetchOutcome.Updated);
				yield break;
			}

			// 4xx is the server refusing this cell: a retry gets the same answer, so stop here. 401, 408 and 429
			// go on to the handling below.
			if (code is >= 400 and < 500 and not 401 and not 408 and not 429)
			{
				done(FetchOutcome.Rejected);
				yield break;
			}

			// Out of attempts.
			if (attempt == MaxAttempts) break;

			// 429/503: back off for what the server asks (else the default), then try again.
			if (code is 429 or 503)
			{
				float delay = ParseRetryAfterSeconds(request.GetResponseHeader("Retry-After"));
				SnapshotViewer.LogDebug($"[MapTile] {cell.Key}: HTTP {code}, waiting {delay:F1}s.");
				yield return new WaitForSecondsRealtime(delay);
				continue;
			}

			// No answer at all: retried once, right away. Anything else leaves the cell for next time.
			if (code == 0 && attempt < 2) continue;
			break;
		}

		done(FetchOutcome.Failed);
	}

	/// <summary>Writes the downloaded PNG and its meta to the cache folder, and decodes it if the cell is shown or wanted.</summary>
	private static bool Store(Cell cell, byte[] bytes, string tileETag)
	{
		if (!IsPng(bytes)) { SnapshotViewer.LogDebug($"[MapTile] {cell.Key}: response wasn't a PNG."); return false; }

		// Without a manifest the hash is stored as "" rather than EmptyHash, so the cell is never
		// taken for empty.
		Meta meta = new() { Url = cell.Url, TileETag = tileETag, OverviewETag = overviewETag, ContentHash = ManifestHash(cell) ?? "" };

		try
		{
			if (cacheDirectory != null)
			{
				File.WriteAllBytes(Path.Combine(cacheDirectory, cell.Key + ".png"), bytes);
				SaveMeta(cell.Key, meta);
			}
		}
		catch (Exception ex) { logger.LogWarning($"Couldn't save map tile {cell.Key} to disk (it'll still be shown this session): {ex.Message}"); }
		// The in-memory meta is set even when the disk write failed, so this session still treats
		// the cell as downloaded.
		metas[cell.Key] = meta;

		// Only decode when it's wanted now or already loaded - otherwise it just sits on disk until it's needed.
		bool wantedNow = wanted.Any(c => c.Key == cell.Key);
		// An already loaded texture is always replaced, so an update becomes visible. Otherwise
		// the PNG waits on disk for GetTexture.
		if (loaded.TryGetValue(cell.Key, out Texture2D current) || wantedNow)
		{
			Texture2D texture = Decode(bytes);
			if (texture == null) { SnapshotViewer.LogDebug($"[MapTile] {cell.Key}: PNG couldn't be decoded."); return true; }

			loaded[cell.Key] = texture;
			TexturesChanged?.Invoke();
			if (current != null) UnityEngine.Object.Destroy(current);
			EvictIfNeeded();
		}

		return true;
	}

	/// <summary>
	/// Checks the length and the first four bytes of the PNG signature.
	/// </summary>
	private static bool IsPng(byte[] bytes) =>
		bytes.Length > 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47;

	/// <summary>Loads queued cells' PNGs from disk a couple per frame; a missing or unreadable one loses its meta
	/// so it downloads again.</summary>
	private static IEnumerator DiskLoader()
	{
		diskLoaderRunning = true;
		// Starts a frame later so GetTexture calls from the same frame join one queue.
		yield return null;

		const int diskLoadsPerFrame = 2;

		while (diskLoadQueue.Count > 0)
		{
			int loads = Mathf.Min(diskLoadsPerFrame, diskLoadQueue.Count);
			for (int i = 0; i < loads; i++)
			{
				string key = diskLoadQueue.Dequeue();
				diskLoadPending.Remove(key);
				// Skips a key that a download already decoded while it waited in the queue.
				if (loaded.ContainsKey(key) || cacheDirectory == null) continue;

				string path = Path.Combine(cacheDirectory, key + ".png");
				Texture2D texture = null;
				try { texture = File.Exists(path) ? Decode(File.ReadAllBytes(path)) : null; }
				catch (Exception ex) { logger.LogWarning($"Couldn't read saved map tile {key}: {ex.Message}"); }

				// The PNG's missing or unreadable: drop the index entry so it downloads again next time.
				if (texture == null) { metas.Remove(key); continue; }

				loaded[key] = texture;
				TexturesChanged?.Invoke();
				EvictIfNeeded();
			}

			yield return null;
		}

		diskLoaderRunning = false;
		TexturesChanged?.Invoke();
	}

	private const int maxLoadedTextures = 240;

	/// <summary>
	/// Bound to UnityEngine.ImageConversion.LoadImage by reflection, so a missing image module only stops tiles
	/// from being shown instead of the whole plugin from loading.
	/// </summary>
	private static readonly Func<Texture2D, byte[], bool> loadImage = BindLoadImage();

	private static Func<Texture2D, byte[], bool> BindLoadImage()
	{
		Type type = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule") ??
		            AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("UnityEngine.ImageConversion")).FirstOrDefault(t => t != null);
		MethodInfo method = type?.GetMethod("LoadImage", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Texture2D), typeof(byte[]) }, null);
		if (method == null)
		{
			logger.LogWarning("UnityEngine.ImageConversion.LoadImage not found - saved map tiles can't be shown.");
			return null;
		}
		return (Func<Texture2D, byte[], bool>)Delegate.CreateDelegate(typeof(Func<Texture2D, byte[], bool>), method);
	}

	/// <summary>
	/// Decodes a PNG to a texture. LoadImage replaces the Texture2D's contents altogether, so a small one with
	/// mipmaps is made first and filled.
	/// </summary>
	private static Texture2D Decode(byte[] bytes)
	{
		if (loadImage == null) return null;

		// The 2x2 size is replaced by LoadImage; the mipmap flag is kept.
		Texture2D texture = new(2, 2, TextureFormat.RGBA32, true);
		if (!loadImage(texture, bytes)) { UnityEngine.Object.Destroy(texture); return null; }

		// Clamped so edges don't wrap into each other; trilinear filtering over the mipmaps for zoomed-out views.
		texture.wrapMode = TextureWrapMode.Clamp;
		texture.filterMode = FilterMode.Trilinear;

		// Mipmaps built, then compressed to the GPU's block format when the size allows (multiples of 4),
		// then made non-readable to free the CPU copy.
		texture.Apply(makeNoLongerReadable: false);
		// Block compression works on 4x4 blocks, hence the size check.
		if (texture.width % 4 == 0 && texture.height % 4 == 0) texture.Compress(highQuality: false);
		texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
		return texture;
	}

	/// <summary>Removes the least recently drawn cells (oldest first), keeping everything that was on screen a couple of frames ago.</summary>
	private static void EvictIfNeeded()
	{
		if (loaded.Count <= maxLoadedTextures) return;

		const int recentFrame = 2;
		// Keeps anything drawn within the last two frames. At frame 1000 the cutoff is 998: a cell
		// used at 998 stays, one used at 997 can go.
		int cutoff = Time.frameCount - recentFrame;
		List<string> evictable = loaded.Keys.Where(k => !lastUsedFrame.TryGetValue(k, out int f) || f < cutoff)
			.OrderBy(k => lastUsedFrame.TryGetValue(k, out int f) ? f : 0).ToList();

		// When too few textures are evictable, the cache stays above maxLoadedTextures until a
		// later call.
		foreach (string key in evictable.Take(loaded.Count - maxLoadedTextures))
		{
			UnityEngine.Object.Destroy(loaded[key]);
			loaded.Remove(key);
		}
	}

	/// <summary>
	/// Switches to the cache folder for this server URL (named by a short hash of it) and reads the saved tiles' metas.
	/// </summary>
	private static void SetCacheDirectory(string url)
	{
		// Drop everything that belonged to the previous folder.
		foreach (Texture2D texture in loaded.Values) UnityEngine.Object.Destroy(texture);
		loaded.Clear();
		metas.Clear();
		refreshedThisSession.Clear();
		diskLoadQueue.Clear();
		diskLoadPending.Clear();

		string id;
		// The first 6 bytes of the MD5 give a 12-character hex folder name per server URL.
		using (MD5 md5 = MD5.Create()) id = string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(url)).Take(6).Select(b => b.ToString("x2")));

		cacheDirectory = Path.Combine(Paths.CachePath, nameof(BelreRix), id);
		try
		{
			Directory.CreateDirectory(cacheDirectory);
			foreach (string meta in Directory.GetFiles(cacheDirectory, "*.meta"))
			{
				string[] lines = File.ReadAllLines(meta); // url, tile etag, overview etag, content hash.
				string key = Path.GetFileNameWithoutExtension(meta);
				Meta downloaded = new()
				{
					Url = lines.Length > 0 ? lines[0] : "", TileETag = lines.Length > 1 ? lines[1] : "",
					OverviewETag = lines.Length > 2 ? lines[2] : "", ContentHash = lines.Length > 3 ? lines[3] : ""
				};
				// Non-empty cells need their PNG on disk to count as cached: a missing one re-downloads.
				if (lines.Length >= 3 && (downloaded.IsEmpty || File.Exists(Path.Combine(cacheDirectory, key + ".png"))))
					metas[key] = downloaded;
			}
			logger.LogInfo($"Map tile cache: {metas.Count} tiles saved in {cacheDirectory}.");
		}
		catch (Exception ex)
		{
			logger.LogWarning($"Couldn't use the map tile cache folder {cacheDirectory} - tiles won't be saved between sessions: {ex.Message}");
			// With no folder, tiles live only in memory and nothing is read from or written to
			// disk.
			cacheDirectory = null;
		}
	}

	private static void SaveMeta(string key, Meta meta)
	{
		if (cacheDirectory == null) return;
		// The line order must match what SetCacheDirectory reads back: url, tile etag, overview
		// etag, content hash.
		File.WriteAllLines(Path.Combine(cacheDirectory, key + ".meta"), new[] { meta.Url, meta.TileETag, meta.OverviewETag, meta.ContentHash });
	}

	/// <summary>Outcome of downloading one cell - <see cref="FetchOutcome.Rejected" /> is the server refusing the cell (a 4xx): not asked again this session, and not counted toward the consecutive-failure pause.</summary>
	private enum FetchOutcome { Updated, Unchanged, Rejected, AccessDenied, Failed }

	/// <summary>
	/// The server's tile manifest: content hash per cell key; a cell it doesn't list holds nothing.
	/// Null: no manifest, map versions are compared instead.
	/// </summary>
	private static Dictionary<string, string> manifest;

	/// <summary>
	/// What the manifest says the server holds for a cell: its hash, <see cref="EmptyHash" /> when it isn't listed,
	/// or null without a manifest.
	/// </summary>
	private static string ManifestHash(Cell cell)
	{
		if (manifest == null) return null;
		return manifest.TryGetValue(cell.Key, out string hash) ? hash : EmptyHash;
	}

	/// <summary>
	/// Downloads the server's tile manifest - see <see cref="ManifestHash" />. <paramref name="fresh"/> asks
	/// for the live overview instead of the saved copy.
	/// </summary>
	private static IEnumerator LoadManifest(bool fresh)
	{
		manifest = null;
		string separator = snapshotUrl.Contains("?") ? "&" : "?";
		string levelsParam = string.Join(",", Levels.Select(l => F(l.CellWorldSize)));
		// Passes the level cell sizes, for example "cells=2048,1024", so the manifest is keyed by
		// the same grids.
		string manifestUrl = snapshotUrl + separator + "manifest=1&cells=" + levelsParam + (fresh ? "&fresh=1" : "");

		using UnityWebRequest request = UnityWebRequest.Get(manifestUrl);
		request.timeout = Mathf.Max(timeoutSeconds, MinTimeoutSeconds);
		CartographySnapshotPlugin.PrepareSnapshotRequest(request, snapshotKey);

		yield return request.SendWebRequest();

		if (CartographySnapshotPlugin.IsAccessDenied(request))
		{
			accessDenied = true;
			yield break;
		}

		byte[] body = request.downloadHandler?.data ?? Array.Empty<byte>();

		// Only a successful 200 that isn't an image is a manifest.
		bool plainResponse = request.responseCode == 200 && request.result == UnityWebRequest.Result.Success && !IsPng(body);
		if (!plainResponse) { logger.LogInfo($"Map tiles: no tile manifest from the server (HTTP {request.responseCode}) - re-checking every tile whose map version is out of date."); yield break; }

		Dictionary<string, string> reported = new();
		foreach (string line in request.downloadHandler.text.Split('\n'))
		{
			string trimmed = line.Trim();
			if (trimmed.Length == 0 || trimmed.StartsWith("#")) continue;
			string[] parts = trimmed.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

			// Each line is "cellSize x z hash". The size must match a level's cell size.
			Level level = parts.Length == 4 && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float size) ? Levels.FirstOrDefault(l => Mathf.Approximately(l.CellWorldSize, size)) : null;
			if (level is null || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int cellX) || !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int cellZ))
			{
				// One unreadable line drops the whole manifest, and the pass falls back to
				// comparing map versions.
				logger.LogWarning($"Map tiles: couldn't read tile manifest line \"{trimmed}\" - ignoring the manifest.");
				manifest = null;
				yield break;
			}
			// A key listed twice keeps its last hash.
			reported[CellKey(level.Index, cellX, cellZ)] = parts[3];
		}

		manifest = reported;
		logger.LogInfo($"Map tiles: tile manifest lists {reported.Count} non-empty tiles.");
	}

	/// <summary>
	/// Brings the cached metas in line with the manifest before any download: cells it lists as empty are stored
	/// empty (their PNG deleted, their texture dropped), and cached cells whose hash still matches just take the
	/// current overview version.
	/// </summary>
	private static void ApplyManifest()
	{
		if (manifest == null) return;

		bool removedTextures = false;

		foreach (Cell cell in cells)
		{
			string hash = ManifestHash(cell);
			metas.TryGetValue(cell.Key, out Meta meta);

			if (hash == EmptyHash)
			{
				// The server holds nothing for this cell: store it as empty unless it already is for this URL and version.
				if (meta == null || !(meta.IsEmpty && meta.Url == cell.Url && meta.OverviewETag == overviewETag))
				{
					Meta emptied = new() { Url = cell.Url, OverviewETag = overviewETag, ContentHash = EmptyHash };
					metas[cell.Key] = emptied;
					try
					{
						SaveMeta(cell.Key, emptied);
						if (cacheDirectory != null) File.Delete(Path.Combine(cacheDirectory, cell.Key + ".png"));
					}
					catch (Exception ex) { logger.LogWarning($"Couldn't update saved map tile {cell.Key}: {ex.Message}"); }
					// Previously had content and just lost it - counted as an update.
					if (meta != null && !meta.IsEmpty) CountUpdated(cell);
					if (loaded.TryGetValue(cell.Key, out Texture2D gone)) { loaded.Remove(cell.Key); UnityEngine.Object.Destroy(gone); removedTextures = true; }
				}
			}
			else if (meta != null && !meta.IsEmpty && meta.Url == cell.Url && meta.ContentHash == hash && meta.OverviewETag != overviewETag)
			{
				// Same content as the server has now: just move the overview version up, no download.
				meta.OverviewETag = overviewETag;
				try { SaveMeta(cell.Key, meta); }
				catch (Exception ex) { logger.LogWarning($"Couldn't update saved map tile {cell.Key}: {ex.Message}"); }
			}
		}

		if (removedTextures) TexturesChanged?.Invoke();
	}

	/// <summary>First 200 characters of an error response's body - what a Cloudflare error page or an in-progress
	/// tunnel's reply actually said, for the log (the request's own Error only names the transport failure).</summary>
	private static string ShortBody(UnityWebRequest request)
	{
		string text = request.downloadHandler?.text ?? "";
		text = text.Replace('\n', ' ').Replace('\r', ' ');
		// Keeps the log line short: at most 200 characters plus "...".
		return text.Length <= 200 ? text : text.Substring(0, 200) + "...";
	}

	/// <summary>
	/// Only a positive number of seconds is read. Any other value, including the date form, waits
	/// DefaultRetryDelaySeconds.
	/// </summary>
	private static float ParseRetryAfterSeconds(string header) =>
		!string.IsNullOrEmpty(header) && float.TryParse(header, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds) && seconds > 0 ? seconds : DefaultRetryDelaySeconds;

	/// <summary>
	/// Invariant culture keeps '.' as the decimal point in URLs and log lines whatever the player's
	/// locale.
	/// </summary>
	private static string F(float value) => value.ToString(CultureInfo.InvariantCulture);
}
