using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using TMPro;

namespace BelreRix;

internal static class SnapshotViewer
{
    private static readonly BepInEx.Logging.ManualLogSource logger = BepInEx.Logging.Logger.CreateLogSource("BelreRix");

    private static GameObject? overlay;
    private static bool isFetching;

    private static CursorLockMode previousCursorLockState;
    private static bool previousCursorVisible;

    private static string? displayedUrl;
    private static bool displayedShowPlayerMarker;
    private static Vector3 displayedTablePosition;
    private static float displayedAutoCloseDistance;

    private static string? cachedUrl;
    private static string? cachedETag;
    private static Texture2D? cachedTexture;
    private static bool cachedHasGeometry;
    private static float cachedPixelsPerUnit;
    private static float cachedLeftX;
    private static float cachedTopZ;
    private static TMP_FontAsset? cachedFontAsset;

    private static bool blockUntilMouseReleased;
    private static int escapeCloseFrame = -1;

    /// <summary>
    /// Captures the cached geometry at display time, so later cache updates don't move the open
    /// view's tiles until it is rebuilt.
    /// </summary>
    private readonly struct SnapshotContext
    {
        public readonly string Url;
        public readonly string Key;
        public readonly int TimeoutSeconds;
        public readonly bool HasGeometry;
        public readonly float PixelsPerUnit;
        public readonly float LeftX;
        public readonly float TopZ;
        public readonly Vector3 TablePosition;
        public readonly float AutoCloseDistance;

        public SnapshotContext(string url, string key, int timeoutSeconds, bool hasGeometry, float pixelsPerUnit, float leftX, float topZ, Vector3 tablePosition, float autoCloseDistance)
        {
            Url = url;
            Key = key;
            TimeoutSeconds = timeoutSeconds;
            HasGeometry = hasGeometry;
            PixelsPerUnit = pixelsPerUnit;
            LeftX = leftX;
            TopZ = topZ;
            TablePosition = tablePosition;
            AutoCloseDistance = autoCloseDistance;
        }
    }

    public static IEnumerator ShowSnapshot(string url, string key, int timeoutSeconds, bool showPlayerMarker, Vector3 tablePosition, float autoCloseDistance)
    {
        // Only one overlay at a time; reading again while it is open does nothing.
        if (overlay != null) yield break;

        // Fetched only when nothing is cached for this URL; otherwise the cached image shows at
        // once, without revalidation here.
        if (cachedTexture == null || cachedUrl != url)
        {
            yield return FetchAndCache(url, key, timeoutSeconds, silent: false);
        }

        // Checked again after the yield: an overlay may have opened meanwhile, or the fetch may
        // have failed or been skipped because another was running, which leaves no image for this
        // URL.
        if (overlay == null && cachedTexture != null && cachedUrl == url)
        {
            Vector2? playerMarkerFraction = showPlayerMarker ? TryGetCachedPlayerMarkerFraction(cachedTexture) : null;
            var context = new SnapshotContext(url, key, timeoutSeconds, cachedHasGeometry, cachedPixelsPerUnit, cachedLeftX, cachedTopZ, tablePosition, autoCloseDistance);
            Display(cachedTexture, playerMarkerFraction, context, showPlayerMarker);
        }

        if (cachedUrl == url)
        {
            SyncTiles(key, timeoutSeconds, force: false);
        }
    }

    internal static void LogDebug(string message)
    {
        if (CartographySnapshotPlugin.verboseTileLogging.Value) logger.LogInfo(message);
    }

