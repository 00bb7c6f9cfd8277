// Stand-in for Valheim's own code (assembly_valheim), which can't be had here: the members the plugin calls and the
// methods its Harmony patches target, with the parameter names the patches use. The player takes their controls
// from the input each frame and keeps what came of them, so it can be seen.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour { }

public class Humanoid : Character { }

public class Player : Humanoid
{
    public static Player m_localPlayer;

    /// <summary>What came of the player's input: attacks and blocks started, how far the camera turned and zoomed.</summary>
    public int m_attacks, m_blocks;
    public Vector2 m_look;
    public float m_cameraZoom;

    /// <summary>Shows the message: printed as the player would see it.</summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        Console.WriteLine($"Message ({type}): {msg}");
    }

    private void Update()
    {
        // While playing, the game keeps the cursor locked and hidden.
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        SetControls(Vector3.zero, Input.GetMouseButtonDown(0), Input.GetMouseButton(0), false, false,
            Input.GetMouseButtonDown(1), Input.GetMouseButton(1), false, false, false, false);
        SetMouseLook(ZInput.GetMouseDelta());
        m_cameraZoom += ZInput.GetMouseScrollWheel();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        if (attack) m_attacks++;
        if (block) m_blocks++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMouseLook(Vector2 mouseLook) => m_look += mouseLook;
}

public class Switch : MonoBehaviour { }

public class ItemDrop : MonoBehaviour
{
    public class ItemData { }
}

public class MapTable : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnRead(Switch caller, Humanoid user, ItemDrop.ItemData item, bool showMessage) => item == null;

    /// <summary>Writing merges the player's map into the table's and reads the merged map back, as the game does.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnWrite(Switch caller, Humanoid user, ItemDrop.ItemData item) => item == null && OnRead(caller, user, item, false);
}

public class Game : MonoBehaviour
{
    public static bool m_noMap;
}

/// <summary>A ward: where it stands, how far it reaches and whether the local player is permitted in it.</summary>
public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new();
    public float m_radius = 32f;
    public bool m_permitted;

    private void Awake() => m_allAreas.Add(this);

    private void OnDestroy() => m_allAreas.Remove(this);

    /// <summary>False inside a ward that doesn't permit the local player.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) =>
        m_allAreas.All(area => area.m_permitted || Vector3.Distance(area.transform.position, point) > area.m_radius + radius);
}

public static class ZInput
{
    private static Vector3 lastMousePosition = Input.mousePosition;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Vector2 GetMouseDelta()
    {
        Vector2 delta = Input.mousePosition - lastMousePosition;
        lastMousePosition = Input.mousePosition;
        return delta;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
}

public class Menu : MonoBehaviour
{
    public bool m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape)) Show();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show()
    {
        m_visible = true;
        Console.WriteLine("The game menu opens.");
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}
