using Microsoft.Xna.Framework.Input;
using AmazingPrincessSarah;
using Xunit;

public class StartTests
{
    [Fact]
    public void TheFirstFrameInitializesTheScreenAndShowsTheLogo()
    {
        Harness.NewSaveFolder();
        using (MainPRG game = Harness.Start())
        {
            Assert.NotNull(game.Cx.device);
            Assert.Equal(0, game.Get<int>("menu_phase"));   // MENU_SHOW_LOGO
            Assert.Equal(-1, game.Get<int>("game_phase"));  // NO_GAME
        }
    }
}
