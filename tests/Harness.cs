using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Xna.Framework.Input;
using AmazingPrincessSarah;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the real game one frame at a time in its own save folder, and holds keys down the way
/// MonoGame's keyboard reports them.
/// </summary>
static class Harness
{
    // Every game stays referenced: a collected game's finalizer would close its window under the
    // game that runs next.
    static readonly List<MainPRG> games = new List<MainPRG>();

    public static string NewSaveFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString());
        Environment.SetEnvironmentVariable("STORAGE_ROOT", folder);
        return folder;
    }

    public static MainPRG Start()
    {
        if (Environment.GetEnvironmentVariable("STORAGE_ROOT") == null)
            NewSaveFolder();
        Hold();
        MainPRG game = new MainPRG();
        games.Add(game);
        game.IsFixedTimeStep = false;
        game.RunOneFrame();
        return game;
    }

    public static void Frames(this MainPRG game, int n)
    {
        for (int i = 0; i < n; i++)
            game.RunOneFrame();
    }

    /// <summary>Runs frames until the condition holds, failing after max frames.</summary>
    public static void Until(this MainPRG game, Func<bool> condition, int max = 5000)
    {
        for (int i = 0; i < max && !condition(); i++)
            game.RunOneFrame();
        Assert.True(condition(), "condition not reached in " + max + " frames");
    }

    /// <summary>Holds the keys for a few frames, then lets them go.</summary>
    public static void Tap(this MainPRG game, params Keys[] keys)
    {
        Hold(keys);
        game.Frames(3);
        Hold();
        game.Frames(3);
    }

    public static void Hold(params Keys[] keys)
    {
        typeof(Keyboard).GetMethod("SetKeys", BindingFlags.Static | BindingFlags.NonPublic)
            .Invoke(null, new object[] { new List<Keys>(keys) });
    }

    public static T Get<T>(this object o, string name)
    {
        return (T)Field(o, name).GetValue(o);
    }

    public static void Set(this object o, string name, object value)
    {
        Field(o, name).SetValue(o, value);
    }

    public static object Call(this object o, string name, params object[] args)
    {
        return o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            .Invoke(o, args);
    }

    static FieldInfo Field(object o, string name)
    {
        return o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
    }
}
