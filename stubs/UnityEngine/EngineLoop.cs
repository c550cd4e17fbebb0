// Stand-in for the Unity engine: the player loop, Time, Input, Cursor and Random.
// EngineLoop is stub-only (Unity has no such type): a host or a test drives frames with it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public static class EngineLoop
{
    // Exceptions thrown by message methods; Unity logs them and goes on, and so does this loop.
    public static readonly List<Exception> Exceptions = new();

    // One frame: time moves on, triggers are checked, Start (once) and Update run on live enabled
    // behaviours, then queued destroys are carried out and the keys pressed for it are released.
    public static void Frame(float deltaTime = 1f / 60f)
    {
        Time.Advance(deltaTime);
        Input.BeginFrame();
        try
        {
            Triggers.Step();
            List<MonoBehaviour> behaviours = GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();
            foreach (MonoBehaviour b in behaviours.Where(b => Runs(b) && !b.started))
            {
                b.started = true;
                b.Send("Start");
            }
            foreach (MonoBehaviour b in behaviours.Where(b => Runs(b) && b.started))
            {
                b.Send("Update");
            }
        }
        finally
        {
            Object.FlushDestroys();
            Input.EndFrame();
        }
    }

    public static void Frames(int count, float deltaTime = 1f / 60f)
    {
        for (int i = 0; i < count; i++)
        {
            Frame(deltaTime);
        }
    }

    // Destroys every live root object at once (with OnDestroy) for a fresh world; time goes on.
    public static void DestroyAll()
    {
        GameObject.Live.Where(g => g.transform.parentTransform is null).ToList().ForEach(Object.DestroyImmediate);
        Object.FlushDestroys(true);
        Triggers.Reset();
    }

    private static bool Runs(MonoBehaviour b) => b != null && b.awoken && b.enabled && b.gameObject.activeInHierarchy;

    internal static void Report(Exception e, Object context, string message)
    {
        Exceptions.Add(e);
        Debug.LogError(context.GetType().Name + "." + message + " threw " + e);
    }
}

public static class Time
{
    public static float time { get; private set; }
    public static float deltaTime { get; private set; }
    public static float unscaledTime { get; private set; }
    public static float unscaledDeltaTime { get; private set; }
    public static int frameCount { get; private set; }

    internal static void Advance(float step)
    {
        deltaTime = unscaledDeltaTime = step;
        time += step;
        unscaledTime += step;
        frameCount++;
    }
}

public static class Input
{
    private static readonly HashSet<KeyCode> pressed = new(), down = new();

    // Stub-only: the key reads as pressed (GetKeyDown and GetKey) during the next frame.
    public static void Press(KeyCode key) => pressed.Add(key);

    public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    public static bool GetKey(KeyCode key) => down.Contains(key);

    internal static void BeginFrame()
    {
        down.UnionWith(pressed);
        pressed.Clear();
    }

    internal static void EndFrame() => down.Clear();
}

public enum CursorLockMode
{
    None,
    Locked,
    Confined,
}

public static class Cursor
{
    public static CursorLockMode lockState { get; set; }
    public static bool visible { get; set; } = true;
}

public static class Random
{
    private static readonly System.Random source = new System.Random();

    public static float value => (float)source.NextDouble();
    public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
    public static int Range(int minInclusive, int maxExclusive) => maxExclusive > minInclusive ? source.Next(minInclusive, maxExclusive) : minInclusive;
}

public enum KeyCode
{
    None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Delete = 127,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    UpArrow = 273, DownArrow, RightArrow, LeftArrow,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    Mouse0 = 323, Mouse1, Mouse2,
}
