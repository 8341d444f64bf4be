using System;
using Microsoft.Xna.Framework.Input;
using AmazingPrincessSarah;
using Xunit;

/// <summary>
/// Boss fights. Castles 2 and 5 pose their bosses from the Spine skeletons in Content/boss; the
/// boss code moves them by their bones and changes action when an animation ends.
/// </summary>
public class BossTests
{
    const int BOSS = 524288;                        // ENTITY_TYPE_BOSS

    /// <summary>Begins castle c as the menus do and walks Sarah from (x, row) into the boss
    /// trigger, then runs its cut-scene to the fight.</summary>
    static MainPRG StartBossFight(int c, int x, int row)
    {
        MainPRG game = Harness.StartAtMainMenu();
        game.Set("actual_newgame", 1);
        game.Set("actual_castle", c);
        game.Call("BeginGame");
        game.Until(() => game.Get<int>("game_phase") == 1, 300);   // GAME_LEVEL_MIDDLE
        game.entity[0].x = x * 16;
        game.entity[0].y = row * 16;
        Harness.Hold(Keys.D);
        game.Until(() => game.Get<int>("game_phase") == 3, 120);   // GAME_CUTSCENE
        Harness.Hold();
        game.Until(() => game.Get<int>("game_phase") == 1, 2000);
        return game;
    }

    static Entity Boss(MainPRG game, int subtype)
    {
        return Array.Find(game.entity, e => e.type == BOSS && e.subtype == subtype);
    }

    [Fact]
    public void TheShaftBossIsPosedFromItsSkeletonAndClimbsWhenItsIdleEnds()
    {
        Harness.NewSaveFolder();
        MainPRG game = StartBossFight(2, 192, 62);
        Entity boss = Boss(game, 1);
        Assert.NotNull(game.bossSkeleton.FindBone("top_arm_left_wall_point"));
        float y = boss.y;
        game.Until(() => boss.status == 64, 1200);  // an idle ended: the walk up the shaft
        game.Until(() => boss.status == 16, 300);   // the walk ended: idle again
        Assert.Equal(y - 128, boss.y, 0.01f);       // by its head bone's whole rise
    }

    [Fact]
    public void SarahOnTheTopLedgeWoundsTheShaftBossAtRestAndItsDeathOpensTheExit()
    {
        Harness.NewSaveFolder();
        MainPRG game = StartBossFight(2, 192, 62);
        Entity sarah = game.entity[0], boss = Boss(game, 1);
        sarah.x = 206 * 16;                         // on the top ledge, as the platform leaves her
        sarah.y = 9 * 16;
        game.Call("ResetCamera");
        game.Until(() => boss.y < 13 * 16 && boss.status == 16, 2400);  // climbed to rest
        int hp = sarah.hp, boss_hp = boss.hp;
        game.Tap(Keys.K);
        game.Frames(120);
        Assert.True(boss.hp < boss_hp);             // her sword reaches its box below the ledge
        Assert.Equal(hp, sarah.hp);                 // and the box does not reach her
        boss.hp = 1;
        game.Tap(Keys.K);
        Assert.Equal(8192, boss.status);            // dying
        game.Until(() => game.Get<int>("game_cut_scene") == 2 && game.Get<int>("game_phase") == 1, 1200);
        Harness.Hold(Keys.D);                       // through the wall cut-scene 2_2 opened
        game.Until(() => game.Get<int>("game_phase") == 6, 300);   // GAME_LEVEL_COMPLETED
        Harness.Hold();
    }

    [Fact]
    public void TheKnightsThrownHeadFallsIntoTheHallAndReturns()
    {
        Harness.NewSaveFolder();
        MainPRG game = StartBossFight(5, 127, 199);
        Entity knight = Boss(game, 1);
        game.entity[0].hp = 999;                    // the falling head aims at her
        knight.set_status(33554432);                // the head throw, set as its action pick does
        knight.status_counter = -1;                 // (which runs after the frame's count)
        knight.extra = 0;
        game.bossAnimState.SetAnimation("headthrow", false);
        game.Until(() => Boss(game, 2) != null, 10);
        game.Until(() => Boss(game, 2) == null, 600);   // thrown, fallen, back on the body
        game.Until(() => knight.status == 16, 200);     // the throw played out: idle again
    }

    [Fact]
    public void TheLastBossFallsAndTheGameEndsUnlockingNewGamePlus()
    {
        Harness.NewSaveFolder();
        MainPRG game = StartBossFight(5, 127, 199);
        Entity sarah = game.entity[0], knight = Boss(game, 1);
        knight.hp = 1;
        sarah.x = knight.x + knight.cbox_x1 - 20;   // beside it, facing it
        sarah.isLeftFacing = false;
        game.Tap(Keys.K);
        Assert.Equal(8192, knight.status);
        game.Until(() => game.Get<int>("game_cut_scene") == 2, 800);   // after its fall, the ending
        game.Until(() => game.Get<int>("game_phase") == 6, 1500);      // the game completed screen
        Assert.Equal(1, game.Call("GetSavedIntAtPos", 176));           // best New Game+ completed
        game.Until(() => game.Get<int>("game_phase") == -1, 1500);     // NO_GAME: the menus again
        game.Open(3);                                                  // the main menu
        Assert.Equal("New Game+", game.menu_item[0]);
    }
}
