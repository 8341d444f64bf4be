/*
 * Drives the menus through simulated key taps on the default keyboard map and checks what each
 * screen changes in sound, controls, graphics, trophies and the save. Every test begins with
 * Harness.NewSaveFolder, so it starts with no save. Keys are sent with Type or Tap, and Open waits
 * until the asked menu phase has been reached before the asserts run. Saved values are read from
 * the file on disk through SaveFile, or from memory through GetSavedIntAtPos and saved_data_bytes.
 * A second Harness.Start without a new folder reads the file just written, which proves the
 * setting persists.
 */
using System.IO;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Input;
using AmazingPrincessSarah;
using Xunit;

/// <summary>
/// Each menu screen opened from the main menu with the default keys (W/S move, J OK, K back, L
/// pick), acted on, and left. Menu phases: 3 main, 4 New Game+, 5 delete-save, 6 graphics,
/// 7 apply-confirm, 9 trophies, 11 controls, 12 options, 13 credits.
/// </summary>
public class MenuTests
{
    /// <summary>
    /// Reads the whole save file from the subfolder named by the game's RMS_StoreName inside
    /// folder, so folder must be the one this game was started with.
    /// </summary>
    static byte[] SaveFile(string folder, MainPRG game)
    {
        return File.ReadAllBytes(Path.Combine(folder, game.Get<string>("RMS_StoreName"), "data.sav"));
    }

    [Fact]
    public void OptionsTurnMusicAndSoundsOffWriteThemOnLeavingAndKeepThemAfterARestart()
    {
        string folder = Harness.NewSaveFolder();
        MainPRG game = Harness.StartAtMainMenu();
        // New Game, Trophies, Credits, Options and Exit is the main menu order, so three S steps
        // reach Options.
        game.Type(Keys.S, Keys.S, Keys.S, Keys.J);
        game.Open(12);
        // J turns off the first item, then S and J turn off the second; the asserts below check
        // that music and sound effects both end up off.
        game.Type(Keys.J, Keys.S, Keys.J);
        object sound = game.Get<object>("sound");
        Assert.False(sound.Get<bool>("isPlayMusicAllowed"));
        Assert.False(sound.Get<bool>("isPlaySoundFXAllowed"));
        Assert.Equal(1, SaveFile(folder, game)[32]);        // not written before leaving
        game.Tap(Keys.K);
        game.Open(3);
        // The range 32..34 holds bytes 32 and 33, which are both 0 only after K has left Options.
        Assert.Equal(new byte[] { 0, 0 }, SaveFile(folder, game)[32..34]);

        // No new save folder is made, so this start reads the file written when Options was left.
        sound = Harness.Start().Get<object>("sound");
        Assert.False(sound.Get<bool>("isPlayMusicAllowed"));
        Assert.False(sound.Get<bool>("isPlaySoundFXAllowed"));
    }

    [Fact]
    public void ControlsRebindRefuseAnInvalidMapResetAndSaveForTheNextStart()
    {
        Harness.NewSaveFolder();
        MainPRG game = Harness.StartAtMainMenu();
        game.Type(Keys.S, Keys.S, Keys.S, Keys.J);
        game.Open(12);
        // W from the first item wraps round to the last item.
        game.Type(Keys.W, Keys.J);                           // Controls, the last item
        game.Open(11);
        // The test keeps these array references and reads them after later key presses, so it
        // relies on the menu writing into these same arrays.
        Keys[] temp = game.Get<Keys[]>("temp_control_map_keyboard");
        Keys[] live = game.Get<Keys[]>("control_map_keyboard");
        // Two S steps reach the row for index 3, J waits for a key, and the arrow Up key becomes
        // the new binding.
        game.Type(Keys.S, Keys.S, Keys.J, Keys.Up);         // Up := arrow up
        Assert.Equal(Keys.Up, temp[3]);
        game.Type(Keys.W, Keys.W, Keys.W, Keys.J);          // Save controls
        Assert.Equal(Keys.Up, live[3]);
        Assert.Equal("CONTROLS SAVED", game.Get<string>("DrawInfoText_text"));

        // temp[4..8] covers indices 4 to 7: Down becomes K, index 5 keeps J, and 6 and 7, which
        // both held K, are cleared to None.
        game.Type(Keys.S, Keys.S, Keys.S, Keys.S, Keys.J, Keys.K);  // Down := K, taken from back and fire
        Assert.Equal(new[] { Keys.K, Keys.J, Keys.None, Keys.None }, temp[4..8]);
        // Arrow Up moves the cursor because live[3] was saved as Up before.
        game.Type(Keys.Up, Keys.Up, Keys.Up, Keys.Up, Keys.J);  // Save controls, moving up by arrow now: refused
        Assert.Equal("SOME ACTIONS ARE NOT ASSIGNED", game.Get<string>("DrawInfoText_text"));
        // The refused save leaves the live map unchanged, so Down is still S.
        Assert.Equal(Keys.S, live[4]);
        game.Type(Keys.Up, Keys.J);                         // Reset defaults
        // Reset restores only the map being edited to W, S, J, K, K; the live map keeps the saved
        // Up.
        Assert.Equal(new[] { Keys.W, Keys.S, Keys.J, Keys.K, Keys.K }, temp[3..8]);
        Assert.Equal(Keys.Up, live[3]);
        game.Tap(Keys.K);
        game.Open(12);

        // The next start loads the Up binding that was saved before the reset.
        Assert.Equal(Keys.Up, Harness.Start().Get<Keys[]>("control_map_keyboard")[3]);
    }