    // `force` toggles the map-cell refresh on.
    private static void SyncTiles(string key, int timeoutSeconds, bool force = false)
    {
        // Tiles need the geometry headers; without them there is no world-to-pixel mapping, so
        // nothing is synced.
        if (cachedTexture != null && cachedHasGeometry && cachedUrl != null)
        {
            TileCache.EnsureSynced(cachedUrl, key, timeoutSeconds, cachedETag,
                cachedLeftX, cachedTopZ, cachedPixelsPerUnit, cachedTexture.width, cachedTexture.height, force);
        }
        else if (force)
        {
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "Couldn't check the map right now.", 0, null);
        }
    }

    public static IEnumerator RefreshInBackground(string url, string key, int timeoutSeconds, bool forceTileCheck = false)
    {
        yield return FetchAndCache(url, key, timeoutSeconds, silent: true);

        if (!forceTileCheck) yield break;

        // Also true when this fetch failed but an earlier one for the same URL succeeded; tiles
        // are then synced against that earlier overview.
        if (cachedUrl == url)
        {
            SyncTiles(key, timeoutSeconds, force: true);
        }
        else
        {
            // Only reachable if the fetch didn't produce a usable result.
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "Couldn't check the map right now.", 0, null);
        }
    }

    private static IEnumerator FetchAndCache(string url, string key, int timeoutSeconds, bool silent)
    {
        // Only one fetch runs at a time. A second caller returns at once without waiting, so every
        // caller must re-check the cache after yielding.
        if (isFetching) yield break;
        isFetching = true;

        using var request = UnityWebRequestTexture.GetTexture(url);
        request.timeout = timeoutSeconds;
        CartographySnapshotPlugin.PrepareSnapshotRequest(request, key);
        // The ETag is only sent for the same URL, so a 304 can only refer to the cached image; the
        // 304 case still checks this.
        if (url == cachedUrl && !string.IsNullOrEmpty(cachedETag))
        {
            request.SetRequestHeader("If-None-Match", cachedETag);
        }

        yield return request.SendWebRequest();
        // Cleared straight after the send completes, before any early exit below, so a failed
        // fetch never blocks later ones.
        isFetching = false;

        if (CartographySnapshotPlugin.IsAccessDenied(request))
        {
            ReportFetchProblem(silent, CartographySnapshotPlugin.AccessDeniedMessage(request), "Map access token is missing or wrong (check the mod's config).");
            yield break;
        }

        // 0 means no HTTP answer at all, such as a failed connection or a timeout.
        if (request.responseCode == 0)
        {
            ReportFetchProblem(silent, $"Failed to reach {url}: {request.error}", "Could not reach the map server.");
            yield break;
        }

        switch (request.responseCode)
        {
            case 200:
                // A 200 whose body can't be decoded as a texture leaves result other than Success.
                if (request.result != UnityWebRequest.Result.Success)
                {
                    ReportFetchProblem(silent, $"Snapshot request to {url} returned 200 but the response body wasn't a usable image ({request.result}).", "Could not load the map.");
                    yield break;
                }

                var texture = DownloadHandlerTexture.GetContent(request);
                float pixelsPerUnit = 0f, leftX = 0f, topZ = 0f;
                // All three headers must parse and pixelsPerUnit must be positive; that keeps the
                // width / pixelsPerUnit divisions later from dividing by zero. Without geometry
                // there is no marker and no tile sync.
                bool hasGeometry = TryGetFloatHeader(request, "X-Snapshot-Pixels-Per-Unit", out pixelsPerUnit)
                    && TryGetFloatHeader(request, "X-Snapshot-Left-X", out leftX)
                    && TryGetFloatHeader(request, "X-Snapshot-Top-Z", out topZ)
                    && pixelsPerUnit > 0f;

                // Release the previous texture unless it is the one just downloaded.
                if (cachedTexture != null && cachedTexture != texture)
                {
                    // Destroy takes effect at end of frame, and an open overlay still showing the
                    // old texture is rebuilt just below.
                    UnityEngine.Object.Destroy(cachedTexture);
                }

                cachedUrl = url;
                // Null when the server sends no ETag; the next request then carries no
                // If-None-Match.
                cachedETag = request.GetResponseHeader("ETag");
                cachedTexture = texture;
                cachedHasGeometry = hasGeometry;
                cachedPixelsPerUnit = pixelsPerUnit;
                cachedLeftX = leftX;
                cachedTopZ = topZ;

                // Must come after the cache fields are set, because the rebuild reads them.
                RefreshDisplayedOverlayIfShowing(url, key, timeoutSeconds);

                // Sync the detail tiles against the refreshed overview.
                SyncTiles(key, timeoutSeconds, force: false);
                break;

            case 304:
                if (cachedTexture == null || url != cachedUrl)
                {
                    ReportFetchProblem(silent, "Snapshot server returned 304 but we have no cached image for this URL.", "Could not load the map.");
                    yield break;
                }
                logger.LogInfo("Snapshot unchanged since last check (304).");

                // The overview is unchanged, but individual cells may still
                // have changed - check those too.
                SyncTiles(key, timeoutSeconds, force: false);
                break;

            case 401:
                ReportFetchProblem(silent, "Snapshot request returned 401 - Snapshot Key is missing or wrong.", "Map snapshot key is missing or wrong (check the mod's config).");
                break;

            // Not retried automatically; Retry-After is only logged.
            case 503:
                string? retryAfter = request.GetResponseHeader("Retry-After");
                logger.LogInfo($"Snapshot not ready yet (503), Retry-After: {retryAfter ?? "none"}.");
                if (!silent) Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "The map hasn't finished rendering yet - try again shortly.");
                break;

            default:
                ReportFetchProblem(silent, $"Snapshot request to {url} returned HTTP {request.responseCode}.", "Could not load the map.");
                break;
        }
    }

    private static void ReportFetchProblem(bool silent, string logMessage, string playerMessage)
    {
        // Background refreshes log at info level and never message the player.
        if (silent)
        {
            logger.LogInfo($"Background refresh: {logMessage}");
            return;
        }

        logger.LogWarning(logMessage);
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, playerMessage);
    }

    private static void RefreshDisplayedOverlayIfShowing(string url, string key, int timeoutSeconds)
    {
        // Only rebuilds when the open overlay shows this same URL.
        if (overlay == null || displayedUrl != url || cachedTexture == null) return;

        // Copied before Close so the rebuilt view keeps the same marker setting, table position
        // and close distance.
        bool showPlayerMarker = displayedShowPlayerMarker;
        var tablePosition = displayedTablePosition;
        float autoCloseDistance = displayedAutoCloseDistance;

        // Rebuild so the new texture and its (possibly changed) framing
        // are both applied, rather than swapping the texture in place.
        Close();
        Vector2? playerMarkerFraction = showPlayerMarker ? TryGetCachedPlayerMarkerFraction(cachedTexture) : null;
        var context = new SnapshotContext(url, key, timeoutSeconds, cachedHasGeometry, cachedPixelsPerUnit, cachedLeftX, cachedTopZ, tablePosition, autoCloseDistance);
        Display(cachedTexture, playerMarkerFraction, context, showPlayerMarker);
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Map updated.");
    }

    // Computed arithmetically from the framing metadata that comes with
    // every snapshot.
    private static Vector2? ComputeMarkerFraction(float pixelsPerUnit, float leftX, float topZ, Texture2D texture)
    {
        var player = Player.m_localPlayer;
        if (player == null) return null;

        var pos = player.transform.position;
        // World z grows toward the top of the image, so rows count down from topZ. Example: leftX
        // -1000, topZ 1000, 0.5 px/unit, player at (0, 0) gives px 500 and py 500; on a 1000x1000
        // texture that is (0.5, 0.5).
        float px = (pos.x - leftX) * pixelsPerUnit;
        float py = (topZ - pos.z) * pixelsPerUnit;

        // Clamped so a player outside the mapped area is drawn on the nearest edge.
        return new Vector2(
            Mathf.Clamp01(px / texture.width),
            Mathf.Clamp01(py / texture.height));
    }

    // Returns null when the server's overview carried no geometry headers
    // (X-Snapshot-Left-X/Top-Z/Pixels-Per-Unit); the caller then shows no
    // player marker rather than draw one in a wrong place.
    private static Vector2? TryGetCachedPlayerMarkerFraction(Texture2D texture)
    {
        if (!cachedHasGeometry) return null;
        return ComputeMarkerFraction(cachedPixelsPerUnit, cachedLeftX, cachedTopZ, texture);
    }

    private static bool TryGetFloatHeader(UnityWebRequest request, string headerName, out float value)
        => float.TryParse(request.GetResponseHeader(headerName), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    private static void Display(Texture2D texture, Vector2? playerMarkerFraction, SnapshotContext context, bool showPlayerMarker)
    {
        displayedUrl = context.Url;
        displayedShowPlayerMarker = showPlayerMarker;
        displayedTablePosition = context.TablePosition;
        displayedAutoCloseDistance = context.AutoCloseDistance;

        // Saved before the cursor is freed; Close puts them back.
        previousCursorLockState = Cursor.lockState;
        previousCursorVisible = Cursor.visible;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;

        var canvasObj = new GameObject("BelreRixCanvas");
        var canvas = canvasObj.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Highest sorting order, so the map draws above the game's other overlay canvases.
        canvas.sortingOrder = 32767;
        canvasObj.AddComponent<CanvasScaler>();
        canvasObj.AddComponent<GraphicRaycaster>();

        canvasObj.AddComponent<CloseOnInput>();

        // Backdrop - full screen, raycastTarget so empty space outside the map also counts as a close click.
        var bgObj = new GameObject("Background");
        bgObj.transform.SetParent(canvasObj.transform, false);
        var bg = bgObj.AddComponent<Image>();
        bg.color = new Color(0f, 0f, 0f, 0.85f);
        var bgRect = bg.rectTransform;
        bgRect.anchorMin = Vector2.zero;
        bgRect.anchorMax = Vector2.one;
        bgRect.offsetMin = Vector2.zero;
        bgRect.offsetMax = Vector2.zero;

        // Viewport - clips the map when it's zoomed past the visible area, so it cannot overlap the chat/UI outside the mask.
        var viewportObj = new GameObject("Viewport");
        viewportObj.transform.SetParent(canvasObj.transform, false);
        viewportObj.AddComponent<RectMask2D>();
        var viewportRect = viewportObj.GetComponent<RectTransform>();
        viewportRect.anchorMin = new Vector2(0.05f, 0.08f);
        viewportRect.anchorMax = new Vector2(0.95f, 0.95f);
        viewportRect.offsetMin = Vector2.zero;
        viewportRect.offsetMax = Vector2.zero;

        var mapObj = new GameObject("Map");
        mapObj.transform.SetParent(viewportObj.transform, false);
        var raw = mapObj.AddComponent<RawImage>();
        raw.texture = texture;
        var mapRect = raw.rectTransform;
        mapRect.anchorMin = mapRect.anchorMax = mapRect.pivot = new Vector2(0.5f, 0.5f);
        mapRect.anchoredPosition = Vector2.zero;

        // Letterbox-fit to the viewport so it reads as a map, not a texture in the corner of the card.
        Vector2 viewportSize = viewportRect.rect.size;
        // Example: a 2000x1000 image in a 1600x900 viewport has aspect 2 > 1.78, so it fits as
        // 1600x800.
        float imageAspect = (float)texture.width / texture.height, viewportAspect = viewportSize.x / viewportSize.y;
        Vector2 fitSize = imageAspect > viewportAspect ? new Vector2(viewportSize.x, viewportSize.x / imageAspect) : new Vector2(viewportSize.y * imageAspect, viewportSize.y);
        mapRect.sizeDelta = fitSize;

        // Faint gold frame around the map's own bounds (so it tracks pan/zoom rather than sitting at the viewport edge).
        AddFrame(mapObj.transform);

        if (playerMarkerFraction.HasValue)
        {
            AddPlayerMarker(mapObj.transform, playerMarkerFraction.Value);
        }

        var panZoom = canvasObj.AddComponent<PanZoom>();
        panZoom.Initialize(mapRect, viewportRect, fitSize);
        panZoom.InitializeTiles(texture, context);

        AddHintText(canvasObj.transform);

        overlay = canvasObj;
    }

    private static void AddFrame(Transform imageTransform)
    {
        var frameColor = new Color(0.9f, 0.85f, 0.65f, 0.95f);

        void AddStrip(string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax)
        {
            var obj = new GameObject(name);
            obj.transform.SetParent(imageTransform, false);
            var img = obj.AddComponent<Image>();
            img.color = frameColor;
            img.raycastTarget = false;
            var rt = img.rectTransform;
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.offsetMin = offsetMin;
            rt.offsetMax = offsetMax;
        }

        const float t = 5f;
        AddStrip("FrameTop", new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -t), Vector2.zero);
        AddStrip("FrameBottom", new Vector2(0f, 0f), new Vector2(1f, 0f), Vector2.zero, new Vector2(0f, t));
        AddStrip("FrameLeft", new Vector2(0f, 0f), new Vector2(0f, 1f), Vector2.zero, new Vector2(t, 0f));
        AddStrip("FrameRight", new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-t, 0f), Vector2.zero);
    }

    private static void AddPlayerMarker(Transform parent, Vector2 fraction)
    {
        // fraction: 0,0 = top-left of the texture, 1,1 = bottom-right - the
        // UV space convention here (and the y is flipped back into Unity's
        // bottom-left-origin anchor space).
        var anchor = new Vector2(fraction.x, 1f - fraction.y);

        var backing = new GameObject("PlayerMarkerBacking");
        backing.transform.SetParent(parent, false);
        var backingImage = backing.AddComponent<Image>();
        backingImage.color = Color.white;
        var backingRect = backingImage.rectTransform;
        backingRect.anchorMin = backingRect.anchorMax = anchor;
        backingRect.pivot = new Vector2(0.5f, 0.5f);
        // A 16-unit white square with a red dot inset by 3 on each side, so the dot is 10x10.
        backingRect.sizeDelta = new Vector2(16f, 16f);
        backingRect.anchoredPosition = Vector2.zero;

        var dot = new GameObject("PlayerMarkerDot");
        dot.transform.SetParent(backing.transform, false);
        var dotImage = dot.AddComponent<Image>();
        dotImage.color = new Color(0.95f, 0.2f, 0.15f);
        var dotRect = dotImage.rectTransform;
        dotRect.anchorMin = Vector2.zero;
        dotRect.anchorMax = Vector2.one;
        dotRect.offsetMin = new Vector2(3f, 3f);
        dotRect.offsetMax = new Vector2(-3f, -3f);
    }

    private static void AddHintText(Transform parent)
    {
        var textObj = new GameObject("Hint");
        textObj.transform.SetParent(parent, false);
        // Inactive on purpose: the text component's first-time setup then
        // runs once, after it has been fully configured.
        textObj.SetActive(false);

        var text = textObj.AddComponent<TextMeshProUGUI>();
        text.text = "Scroll: zoom   •   Left-drag: pan   •   R: reset view   •   E / Esc / click: close";
        text.alignment = TextAlignmentOptions.Center;
        text.fontSize = 20;
        text.color = Color.white;

        // Borrow a font asset the game has already loaded, so the text
        // matches the game's own UI instead of TMP's default font.
        var gameFont = FindGameFontAsset();
        if (gameFont != null)
        {
            text.font = gameFont;
        }

        var textRect = text.rectTransform;
        textRect.anchorMin = new Vector2(0f, 0f);
        textRect.anchorMax = new Vector2(1f, 0.06f);
        textRect.offsetMin = Vector2.zero;
        textRect.offsetMax = Vector2.zero;

        textObj.SetActive(true);
    }

    private static TMP_FontAsset? FindGameFontAsset()
    {
        if (cachedFontAsset != null) return cachedFontAsset;
        // A null result isn't sticky; the search runs again on the next call.
        var assets = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
        cachedFontAsset = assets.Length > 0 ? assets[0] : null;
        return cachedFontAsset;
    }

    public static bool IsOpen => overlay != null;

    // Lets input handling skip player actions while the overlay is open.
    public static bool ShouldBlockPlayerActions
    {
        get
        {
            if (overlay != null) return true;

            // After closing, keep blocking until the mouse buttons are released,
            // so the closing click doesn't also act in the game.
            if (blockUntilMouseReleased && !Input.GetMouseButton(0) && !Input.GetMouseButton(1))
                blockUntilMouseReleased = false;
            return blockUntilMouseReleased;
        }
    }

    // True while the overlay is open and on the frame Escape closed it, so
    // the same key press doesn't also open the game menu.
    public static bool ShouldSuppressGameMenu => overlay != null || Time.frameCount == escapeCloseFrame;

    public static void Close()
    {
        if (overlay != null)
        {
            UnityEngine.Object.Destroy(overlay);
            overlay = null;
            blockUntilMouseReleased = true;
            displayedUrl = null;
            Cursor.lockState = previousCursorLockState;
            Cursor.visible = previousCursorVisible;
        }
    }

    private class CloseOnInput : MonoBehaviour
    {
        private void Update()
        {
            // Escape is checked first so its frame is recorded before the overlay goes away.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // Remember the frame so `ShouldSuppressGameMenu` still holds
                // for this same key press after the overlay is gone.
                escapeCloseFrame = Time.frameCount;
                SnapshotViewer.Close();
            }
            else if (Input.GetKeyDown(KeyCode.E))
            {
                SnapshotViewer.Close();
            }
        }
    }

    private class PanZoom : MonoBehaviour
    {
        private const float MinZoom = 1f;
        private const float MaxZoom = 8f;
        private const float ZoomPerScrollNotch = 0.5f;
        private const float ClickMovementThreshold = 6f;
        // Tile zoom-level handling.
        // Switch only after the current image has been clearly magnified.
        // Being close to the next resolution is not enough to justify tile downloads or blur.
        private const float MagnificationBeforeNextLevel = 1.15f;
        private const float VisibleMarginFraction = 0.10f;
        private const float StatusRefreshSeconds = 0.5f;
        private readonly RectTransform[] layers = new RectTransform[TileCache.Levels.Length];
        private readonly Dictionary<string, RawImage> tileImages = new();
        private readonly HashSet<string> visibleKeys = new();
        private readonly List<TileCache.Cell> cellsBuffer = new();
        private readonly List<TileCache.Cell> wantedCells = new();
        private bool tilesDirty = true;
        private RectTransform mapRect = null!;
        private RectTransform viewportRect = null!;
        private Vector2 fitSize;
        private float zoom = 1f;
        private bool dragging;
        private Vector3 lastMousePosition;
        private Vector3 mouseDownPosition;
        private Canvas canvas = null!;
        private Texture2D overviewTexture = null!;
        private bool hasGeometry;
        private float pixelsPerUnit;
        private float leftX;
        private float topZ;
        private Vector3 tablePosition;
        private float autoCloseDistance;
        private float nextStatusRefresh;
        private TextMeshProUGUI? loadingText;
        private bool refreshingTiles;

        public void Initialize(RectTransform map, RectTransform viewport, Vector2 baseFitSize)
        {
            mapRect = map;
            viewportRect = viewport;
            fitSize = baseFitSize;
        }

        // Stored separately from the user's own pan/zoom state - these are
        // what PanZoom uses to decide which tile layers to sync and to
        // position a downloaded tile's own rectangle on the map, nothing
        // about them changes as the user pans or zooms within this one
        // overlay's lifetime, so they're plain fields rather than part of
        // anything the user's own gesture handling mutates.
        public void InitializeTiles(Texture2D texture, SnapshotContext context)
        {
            overviewTexture = texture;
            hasGeometry = context.HasGeometry;
            pixelsPerUnit = context.PixelsPerUnit;
            leftX = context.LeftX;
            topZ = context.TopZ;
            tablePosition = context.TablePosition;
            autoCloseDistance = context.AutoCloseDistance;
        }

        private void Awake()
        {
            canvas = GetComponent<Canvas>();
        }

        private void Start()
        {
            // One layer per tile level, coarser levels beneath finer ones.
            for (int i = 0; i < layers.Length; i++)
            {
                var layer = new GameObject($"TileLayer{i}", typeof(RectTransform)).GetComponent<RectTransform>();
                layer.SetParent(mapRect, false);
                // Later siblings draw on top, so level 0 sits lowest.
                layer.SetSiblingIndex(i);
                layer.anchorMin = Vector2.zero;
                layer.anchorMax = Vector2.one;
                layer.offsetMin = Vector2.zero;
                layer.offsetMax = Vector2.zero;
                layers[i] = layer;
            }
            // Unsubscribed in OnDestroy so the static event doesn't keep calling a destroyed
            // overlay.
            TileCache.TexturesChanged += OnTexturesChanged;
            // The coroutine stops when this component is destroyed along with the overlay.
            StartCoroutine(KeepCursorFree());
        }

        // Game UI systems can reassert the cursor-lock during their own LateUpdate, after this overlay's Update.
        private IEnumerator KeepCursorFree()
        {
            var endOfFrame = new WaitForEndOfFrame();
            while (true)
            {
                yield return endOfFrame;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }

        private void OnDestroy()
        {
            TileCache.TexturesChanged -= OnTexturesChanged;
            TileCache.SetWanted(new List<TileCache.Cell>()); // cancel whatever's in flight for this overlay
        }

        // A tile just finished downloading - make sure it actually gets
        // displayed if it's still wanted, even if the view itself didn't
        // change since it was last wanted (e.g. it had already been
        // requested when it panned in, but only just finished loading).
        private void OnTexturesChanged()
        {
            // Unity's == reports a destroyed layer as null, so nothing runs once the overlay is
            // torn down.
            if (layers[0] != null) RefreshTiles();
        }

        private void Update()
        {
            var player = Player.m_localPlayer;
            // Close destroys the overlay; returning skips this frame's input handling.
            if (player != null && Vector3.Distance(player.transform.position, tablePosition) > autoCloseDistance)
            {
                SnapshotViewer.Close();
                return;
            }

            float scroll = Input.mouseScrollDelta.y;
            if (scroll != 0f)
            {
                // Each notch changes zoom by 0.5, within 1 to 8: from 1, one notch up gives 1.5,
                // and 14 notches reach the maximum.
                float newZoom = Mathf.Clamp(zoom + scroll * ZoomPerScrollNotch, MinZoom, MaxZoom);
                if (newZoom != zoom)
                {
                    zoom = newZoom;
                    // The map grows around its centre pivot; ClampPosition then keeps its edges
                    // from pulling inside the viewport.
                    mapRect.sizeDelta = fitSize * zoom;
                    ClampPosition();
                    tilesDirty = true;
                }
            }

            if (Input.GetMouseButtonDown(0))
            {
                dragging = true;
                lastMousePosition = Input.mousePosition;
                mouseDownPosition = Input.mousePosition;
            }
            else if (Input.GetMouseButtonUp(0))
            {
                dragging = false;
                // A release within 6 screen pixels of the press is a click and closes the viewer;
                // longer drags only pan.
                if (Vector3.Distance(Input.mousePosition, mouseDownPosition) < ClickMovementThreshold)
                {
                    SnapshotViewer.Close();
                    return;
                }
            }

            if (dragging && Input.GetMouseButton(0))
            {
                var delta = Input.mousePosition - lastMousePosition;
                lastMousePosition = Input.mousePosition;
                if (delta != Vector3.zero)
                {
                    var before = mapRect.anchoredPosition;
                    mapRect.anchoredPosition += (Vector2)delta;
                    ClampPosition();
                    // Marked dirty only when the clamp left some net movement.
                    tilesDirty |= mapRect.anchoredPosition != before;
                }
            }

            if (Input.GetKeyDown(KeyCode.R))
            {
                if (zoom != MinZoom || mapRect.anchoredPosition != Vector2.zero)
                {
                    zoom = MinZoom;
                    mapRect.sizeDelta = fitSize;
                    mapRect.anchoredPosition = Vector2.zero;
                    tilesDirty = true;
                }
            }

            // Also runs every 0.5 s, so the status text and newly arrived tiles stay current
            // without any input.
            if (tilesDirty || Time.unscaledTime >= nextStatusRefresh) RefreshTiles();
        }

        private void ClampPosition()
        {
            // A magnified map can't be panned past its own edges.
            var limit = Vector2.Max((mapRect.sizeDelta - viewportRect.rect.size) * 0.5f, Vector2.zero);
            var position = mapRect.anchoredPosition;
            position.x = Mathf.Clamp(position.x, -limit.x, limit.x);
            position.y = Mathf.Clamp(position.y, -limit.y, limit.y);
            mapRect.anchoredPosition = position;
        }

        // A completion callback may request another refresh while this one is still in progress.
        // Preserve that request instead of letting it be dropped mid-update.
        private void RefreshTiles()
        {
            // A nested call only marks the tiles dirty; the next Update performs it.
            if (refreshingTiles)
            {
                tilesDirty = true;
                return;
            }

            refreshingTiles = true;
            try
            {
                RefreshTilesCore();
            }
            finally
            {
                refreshingTiles = false;
            }
        }

        private void RefreshTilesCore()
        {
            // Cleared first, so a request made during this pass sets it again and isn't lost.
            tilesDirty = false;
            nextStatusRefresh = Time.unscaledTime + StatusRefreshSeconds;
            if (!hasGeometry || layers[0] == null) return;

            float worldWidth = overviewTexture.width / pixelsPerUnit;
            // Screen pixels per world unit. Example: a 1600-unit-wide map at scale factor 1 over
            // 8000 world units gives 0.2.
            float pixelsPerScreenPixel = mapRect.sizeDelta.x * canvas.scaleFactor / worldWidth;

            // -1 means the overview alone is enough: no cells are wanted, and every shown tile
            // gets hidden.
            int neededLevel = -1;
            float neededLevelPixelsPerUnit = pixelsPerUnit;
            foreach (var level in TileCache.Levels)
            {
                // Use the next level only once local magnification no longer hides its benefit.
                // This avoids permanently redrawing the map at a barely improved resolution.
                if (pixelsPerScreenPixel <= neededLevelPixelsPerUnit * MagnificationBeforeNextLevel) break;
                neededLevel = level.Index;
                neededLevelPixelsPerUnit = level.PixelsPerUnit;
            }

            // Every cell visible at the chosen level (or every coarser level too, where available)
            // is requested. Coarser levels sit beneath finer ones for a cheap "draw coarse first" fallback.
            visibleKeys.Clear();
            wantedCells.Clear();
            // Blank space may be showing an overview beneath absent detail. Only loading work that
            // can actually replace that space should produce the status text; surrounding discovery
            // is tracked separately and must not leave a permanent indicator after cancellation.
            bool waitingForTilesInView = false;
            if (neededLevel >= 0 && TryGetVisibleWorldRect(out float visibleX0, out float visibleX1, out float visibleZ0, out float visibleZ1))
            {
                // 10% extra on each side: a visible width of 1000 units adds 100 on each side, so
                // neighbouring cells load before they pan in.
                float marginX = (visibleX1 - visibleX0) * VisibleMarginFraction, marginZ = (visibleZ1 - visibleZ0) * VisibleMarginFraction;
                for (int li = 0; li <= neededLevel; li++)
                {
                    TileCache.CellsIntersecting(TileCache.Levels[li],
                        visibleX0 - marginX, visibleX1 + marginX, visibleZ0 - marginZ, visibleZ1 + marginZ,
                        cellsBuffer);
                    foreach (var cell in cellsBuffer)
                    {
                        wantedCells.Add(cell);
                        var texture = TileCache.GetTexture(cell);
                        if (texture == null)
                        {
                            // Only cells missing at the chosen level, and not known to be empty,
                            // count as waiting; gaps in coarser levels don't.
                            waitingForTilesInView |= li == neededLevel && !TileCache.IsKnownEmpty(cell);
                        }
                        else { visibleKeys.Add(cell.Key); ShowTile(cell, texture, layers[li]); }
                    }
                }
            }

            foreach (var entry in tileImages)
            {
                // Deactivated, not destroyed, so ShowTile can reuse the image.
                if (!visibleKeys.Contains(entry.Key) && entry.Value.gameObject.activeSelf)
                {
                    entry.Value.gameObject.SetActive(false);
                }
            }

            // Replaces the whole wanted set each pass, including coarser levels and margin cells.
            TileCache.SetWanted(wantedCells);
            // Status text appears only while something could still arrive.
            UpdateStatus(waitingForTilesInView && (TileCache.IsSyncing || TileCache.IsLoadingFromDisk));
        }

        // Lazily creates (and caches) one persistent RawImage per tile key.
        // ShowTile results are pooled: they're reused (and just repositioned/re-textured) across panning/zooming,
        // rather than destroyed and recreated each time they become visible again.
        private void ShowTile(TileCache.Cell cell, Texture2D texture, RectTransform layer)
        {
            if (!tileImages.TryGetValue(cell.Key, out var image))
            {
                var obj = new GameObject(cell.Key);
                obj.transform.SetParent(layer, false);
                image = obj.AddComponent<RawImage>();
                image.raycastTarget = false;
                float overviewWidth = overviewTexture.width, overviewHeight = overviewTexture.height;
                var rect = cell.WorldRect;
                var rt = image.rectTransform;
                // Anchors are fractions of the overview, with y flipped. Example: leftX -1000, 0.5
                // px/unit and a 1000-wide overview put a cell edge at x = 0 at anchor 0.5. This is
                // set only once per key.
                rt.anchorMin = new Vector2((rect.xMin - leftX) * pixelsPerUnit / overviewWidth,
                    1f - (topZ - rect.yMin) * pixelsPerUnit / overviewHeight);
                rt.anchorMax = new Vector2((rect.xMax - leftX) * pixelsPerUnit / overviewWidth,
                    1f - (topZ - rect.yMax) * pixelsPerUnit / overviewHeight);
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
                tileImages[cell.Key] = image;
            }

            if (image.texture != texture) image.texture = texture;
            if (!image.gameObject.activeSelf) image.gameObject.SetActive(true);
        }

        // The portion of world space currently visible within the viewport, derived arithmetically
        // from the map's on-screen rectangle and the overview's framing.
        private bool TryGetVisibleWorldRect(out float x0, out float x1, out float z0, out float z1)
        {
            var mapHalf = mapRect.sizeDelta * 0.5f;
            var viewportHalf = viewportRect.rect.size * 0.5f;
            var position = mapRect.anchoredPosition;
            // The map is anchored and pivoted at the centre, so anchoredPosition is its centre
            // relative to the viewport's centre.
            float mapLeft = position.x - mapHalf.x, mapTop = position.y + mapHalf.y, mapWidth = mapHalf.x * 2f, mapHeight = mapHalf.y * 2f;

            float visibleLeft = Mathf.Max(mapLeft, -viewportHalf.x), visibleRight = Mathf.Min(position.x + mapHalf.x, viewportHalf.x);
            float visibleTop = Mathf.Min(mapTop, viewportHalf.y), visibleBottom = Mathf.Max(position.y - mapHalf.y, -viewportHalf.y);

            float worldWidth = overviewTexture.width / pixelsPerUnit, worldHeight = overviewTexture.height / pixelsPerUnit;
            x0 = leftX + (visibleLeft - mapLeft) / mapWidth * worldWidth;
            x1 = leftX + (visibleRight - mapLeft) / mapWidth * worldWidth;
            // The upper screen edge maps to the larger z, so z1 comes from visibleTop.
            z1 = topZ - (mapTop - visibleTop) / mapHeight * worldHeight;
            z0 = topZ - (mapTop - visibleBottom) / mapHeight * worldHeight;
            // False when the map doesn't overlap the viewport at all.
            return x1 > x0 && z1 > z0;
        }
        private void UpdateStatus(bool waitingForTilesInView)
        {
            string text = "";
            if (waitingForTilesInView) text = "Loading sharper view...";
            // SyncTotal > 0 keeps the text from reading 0/0.
            if (TileCache.IsSyncing && TileCache.SyncTotal > 0)
                text += (text.Length > 0 ? "   " : "") + $"Downloading map detail: {TileCache.SyncDone}/{TileCache.SyncTotal}";

            if (text.Length == 0)
            {
                if (loadingText != null) loadingText.gameObject.SetActive(false);
                return;
            }

            if (loadingText == null)
            {
                var obj = new GameObject("TileLoading");
                obj.transform.SetParent(transform, false);
                obj.SetActive(false); // see AddHintText's comment - same construction cost/benefit
                loadingText = obj.AddComponent<TextMeshProUGUI>();
                var font = SnapshotViewer.FindGameFontAsset();
                if (font != null) loadingText.font = font;
                loadingText.alignment = TextAlignmentOptions.Center;
                loadingText.fontSize = 18;
                loadingText.color = new Color(1f, 1f, 1f, 0.85f);
                var rt = loadingText.rectTransform;
                rt.anchorMin = new Vector2(0f, 0.95f);
                rt.anchorMax = new Vector2(1f, 1f);
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
            }
            loadingText.text = text;
            loadingText.gameObject.SetActive(true);
        }
    }
}
