using System;
using System.IO;
using Microsoft.Xna.Framework.Input;
using AmazingPrincessSarah;
using Xunit;

/// <summary>
/// The menus and the save with a castle in play: the pause, Continue after a new start, and a
/// trophy won by playing. Castle 1's save statue stands at column 54.
/// </summary>
public class InPlayTests
{
    /// <summary>Walks Sarah from column 51 into the statue, until its instant save.</summary>
    static void WalkIntoTheStatue(MainPRG game)
    {
        game.entity[0].x = 51 * 16;
        Harness.Hold(Keys.D);
        game.Until(() => (int)game.Call("GetSavedIntAtPos", 192) == 1, 120);
        Harness.Hold();
    }

    [Fact]
    public void EscPausesTheCastleResumeGoesOnAndExitQuitsToTheMainMenu()
    {
        Harness.NewSaveFolder();
        MainPRG game = PlayTests.StartCastle(1);
        game.Tap(Keys.Escape);
        Assert.True(game.Cx.Pause);
        int counter = game.Get<int>("game_phase_counter");
        game.Frames(30);
        Assert.Equal(counter, game.Get<int>("game_phase_counter"));  // the castle stands still
        game.Tap(Keys.Escape);                      // Esc again resumes
        Assert.False(game.Cx.Pause);
        Assert.True(game.Get<int>("game_phase_counter") > counter);
        game.Type(Keys.Escape, Keys.J);             // Resume, the first item
        Assert.False(game.Cx.Pause);
        game.Type(Keys.Escape, Keys.S, Keys.J);     // Exit, the second and last item
        Assert.Equal(-1, game.Get<int>("game_phase"));
        Assert.Equal(3, game.Get<int>("menu_phase"));               // MENU_MAIN
        Assert.False(game.Cx.Pause);
    }

    [Fact]
    public void ContinueAfterANewStartResumesTheCastleAtItsSaveStatue()
    {
        Harness.NewSaveFolder();
        WalkIntoTheStatue(PlayTests.StartCastle(1));

        MainPRG next = Harness.StartAtMainMenu();
        next.Tap(Keys.J);                           // Continue, the first item
        next.Until(() => next.Get<int>("game_phase") == 0, 300);   // the castle's intro
        Assert.Equal(1, next.Get<int>("actual_castle"));
        Assert.Equal(54 * 16 + 8, next.entity[0].x);
        Assert.Equal(31 * 16, next.entity[0].y);
    }

    [Fact]
    public void ReachingAStatueWithOneHeartWinsATrophyShownSentToSteamAndSaved()
    {
        string folder = Harness.NewSaveFolder();
        MainPRG game = PlayTests.StartCastle(1);
        game.entity[0].hp = 1;
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        try { WalkIntoTheStatue(game); } finally { Console.SetOut(console); }
        Assert.Contains("TROPHY_THAT_WAS_REALLY_CLOSE", output.ToString());
        Assert.Equal(5, game.Get<int>("DrawTrophy_n"));
        string file = Path.Combine(folder, game.Get<string>("RMS_StoreName"), "data.sav");
        Assert.Equal(1, File.ReadAllBytes(file)[1 + 5]);           // SAVE_TROPHY_START + 5
    }
}