    [Fact]
    public void NewGameWithoutASaveShowsTheControlsFirst()
    {
        Harness.NewSaveFolder();
        MainPRG game = Harness.StartAtMainMenu();
        // With no save, New Game opens the controls screen (phase 11) instead of starting a
        // castle.
        game.Tap(Keys.J);
        game.Open(11);
        Assert.True(game.Get<bool>("MenuControls_Update_isGameStartAllowed"));
        game.Tap(Keys.K);
        game.Open(3);
    }

    [Fact]
    public void GraphicsApplyThenKeepSavesAndTheTimeOutReverts()
    {
        Harness.NewSaveFolder();
        MainPRG game = Harness.StartAtMainMenu();
        game.Type(Keys.S, Keys.S, Keys.S, Keys.J);
        game.Open(12);
        // Graphics is the third item on the Options screen.
        game.Type(Keys.S, Keys.S, Keys.J);
        game.Open(6);
        int[] widths = game.Get<int[]>("MenuGraphics_ResAvailableWidth");
        // By default the screen is fullscreen, and the selected resolution matches the viewport's
        // current width.
        Assert.True(game.Get<bool>("MenuGraphics_isFullscreen"));
        Assert.Equal(game.Cx.device.Viewport.Width, widths[game.Get<int>("MenuGraphics_ResSelected")]);
        game.Type(Keys.S, Keys.J);                          // Fullscreen off: 640x360 leads the list
        Assert.Equal(640, game.Get<int[]>("MenuGraphics_ResAvailableWidth")[0]);
        Assert.Equal(360, game.Get<int[]>("MenuGraphics_ResAvailableHeight")[0]);
        game.Type(Keys.W, Keys.J, Keys.W, Keys.J);          // Resolution: the next one; Apply
        game.Open(7);
        // The applied size is kept, so that after the later time-out the test can check the screen
        // went back to it.
        int w = game.Cx.device.Viewport.Width, h = game.Cx.device.Viewport.Height;
        Assert.Equal(game.Get<int[]>("MenuGraphics_ResAvailableWidth")[1], w);
        Assert.False(game.Cx.graphics.IsFullScreen);
        game.Tap(Keys.J);                                   // Keep
        game.Open(12);
        // Keep writes the width at offset 48 and the height at 52, and byte 56 is 0 because
        // fullscreen is off.
        Assert.Equal(w, game.Call("GetSavedIntAtPos", 48));
        Assert.Equal(h, game.Call("GetSavedIntAtPos", 52));
        Assert.Equal(0, game.Get<byte[]>("saved_data_bytes")[56]);

        game.Type(Keys.S, Keys.S, Keys.J);
        game.Open(6);
        game.Type(Keys.S, Keys.J, Keys.S, Keys.S, Keys.J);  // Fullscreen on, Apply
        game.Open(7);
        Assert.True(game.Cx.graphics.IsFullScreen);
        // Setting the counter directly skips the wait; no key is pressed, so the confirmation
        // times out.
        game.Set("menu_phase_counter", 600);                // no answer till the 10 s time-out
        game.Open(6);
        // The time-out returns to the graphics screen (phase 6) and goes back to the windowed mode
        // and width w.
        Assert.False(game.Cx.graphics.IsFullScreen);
        Assert.Equal(w, game.Cx.device.Viewport.Width);
    }

