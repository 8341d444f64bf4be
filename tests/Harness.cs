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
    // Every game stays referenced: a game finalized by the garbage collector takes the window
    // system's drawable of the running one with it (X error BadDrawable).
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

    /// <summary>Starts a game and brings it to the main menu, moving the logo's and intro's waits on.</summary>
    public static MainPRG StartAtMainMenu()
    {
        MainPRG game = Start();
        game.Set("menu_phase_counter", 660);                // SHOW_LOGO_DELAY_FRAMES
        game.Until(() => game.Get<int>("menu_phase") == 1); // MENU_INTRO
        game.Set("menu_phase_counter", 520);                // INTRO_DELAY_MIN_FRAMES
        game.Tap(Keys.J);
        game.Open(3);                                       // MENU_MAIN
        return game;
    }

    /// <summary>Runs frames until the menu phase is reached and, its fade-in moved on, reads input.</summary>
    public static void Open(this MainPRG game, int phase)
    {
        game.Until(() => game.Get<int>("menu_phase") == phase);
        game.Set("menu_phase_counter", Math.Max(66, game.Get<int>("menu_phase_counter")));
        game.Until(() => game.Get<float>("menu_blend") == 10000f);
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

    /// <summary>Taps the keys one after another.</summary>
    public static void Type(this MainPRG game, params Keys[] keys)
    {
        foreach (Keys key in keys)
            game.Tap(key);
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
