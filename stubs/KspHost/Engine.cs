// Stand-in for the Unity player loop that runs KSP2: the scene's objects, and a frame tick that completes the
// work queued for it (asset loads), then sends Start (run as a coroutine when it returns IEnumerator), Update,
// the coroutines' next step and LateUpdate to every active MonoBehaviour. The host's example and tests drive it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine;
using Object = UnityEngine.Object;

namespace KspHost;

public static class Engine
{
    internal static readonly List<GameObject> Objects = new();
    static readonly List<Action> NextFrame = new();
    static readonly Dictionary<(Type, string), MethodInfo> Methods = new();

    /// <summary>Runs the action at the start of the next frame.</summary>
    public static void Later(Action action) => NextFrame.Add(action);

    public static void Tick(float seconds = 0.02f)
    {
        Time.unscaledDeltaTime = seconds;
        Time.unscaledTime += seconds;
        var queued = NextFrame.ToList();
        NextFrame.Clear();
        foreach (var action in queued) action();

        var behaviours = Objects.ToList().SelectMany(o => o.Components.OfType<Behaviour>()).ToList();
        var resumed = behaviours.Where(b => b.Coroutine != null).ToList();
        foreach (var behaviour in behaviours.Where(b => !b.Started && b.IsActiveAndEnabled))
        {
            behaviour.Started = true;
            if (Send(behaviour, "Start") is IEnumerator routine)
            {
                behaviour.Coroutine = routine;
                Step(behaviour);
            }
        }
        foreach (var behaviour in behaviours.Where(b => b.IsActiveAndEnabled)) Send(behaviour, "Update");
        foreach (var behaviour in resumed.Where(b => b.IsActiveAndEnabled && b.Coroutine != null)) Step(behaviour);
        foreach (var behaviour in behaviours.Where(b => b.IsActiveAndEnabled)) Send(behaviour, "LateUpdate");
    }

    /// <summary>Destroys every object and starts the clock again, for a new game.</summary>
    public static void Reset()
    {
        foreach (var root in Objects.Where(o => o.transform.parent == null).ToList()) Object.DestroyImmediate(root);
        Objects.Clear();
        NextFrame.Clear();
        Time.unscaledTime = 0;
    }

    static void Step(Behaviour behaviour)
    {
        if (!behaviour.Coroutine.MoveNext()) behaviour.Coroutine = null;
    }

    internal static object Send(Behaviour behaviour, string message)
    {
        var key = (behaviour.GetType(), message);
        if (!Methods.TryGetValue(key, out var method))
        {
            for (var type = key.Item1; method == null && type != typeof(MonoBehaviour) && type != null; type = type.BaseType)
                method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            Methods[key] = method;
        }
        try
        {
            return method?.Invoke(behaviour, null);
        }
        catch (TargetInvocationException e)
        {
            ExceptionDispatchInfo.Capture(e.InnerException!).Throw();
            throw;
        }
    }
}