    [Fact]
    public void TrophiesShowTheSelectedTrophyUntilLeft()
    {
        Harness.NewSaveFolder();
        MainPRG game = Harness.StartAtMainMenu();
        game.Type(Keys.S, Keys.J);
        game.Open(9);
        // Two S steps move the selection to trophy 2, which is then the one drawn.
        game.Type(Keys.S, Keys.S);
        Assert.Equal(2, game.Get<int>("DrawTrophy_n"));
        game.Tap(Keys.K);
        game.Open(3);
        // When the screen is left DrawTrophy_n is set back to -1, so no trophy is drawn.
        Assert.Equal(-1, game.Get<int>("DrawTrophy_n"));
    }

    [Fact]
    public void CreditsOpenAndGoBack()
    {
        Harness.NewSaveFolder();
        MainPRG game = Harness.StartAtMainMenu();
        game.Type(Keys.S, Keys.S, Keys.J);
        game.Open(13);
        game.Tap(Keys.K);
        game.Open(3);
    }

    [Fact]
    public void NewGamePlusOffersTheUnlockedModesAndAsksBeforeOverwritingTheSave()
    {
        Harness.NewSaveFolder();
        MainPRG game = Harness.StartAtMainMenu();
        // The arguments are the value, then the save offset.
        game.Call("SetSavedIntAtPos", 2, 176);              // best New Game+ completed: 2
        game.Call("SetSavedIntAtPos", 1, 180);              // last castle completed: 1
        // One frame lets the main menu rebuild its items from the changed save before menu_item is
        // checked.
        game.Frames(1);
        Assert.Equal(new[] { "Continue", "New Game+" }, game.menu_item[..2]);
        game.Type(Keys.S, Keys.J);
        game.Open(4);
        Assert.Equal(new[] { "Classic", "Haunted", "Dizzy", "Locked" }, game.menu_item[..4]);
        game.Type(Keys.W, Keys.W, Keys.W, Keys.W, Keys.J);  // the 4th: locked, stays
        game.Frames(60);
        // After 60 frames the phase is still 4, so choosing the locked mode does not leave the
        // screen.
        Assert.Equal(4, game.Get<int>("menu_phase"));
        game.Type(Keys.W, Keys.J);                          // Dizzy
        game.Open(5);
        // Dizzy, the third listed mode, gives actual_newgame 3.
        Assert.Equal(3, game.Get<int>("actual_newgame"));
    }

    [Fact]
    public void DeleteSaveConfirmationGoesBackOnBackAndOverwritesOnlyOnPick()
    {
        Harness.NewSaveFolder();
        MainPRG game = Harness.StartAtMainMenu();
        // A completed castle puts Continue first, so New Game moves to the second item and must
        // ask before it overwrites the save.
        game.Call("SetSavedIntAtPos", 1, 180);              // last castle completed: 1
        game.Frames(1);
        game.Type(Keys.S, Keys.J);                          // New Game, after Continue
        game.Open(5);
        game.Tap(Keys.K);                                   // K is back and fire both
        Assert.Equal(2, game.Get<int>("menu_exit_code"));   // MENU_EXIT_BACK
        game.Open(3);
        game.Type(Keys.S, Keys.J);
        game.Open(5);
        // L is the pick key, and picking is the only way here to confirm the overwrite.
        game.Tap(Keys.L);
        Assert.Equal(1, game.Get<int>("menu_exit_code"));   // MENU_EXIT_OK: a new game follows
    }

    [Fact]
    public void FreedSoundsAndSongsLoadAgain()
    {
        Harness.NewSaveFolder();
        MainPRG game = Harness.Start();
        object sound = game.Get<object>("sound");
        // Each asset in slot 1 is freed and loaded again; the asserts check that the newly loaded
        // objects are not disposed.
        sound.Call("FreeSoundFX", 1);
        sound.Call("LoadSoundFX", 1, "sound/fx/menu_OK", 1);
        Assert.False(sound.Get<SoundEffect[]>("buffer")[1].IsDisposed);
        sound.Call("FreeMusic", 1);
        sound.Call("LoadMusic", 1, "sound/music/start");
        Assert.False(sound.Get<Song[]>("musics")[1].IsDisposed);
    }

    [Fact]
    public void AScreenWiderThan16By9FitsTheGameToItsHeight()
    {
        Harness.NewSaveFolder();
        MainPRG game = Harness.Start();
        // 640 by 240 is wider than 16:9 (ratio 2.67 against 1.78), so the height limits the scale.
        game.Cx.SetScreenResolution(640, 240, false);
        Assert.Equal(240, game.Cx.device.Viewport.Height);
        // M22 is the vertical scale; multiplied by the 360-row game height it must equal the
        // 240-row viewport, so the whole height fits and the extra width is left over.
        Assert.Equal(240, game.Cx.spriteBatch_matrix.M22 * 360 * 1000, 0.01f);
    }
}
