// The start: a short host that does the hosts' part and no more. In the current folder as the game folder, it installs
// BelreRix.dll into BepInEx/plugins and loads it as BepInEx does (a GameObject with the plugin added), sets up a No Map
// world with the game menu and the local player beside a Cartography Table, and runs frames, about 60 a second. It
// reads the player's actions from standard input, one a line, runs frames after each until the network is quiet, and
// prints what the player sees: messages, the log, texts as they appear, and on `show` the overlay.
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
const string Help = "Actions: read [ITEM], write, scroll N, drag DX DY, click, key R|E|Escape, walk DX DZ, ward on|off, map on|off, reload, wait SECONDS, show, quit";

// BepInEx: the plugins in BepInEx/plugins, each added to one GameObject.
Directory.CreateDirectory(Paths.PluginPath);
File.Copy(Path.Combine(AppContext.BaseDirectory, "BelreRix.dll"), Path.Combine(Paths.PluginPath, "BelreRix.dll"), true);
var manager = new GameObject("BepInEx_Manager");
List<BaseUnityPlugin> plugins = Directory.GetFiles(Paths.PluginPath, "*.dll").Select(Assembly.LoadFrom)
    .SelectMany(assembly => assembly.GetTypes()).Where(type => type.IsDefined(typeof(BepInPlugin)))
    .Select(type => (BaseUnityPlugin)manager.AddComponent(type)).ToList();

// Valheim: a No Map world, the game's font and menu, a Cartography Table and the local player beside it.
Game.m_noMap = true;
new TMP_FontAsset { name = "Valheim UI font" };
Menu menu = new GameObject("Menu").AddComponent<Menu>();
MapTable table = new GameObject("piece_cartographytable").AddComponent<MapTable>();
Switch tableSwitch = table.gameObject.AddComponent<Switch>();
table.transform.position = new Vector3(1000f, 30f, -2000f);
Player player = new GameObject("Player").AddComponent<Player>();
player.transform.position = table.transform.position + new Vector3(2f, 0f, 0f);
Player.m_localPlayer = player;
Input.mousePosition = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
PrivateArea ward = null;
var textsShown = new Dictionary<TextMeshProUGUI, string>();

Console.WriteLine(Help);
Frames(0f);
while (true)
{
    Console.Write("> ");
    string[] words = Console.ReadLine()?.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words == null || words is ["quit"]) break;
    switch (words)
    {
        case ["read", ..]: table.OnRead(tableSwitch, player, words.Length > 1 ? new ItemDrop.ItemData() : null, true); break;
        case ["write"]: table.OnWrite(tableSwitch, player, null); break;
        case ["scroll", var notches]: Input.mouseScrollDelta = new Vector2(0f, float.Parse(notches)); break;
        case ["drag", var dx, var dy]: Drag(float.Parse(dx), float.Parse(dy)); break;
        case ["click"]: Drag(0f, 0f); break;
        case ["key", var key]: Input.PressKey(Enum.Parse<KeyCode>(key, true)); break;
        case ["walk", var dx, var dz]: player.transform.position += new Vector3(float.Parse(dx), 0f, float.Parse(dz)); break;
        case ["ward", "on"]:
            ward = new GameObject("guard_stone").AddComponent<PrivateArea>();
            ward.transform.position = table.transform.position;
            break;
        case ["ward", "off"]: UnityEngine.Object.Destroy(ward?.gameObject); break;
        case ["map", var map]: Game.m_noMap = map != "on"; break;
        case ["reload"]: ClickReloadNow(); break;
        case ["wait", var seconds]: Frames(float.Parse(seconds)); continue;
        case ["show"]: Show(); continue;
        default: Console.WriteLine(Help); continue;
    }
    Frames(0f);
}

// A frame, then the texts that appeared or changed on screen.
void Frame()
{
    EngineLoop.RunFrame();
    foreach (TextMeshProUGUI text in Resources.FindObjectsOfTypeAll<TextMeshProUGUI>())
        if (text.gameObject.activeInHierarchy && (!textsShown.TryGetValue(text, out string shown) || shown != text.text))
            Console.WriteLine($"Text: {textsShown[text] = text.text}");
    Thread.Sleep(16);
}

// Frames for at least the given time and until no request has been out for 0.3 s.
void Frames(float seconds)
{
    var clock = Stopwatch.StartNew();
    double quietFrom = 0;
    do
    {
        Frame();
        if (UnityWebRequest.Pending > 0) quietFrom = clock.Elapsed.TotalSeconds;
    } while (clock.Elapsed.TotalSeconds < Math.Max(seconds, quietFrom + 0.3));
}

// The left button pressed, the mouse moved over five frames, then released (the release's frame runs after).
void Drag(float dx, float dy)
{
    Vector3 start = Input.mousePosition;
    Input.SetMouseButton(0, true);
    Frame();
    for (int step = 1; step <= 5; step++)
    {
        Input.mousePosition = start + new Vector3(dx * step / 5f, dy * step / 5f, 0f);
        Frame();
    }
    Input.SetMouseButton(0, false);
}

// ConfigurationManager's part: the setting whose tag has a CustomDrawer is drawn, and its "Reload now" clicked.
void ClickReloadNow()
{
    foreach (ConfigEntryBase entry in plugins.SelectMany(plugin => plugin.Config.Values))
        foreach (object tag in entry.Description.Tags)
            if (tag.GetType().GetField("CustomDrawer")?.GetValue(tag) is Action<ConfigEntryBase> drawer)
            {
                GUILayout.clicked = "Reload now";
                drawer(entry);
                GUILayout.clicked = null;
            }
}

// The overlay's active elements with their rectangles on screen (x, y from the bottom left, width, height).
void Show()
{
    Canvas[] canvases = Resources.FindObjectsOfTypeAll<Canvas>();
    if (canvases.Length == 0) Console.WriteLine("Overlay: none");
    foreach (Canvas canvas in canvases) ShowElement((RectTransform)canvas.transform, new Rect(0f, 0f, Screen.width, Screen.height), "");
    Console.WriteLine($"Player: {player.m_attacks} attacks, {player.m_blocks} blocks, turned ({player.m_look.x:0.#}, {player.m_look.y:0.#})" +
                      $", camera zoom {player.m_cameraZoom:0.#}, {Vector3.Distance(player.transform.position, table.transform.position):0.#} m from the table");
    Console.WriteLine($"Game menu: {(menu.m_visible ? "open" : "closed")}. Cursor: {Cursor.lockState}, {(Cursor.visible ? "visible" : "hidden")}");
}

void ShowElement(RectTransform element, Rect onScreen, string indent)
{
    string line = $"{indent}{element.gameObject.name} ({onScreen.x:0.#}, {onScreen.y:0.#}, {onScreen.width:0.#}, {onScreen.height:0.#})";
    if (element.GetComponent<RawImage>()?.texture is Texture texture && texture) line += $" texture {texture.width}x{texture.height}";
    if (element.GetComponent<TextMeshProUGUI>() is TextMeshProUGUI text) line += $" \"{text.text}\"";
    Console.WriteLine(line);
    for (int i = 0; i < element.childCount; i++)
    {
        var child = (RectTransform)element.GetChild(i);
        if (!child.gameObject.activeSelf) continue;
        Vector2 min = onScreen.min + Vector2.Scale(child.anchorMin, onScreen.size) + child.offsetMin;
        Vector2 max = onScreen.min + Vector2.Scale(child.anchorMax, onScreen.size) + child.offsetMax;
        ShowElement(child, new Rect(min.x, min.y, max.x - min.x, max.y - min.y), indent + "  ");
    }
}
