/*
 * Tests that a landing records the dungeon generator's inputs and that the next landing on that
 * moon reuses them. Day and Game.Land drive the game, and State.Find returns the stored record. A
 * Harmony postfix on RuntimeDungeon.Generate captures the map seed in effect while the interior is
 * built.
 */
using HarmonyLib;

namespace Tests;

public class LayoutTests : World
{
    [Fact]
    public void FreshDayIsRememberedWithItsGeneratorInputs()
    {
        Game.Land(1, 2);
        var rec = State.Find(1);
        // Game.Land's second argument becomes mapSeed, and a first landing is stored as day 1,
        // visit 1.
        Assert.Equal(("Level2Flow", Gen.Seed, 1.2f, 2, Gen.CurrentDungeon.AllTiles.Count, 1, 1),
            (rec.flowName, rec.dunSeed, rec.length, rec.mapSeed, rec.tiles, rec.firstDay, rec.visits));
    }

    [Fact]
    public void BlocklistedFlowAndMoonWithoutScrapAreNotKept()
    {
        // Entries are trimmed and matched without regard to case, so " level1flow" blocks
        // Level1Flow and the empty entry is skipped.
        Plugin.FlowBlocklist.Value = " level1flow, ,Other";
        Day(0, 1);
        // Moon 3 has no scrap, so it is not kept either.
        Day(3, 2);
        Assert.Empty(State.Data.moons);
        Assert.Contains("Level1Flow is on the blocklist; not remembered.", Log.ToString());
    }

    private static readonly System.Collections.Generic.List<int> SeedsWhileGenerating = new();
    /// <summary>
    /// Harmony postfix that records the map seed when each generation finishes.
    /// </summary>
    private static void Generating() => SeedsWhileGenerating.Add(StartOfRound.Instance.randomMapSeed);

    [Fact]
    public void NextLandingGeneratesTheSameInteriorWithTheMapSeedPinned()
    {
        var harmony = new Harmony("tests.layout");
        harmony.Patch(AccessTools.Method(typeof(DunGen.RuntimeDungeon), "Generate"), postfix: new HarmonyMethod(typeof(LayoutTests), nameof(Generating)));
        try
        {
            Day(1, 2);
            var day1 = (Gen.DungeonFlow.name, Gen.Seed, Gen.LengthMultiplier);
            var rec = State.Find(1);
            Game.Land(1, 3);
            Assert.Equal(day1, (Gen.DungeonFlow.name, Gen.Seed, Gen.LengthMultiplier));
            Assert.Equal(rec.tiles, Gen.CurrentDungeon.AllTiles.Count);
            Assert.True(Gen.RestrictDungeonToBounds);
            Assert.True((Gen.TilePlacementBounds.size - new Vector3(240f, 72f, 240f)).sqrMagnitude < 1e-6f);
            // Both generations ran with seed 2: the fresh day used its own seed, and the replay
            // had the remembered seed pinned in place of 3.
            Assert.Equal(new[] { 2, 2 }, SeedsWhileGenerating);
            // Once generation is done, the round's own seed 3 is back.
            Assert.Equal(3, StartOfRound.Instance.randomMapSeed);
            Assert.Equal(2, rec.visits);
        }
        finally { harmony.UnpatchAll("tests.layout"); SeedsWhileGenerating.Clear(); }
    }

    [Fact]
    public void AnotherTileCountIsOnlyWarnedAbout()
    {
        Day(0, 1);
        Gen.DungeonFlow.BaseTileCount = 20;
        // Changes both the generator's flow and the level's flow so the replay builds a different
        // tile count; this only logs a warning and still counts as the second visit.
        RoundManager.Instance.dungeonFlowTypes[0].dungeonFlow.BaseTileCount = 20;
        Game.Land(0, 3);
        Assert.Contains($"41 Experimentation: the facility came out with {Gen.CurrentDungeon.AllTiles.Count} tiles, {State.Find(0).tiles} on day 1.", Log.ToString());
        Assert.Equal(2, State.Find(0).visits);
    }

    [Fact]
    public void BlocklistedOrUninstalledFlowIsForgottenAndTheLatterListedAsLost()
    {
        Day(0, 1);
        Day(1, 2);
        Plugin.FlowBlocklist.Value = "Level1Flow";
        // Blocklisting a remembered flow drops the record without putting the moon on the lost
        // list.
        RoundManager.Instance.LoadNewLevel(3, Game.Level(0));
        Assert.Contains("41 Experimentation: Level1Flow is on the blocklist; starting fresh.", Log.ToString());
        Assert.Null(State.Find(0));
        Assert.Empty(State.Data.lost);

        // Renaming the flow leaves the remembered name unknown, so moon 1 goes on the lost list.
        RoundManager.Instance.dungeonFlowTypes[1].dungeonFlow.name = "Level2Flow v2";
        RoundManager.Instance.LoadNewLevel(5, Game.Level(1));
        Assert.Null(State.Find(1));
        Assert.Equal(new[] { 1 }, State.Data.lost);
        Assert.Contains("220 Assurance: FACILITY LOST, Level2Flow is no longer installed; starting fresh.", Log.ToString());
    }
}
