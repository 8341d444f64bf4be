/*
 * Checks the rules beneath the menus by calling MainPRG members directly instead of pressing keys.
 * Values are written, then stored with RMS_UpdateSavedData, and a later Harness.Start in the same
 * save folder must read every one of them back. Trophy reports are found by capturing console
 * output through SteamOutput. The control-map checks edit the temporary maps and ask whether the
 * current map is valid.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework.Input;
using AmazingPrincessSarah;
using Xunit;

/// <summary>
/// The rules beneath the menus: what goes into the save comes back at the next start, trophies
/// are kept and reach Steam's stand-in, and a controls map is valid only when complete.
/// </summary>
public class SaveTests
{
    /// <summary>
    /// Names of the offset constants; each one is read from the game at run time, so the test
    /// follows the save layout as the game defines it.
    /// </summary>
    static readonly string[] IntFields = {
        "SAVE_OFFSET_BEST_NEWGAME_COMPLETED", "SAVE_OFFSET_LAST_CASTLE_COMPLETED",
        "SAVE_OFFSET_EXP_LEVEL", "SAVE_OFFSET_EXP_POINTS", "SAVE_OFFSET_INSTANT_SAVE_STATUS",
        "SAVE_OFFSET_INSTANT_SAVE_NEWGAME_N", "SAVE_OFFSET_INSTANT_SAVE_POS_X",
        "SAVE_OFFSET_INSTANT_SAVE_POS_Y", "SAVE_OFFSET_INSTANT_SAVE_ELAPSED_TIME",
        "SAVE_OFFSET_INSTANT_SAVE_KILLED_ENEMIES", "SAVE_OFFSET_INSTANT_SAVE_PARTIAL_EXP_POINTS" };

    /// <summary>
    /// Sends console output to a buffer while action runs, and restores the old writer in finally
    /// even when action throws.
    /// </summary>
    static string SteamOutput(Action action)
    {
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        try { action(); } finally { Console.SetOut(console); }
        return output.ToString();
    }

    [Fact]
    public void EveryFieldOfTheSaveReadsBackAsWrittenAtTheNextStart()
    {
        Harness.NewSaveFolder();
        MainPRG game = Harness.Start();
        game.Call("SetMusicStatus", false);
        game.Call("SaveScreenSettings", 1280, 720, false, true);
        Keys[] keys = game.Get<Keys[]>("control_map_keyboard");
        JoystickButtons[] buttons = game.Get<JoystickButtons[]>("control_map_joystick");
        // Acts 1 to 11 get the keys F2 to F12 and the buttons 12 down to 2; index 0 is left
        // unchanged.
        for (int act = 1; act < 12; act++) {
            keys[act] = Keys.F1 + act;
            buttons[act] = (JoystickButtons)(13 - act);
        }
        game.Call("SaveControls", false);
        for (int i = 0; i < IntFields.Length; i++)
            game.Call("SetSavedIntAtPos", (i - 5) * 0x1234567, game.Get<int>(IntFields[i]));
        // Writes the values held in memory to the save file, so that the next start can read them.
        game.Call("RMS_UpdateSavedData");

        MainPRG next = Harness.Start();
        Assert.False(next.Get<object>("sound").Get<bool>("isPlayMusicAllowed"));
        Assert.True(next.Get<object>("sound").Get<bool>("isPlaySoundFXAllowed"));
        Assert.Equal(1280, next.Cx.device.Viewport.Width);
        Assert.Equal(720, next.Cx.device.Viewport.Height);
        Assert.False(next.Cx.graphics.IsFullScreen);
        Assert.True(next.Cx.isUsingBilinearFiltering);
        Assert.Equal(keys, next.Get<Keys[]>("control_map_keyboard"));
        Assert.Equal(buttons, next.Get<JoystickButtons[]>("control_map_joystick"));
        for (int i = 0; i < IntFields.Length; i++)
            Assert.Equal((i - 5) * 0x1234567, next.Call("GetSavedIntAtPos", next.Get<int>(IntFields[i])));
    }

    [Fact]
    public void AWonTrophyIsShownSentToSteamKeptAndSentAgainAtTheNextStart()
    {
        Harness.NewSaveFolder();
        MainPRG game = Harness.Start();
        // Trophy 7 is reported under TROPHY_COMBO_KILL, and its notice is set up to be drawn.
        Assert.Contains("TROPHY_COMBO_KILL", SteamOutput(() => game.Call("SetTrophyWin", 7)));
        Assert.Equal(7, game.Get<int>("DrawTrophy_n"));
        game.Frames(10);
        game.Call("SetTrophyWin", 7);                       // won before: no new notice
        // After 10 frames the counter still reads 10, so winning the trophy a second time does not
        // restart its notice.
        Assert.Equal(10, game.Get<int>("DrawTrophy_counter"));
        game.Call("RMS_UpdateSavedData");

        MainPRG next = null;
        // Starting again reports the kept trophy a second time.
        Assert.Contains("TROPHY_COMBO_KILL", SteamOutput(() => next = Harness.StartAtMainMenu()));
        Assert.True((bool)next.Call("isTrophyWon", 7));
        Assert.False((bool)next.Call("isTrophyWon", 8));
    }

    [Fact]
    public void ControlsAreValidOnlyWhileEveryActUpToPauseHasAKeyAndAButton()
    {
        Harness.NewSaveFolder();
        MainPRG game = Harness.Start();
        game.Call("MenuControls_SetItem");                  // the maps to edit start as the defaults
        Func<bool> valid = () => (bool)game.Call("MenuControls_Update_AreControlsValid");
        Assert.True(valid());
        // Giving B to act 5 takes it from act 6, which is left with no button.
        game.Call("MenuControls_Update_AssignJoystickButtonToTempControlMap", 5, JoystickButtons.B);
        Assert.Equal(JoystickButtons.None, game.Get<JoystickButtons[]>("temp_control_map_joystick")[6]);
        Assert.False(valid());                              // back lost B to jump
        game.Call("MenuControls_Update_AssignJoystickButtonToTempControlMap", 6, JoystickButtons.A);
        Assert.True(valid());
        // Esc goes to act 10 and is taken from act 9.
        game.Call("MenuControls_Update_AssignKeyToTempControlMap", 10, Keys.Escape);
        Assert.False(valid());                              // pause lost Esc to cheat
        game.Call("MenuControls_Update_AssignKeyToTempControlMap", 9, Keys.P);
        Assert.True(valid());                               // cheat and fast-forward are not checked
    }
}
