using System.IO;
using Microsoft.Xna.Framework.Input;
using AmazingPrincessSarah;
using Xunit;

public class PlayTests
{
    /// <summary>Starts the game and begins castle c through BeginGame, as the menus do.</summary>
    internal static MainPRG StartCastle(int c)
    {
        MainPRG game = Harness.Start();
        game.Tap(Keys.J);                           // the first key picks the keyboard
        game.Set("actual_newgame", 1);
        game.Set("actual_castle", c);
        game.Call("BeginGame");
        game.Until(() => game.Get<int>("game_phase") == 1, 300);   // GAME_LEVEL_MIDDLE
        return game;
    }

    [Fact]
    public void ANewGameReachesCastle0AndSarahMovesWhileRightIsHeld()
    {
        Harness.NewSaveFolder();
        MainPRG game = Harness.Start();
        game.Tap(Keys.J);
        game.Call("SetMenuPhase", 3);               // MENU_MAIN, past the logo and the intro
        game.Until(() => game.Get<float>("menu_blend") == 10000);
        game.Tap(Keys.J);                           // New Game
        game.Until(() => game.Get<int>("menu_phase") == 11);       // MENU_CONTROLS on a first run
        game.Until(() => game.Get<float>("menu_blend") == 10000);
        game.Tap(Keys.J);
        game.Until(() => game.Get<int>("game_phase") == 1);
        Assert.Equal(0, game.Get<int>("actual_castle"));
        float x = game.entity[0].x;
        Harness.Hold(Keys.D);
        game.Frames(30);
        Harness.Hold();
        Assert.True(game.entity[0].x > x + 48);
    }

    [Fact]
    public void SolidTilesHoldSarahUpAndStopHer()
    {
        Harness.NewSaveFolder();
        MainPRG game = StartCastle(0);
        Entity sarah = game.entity[0];
        sarah.y -= 100;
        game.Frames(60);
        Assert.InRange(sarah.y, 35 * 16, 35 * 16 + 1);  // back on the ground, row 35
        Harness.Hold(Keys.D);
        game.Frames(90);
        Harness.Hold();
        Assert.InRange(sarah.x, 13 * 16, 14 * 16 - 6);   // against the step at column 14
    }

    [Fact]
    public void AnEnemyHurtsSarahAndLosingAllHealthFailsTheCastle()
    {
        Harness.NewSaveFolder();
        MainPRG game = StartCastle(1);
        Entity sarah = game.entity[0];
        int max_hp = sarah.hp;
        Harness.Hold(Keys.D);
        game.Until(() => sarah.hp < max_hp, 600);   // the skeleton from column 28
        Harness.Hold();
        Assert.Equal(max_hp - 3, sarah.hp);
        sarah.hp = 1;
        Harness.Hold(Keys.D);                       // on to the zombie
        game.Until(() => game.Get<int>("game_phase") == 4, 1200);  // GAME_LEVEL_FAILED
        Harness.Hold();
        Assert.Equal(0, sarah.hp);
        game.Until(() => game.Get<int>("game_phase") == 0, 300);   // the castle begins again
        Assert.Equal(max_hp, sarah.hp);
        Assert.Equal(4 * 16, sarah.x);
    }

    [Fact]
    public void TheExitEndsTheCastleAndTheNextCastleLoads()
    {
        Harness.NewSaveFolder();
        MainPRG game = StartCastle(1);
        Entity sarah = game.entity[0];
        sarah.x = 211 * 16 + 8;                     // in the way out of the shaft, past its wall
        sarah.y = 159 * 16;
        Harness.Hold(Keys.D);
        game.Until(() => game.Get<int>("game_phase") == 6, 120);   // GAME_LEVEL_COMPLETED
        Harness.Hold();
        Assert.Equal(1, game.Call("GetSavedIntAtPos", 180));       // last castle completed
        game.Until(() => game.Get<int>("actual_castle") == 2, 1000);
        Assert.Equal(0, game.Get<int>("game_phase"));              // castle 2's intro
    }

    [Fact]
    public void ASaveStatueSavesAtOnceAndTheCastleBeginsAgainThere()
    {
        string folder = Harness.NewSaveFolder();
        MainPRG game = StartCastle(1);
        Entity sarah = game.entity[0];
        sarah.x = 51 * 16;
        sarah.hp = 5;
        Harness.Hold(Keys.D);                       // into the statue at column 54
        game.Until(() => (int)game.Call("GetSavedIntAtPos", 192) == 1, 120);
        Harness.Hold();
        Assert.Equal(sarah.max_hp, sarah.hp);
        string file = Directory.GetFiles(folder, "data.sav", SearchOption.AllDirectories)[0];
        byte[] saved = File.ReadAllBytes(file);
        Assert.Equal(new byte[] { 0, 0, 0, 1 }, saved[192..196]);  // instant save on disk
        Assert.Equal(54 * 16 + 8, game.Call("GetSavedIntAtPos", 200));
        game.Call("BeginGame");                     // as a failed castle begins again
        Assert.Equal(54 * 16 + 8, sarah.x);
        Assert.Equal(31 * 16, sarah.y);
    }

    [Fact]
    public void AnEmptyMapIsBuiltAndATileChangeMarksTheTextureItStandsInForRedrawing()
    {
        GameMap map = new GameMap(96, 64, 2);       // the width, height and layers constructor
        Assert.Equal(0, map.GetTileAtPosition(95, 63, 1));
        map.areRTTImagesValid = true;
        map.SetTileAtPosition(32, 40, 0, 7);        // the first column of the second texture column
        Assert.True((bool)map.Call("UpdateRTTImages_isZoneCorrupted", 32, 32, 64, 64));
        Assert.False((bool)map.Call("UpdateRTTImages_isZoneCorrupted", 64, 32, 96, 64));
    }

    [Fact]
    public void WithEveryEntitySlotTakenSpawnsAreDroppedWithoutACrash()
    {
        Harness.NewSaveFolder();
        MainPRG game = StartCastle(1);
        Entity sarah = game.entity[0];
        foreach (Entity e in game.entity)
            if (e.type == 0)
                e.type = 2;                         // every slot taken, as after an explosion
        Assert.Equal(-1, game.Call("GenerateActor", 16, 200, sarah.x, sarah.y));
        Entity seeder = game.entity[1];
        seeder.subtype = 256;                       // drops a bat once on screen
        seeder.son = -1;
        seeder.x = sarah.x;
        seeder.y = sarah.y;
        game.Set("game_phase_counter", 200);
        game.Call("UpdateSeederBlock", 1, false);
        Assert.Equal(-1, seeder.son);
        sarah.set_status(256);                      // her helper comes at the status' 4th update
        sarah.status_counter = 4;
        game.Call("UpdateSarah");
    }
}
