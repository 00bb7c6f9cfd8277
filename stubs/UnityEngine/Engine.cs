// Stand-in for Unity's engine core (UnityEngine.CoreModule), which can't be had here. Plain behaviour with Unity's
// meaning for what the plugin calls: objects and components, a frame the host runs with EngineLoop.RunFrame (the one
// stand-in-only entry), coroutines, time, input, the cursor and the screen. Nothing is drawn.
using System.Collections;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    internal static readonly List<Object> live = new();
    private bool destroyed;

    public Object() => live.Add(this);

    public string name { get; set; }

    public static void Destroy(Object obj)
    {
        // Destruction happens at once here, OnDestroy included; Unity delays Object.Destroy until
        // after the current Update loop, so the object stays usable until then.
        if (obj) obj.DestroyNow();
    }

    internal virtual void DestroyNow()
    {
        destroyed = true;
        live.Remove(this);
    }

    private static bool Alive(Object obj) => obj is not null && !obj.destroyed;

    // As in Unity, a destroyed object compares equal to null.
    public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object obj) => Alive(obj);
    public override bool Equals(object other) => this == other as Object;
    public override int GetHashCode() => base.GetHashCode();
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();
    private bool active = true;

    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        transform = (Transform)Attach(new RectTransform());
        EngineLoop.objects.Add(this);
        foreach (Type type in components) AddComponent(type);
    }

    // Every object's transform is a RectTransform, which the UI components need.
    public Transform transform { get; }
    public bool activeSelf => active;
    public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value) => active = value;

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        if (typeof(Transform).IsAssignableFrom(type)) return transform;
        // Awake runs at once as in Unity, but here it also runs on an inactive GameObject and no
        // OnEnable follows it. An exception it throws reaches the caller wrapped in a
        // TargetInvocationException, where Unity would log it and go on.
        Component component = Attach((Component)Activator.CreateInstance(type, true));
        (component as MonoBehaviour)?.Call("Awake");
        return component;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

    private Component Attach(Component component)
    {
        component.gameObject = this;
        components.Add(component);
        return component;
    }

    internal override void DestroyNow()
    {
        foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
        foreach (Component component in components)
        {
            EngineLoop.Run(() => (component as MonoBehaviour)?.Call("OnDestroy"));
            component.DestroyNow();
        }
        transform.parent?.children.Remove(transform);
        EngineLoop.objects.Remove(this);
        base.DestroyNow();
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;

    public T GetComponent<T>() => gameObject.GetComponent<T>();
}

public class Transform : Component
{
    internal readonly List<Transform> children = new();

    public Transform parent { get; private set; }
    /// <summary>
    /// This is a plain stored value, so moving a parent doesn't move its children here; in Unity,
    /// position is the world position derived through the hierarchy.
    /// </summary>
    public Vector3 position { get; set; }
    public int childCount => children.Count;

    public Transform GetChild(int index) => children[index];

    /// <summary>
    /// worldPositionStays is ignored, which changes nothing here because position doesn't depend on
    /// the parent.
    /// </summary>
    public void SetParent(Transform newParent, bool worldPositionStays)
    {
        parent?.children.Remove(this);
        parent = newParent;
        newParent?.children.Add(this);
    }

    public void SetSiblingIndex(int index)
    {
        parent.children.Remove(this);
        parent.children.Insert(index, this);
    }
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour
{
    internal bool started;

    public Coroutine StartCoroutine(IEnumerator routine)
    {
        var coroutine = new Coroutine(this, routine);
        coroutine.Step();
        if (!coroutine.done) EngineLoop.coroutines.Add(coroutine);
        return coroutine;
    }

    internal void Call(string message) =>
        GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(this, null);
}

/// <summary>A running coroutine: nested IEnumerators run inside it, and it waits on what the innermost one yields.</summary>
public sealed class Coroutine
{
    private readonly MonoBehaviour owner;
    private readonly Stack<IEnumerator> stack = new();
    private object waitingFor;
    private int yieldFrame;
    internal bool done;

    internal Coroutine(MonoBehaviour owner, IEnumerator routine)
    {
        this.owner = owner;
        stack.Push(routine);
    }

    internal bool Ready(bool endOfFrame) => waitingFor switch
    {
        WaitForEndOfFrame => endOfFrame,
        _ when endOfFrame => false,
        AsyncOperation operation => operation.isDone,
        WaitForSecondsRealtime wait => Time.realtimeSinceStartup >= wait.until,
        _ => yieldFrame < Time.frameCount,
    };

