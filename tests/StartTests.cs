/*
 * Checks the first frames of a run and two helpers of the screen context. After one frame the
 * device exists, with the logo showing and no game running; the logo then leads to the intro, and
 * the intro to the main menu with its default items. Clear3d and Sqrt are checked with fixed
 * inputs.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using AmazingPrincessSarah;
using System.Linq;
using Xunit;

public class StartTests
{
    [Fact]
    public void TheFirstFrameInitializesTheScreenAndShowsTheLogo()
    {
        Harness.NewSaveFolder();
        MainPRG game = Harness.Start();
        Assert.NotNull(game.Cx.device);
        Assert.Equal(0, game.Get<int>("menu_phase"));   // MENU_SHOW_LOGO
        Assert.Equal(-1, game.Get<int>("game_phase"));  // NO_GAME
    }

    [Fact]
    public void TheLogoAndTheIntroLeadToTheMainMenu()
    {
        Harness.NewSaveFolder();
        MainPRG game = Harness.Start();
        game.Until(() => game.Get<int>("menu_phase") == 1);   // MENU_INTRO after the logo
        game.Frames(600);                                   // the intro can't be skipped yet
        game.Tap(Keys.J);
        game.Until(() => game.Get<int>("menu_phase") == 3);   // MENU_MAIN
        // With no save there is no Continue, so the main menu starts with New Game.
        Assert.Equal(new[] { "New Game", "Trophies", "Credits", "Options", "Exit" },
            game.menu_item[..game.Get<int>("menu_n_item")]);
    }

    [Fact]
    public void TheScreenIsClearedToTheColourAskedAndSquareRootsRoundDown()
    {
        Harness.NewSaveFolder();
        MainPRG game = Harness.Start();
        game.Cx.Clear3d(0x00FF00FF);
        // 0x00FF00FF is read as red, green, blue, alpha from the high byte down, which gives 0,
        // 255, 0, 255.
        Assert.Equal(new Color(0, 255, 0, 255), game.Cx.Get<Color>("Clear3d_color"));
        // Results are whole numbers rounded down, so 15 gives 3 and 16 gives 4.
        Assert.Equal(new[] { 0, 1, 1, 1, 2, 3, 4 }, new[] { 0, 1, 2, 3, 4, 15, 16 }.Select(i => game.Cx.Sqrt(i)));
    }
}