    internal void Step()
    {
        while (stack.Count > 0 && owner)
        {
            IEnumerator top = stack.Peek();
            bool more = false;
            if (!EngineLoop.Run(() => more = top.MoveNext())) break;
            if (!more) stack.Pop();
            else if (top.Current is IEnumerator nested) stack.Push(nested);
            else
            {
                waitingFor = top.Current;
                yieldFrame = Time.frameCount;
                return;
            }
        }
        done = true;
    }

    /// <summary>
    /// Only the owner's destruction ends a coroutine here; Unity also stops a MonoBehaviour's
    /// coroutines when its GameObject is deactivated.
    /// </summary>
    internal bool Alive => owner;
}

public sealed class WaitForEndOfFrame { }

public sealed class WaitForSecondsRealtime
{
    internal readonly float until;

    public WaitForSecondsRealtime(float time) => until = Time.realtimeSinceStartup + time;
}

public class AsyncOperation
{
    private volatile bool done;

    public bool isDone { get => done; internal set => done = value; }
}

/// <summary>Stand-in only: the host runs the game's frames through this.</summary>
public static class EngineLoop
{
    internal static readonly List<GameObject> objects = new();
    internal static readonly List<Coroutine> coroutines = new();

    /// <summary>One frame: Update on every active component (Start before its first), coroutines resumed, then the
    /// end of the frame.</summary>
    public static void RunFrame()
    {
        Time.frameCount++;
        foreach (GameObject obj in objects.ToArray())
            foreach (MonoBehaviour behaviour in obj.components.OfType<MonoBehaviour>().ToArray())
                if (behaviour && behaviour.enabled && obj.activeInHierarchy)
                    Run(() =>
                    {
                        if (!behaviour.started)
                        {
                            behaviour.started = true;
                            behaviour.Call("Start");
                        }
                        if (behaviour) behaviour.Call("Update");
                    });
        Resume(false);
        Resume(true);
        Input.EndFrame();
    }

    private static void Resume(bool endOfFrame)
    {
        foreach (Coroutine coroutine in coroutines.ToArray())
            if (!coroutine.Alive) coroutine.done = true;
            else if (!coroutine.done && coroutine.Ready(endOfFrame)) coroutine.Step();
        coroutines.RemoveAll(c => c.done);
    }

    /// <summary>Runs game code; an exception is logged as Unity logs it and stops only that piece.</summary>
    internal static bool Run(Action action)
    {
        try
        {
            action();
            return true;
        }
        catch (Exception e)
        {
            Console.WriteLine($"[Error  :Unity Log] {(e as TargetInvocationException)?.InnerException ?? e}");
            return false;
        }
    }
}

public static class Time
{
    private static readonly Stopwatch clock = Stopwatch.StartNew();

    public static int frameCount { get; internal set; }
    public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
    /// <summary>
    /// This is read live from the clock, so it changes within a frame; Unity's unscaledTime keeps
    /// one value for the whole frame.
    /// </summary>
    public static float unscaledTime => realtimeSinceStartup;
}

public enum KeyCode { Escape = 27, E = 101, R = 114 }

/// <summary>The mouse and keyboard. The host sets the next frame's input; presses, releases and the wheel last one frame.</summary>
public static class Input
{
    private static readonly HashSet<KeyCode> keysDown = new();
    private static readonly bool[] held = new bool[3], pressed = new bool[3], released = new bool[3];

    public static Vector3 mousePosition { get; set; }
    public static Vector2 mouseScrollDelta { get; set; }

    public static bool GetMouseButton(int button) => held[button];
    public static bool GetMouseButtonDown(int button) => pressed[button];
    public static bool GetMouseButtonUp(int button) => released[button];
    public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);

    /// <summary>Stand-in only.</summary>
    public static void PressKey(KeyCode key) => keysDown.Add(key);

    /// <summary>Stand-in only.</summary>
    public static void SetMouseButton(int button, bool down)
    {
        if (held[button] != down) (down ? pressed : released)[button] = true;
        held[button] = down;
    }

    internal static void EndFrame()
    {
        keysDown.Clear();
        Array.Clear(pressed);
        Array.Clear(released);
        mouseScrollDelta = Vector2.zero;
    }
}

public enum CursorLockMode { None, Locked, Confined }

public static class Cursor
{
    public static CursorLockMode lockState { get; set; }
    public static bool visible { get; set; } = true;
}

public static class Screen
{
    public static int width { get; set; } = 1920;
    public static int height { get; set; } = 1080;
}

public static class Resources
{
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.OfType<T>().ToArray();
}

public sealed class Sprite : Object { }

/// <summary>IMGUI's GUILayout, as ConfigurationManager's drawers use it.</summary>
public static class GUILayout
{
    /// <summary>Stand-in only: the text of the button the host clicks while a drawer runs.</summary>
    public static string clicked;

    public static bool Button(string text) => text == clicked;
}
