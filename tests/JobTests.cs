using System.Collections.Generic;
using System.IO;
using System.Linq;
using MoraMod;
using RimWorld;
using Verse;
using Xunit;
using Record = Verse.Record;

// One class, so the tests run one at a time on the stand-in's shared game state.
public class JobTests
{
    const string Royalty = "Ludeon.RimWorld.Royalty", Anomaly = "Ludeon.RimWorld.Anomaly",
        Ideology = "Ludeon.RimWorld.Ideology", Biotech = "Ludeon.RimWorld.Biotech";
    Map map;
    ThingWithComps stone;

    /// <summary>
    /// Load clears the defs, the log, the open windows and the tick count. Seeding after it and
    /// before the map is made gives every run of a test the same random draws.
    /// </summary>
    void Start(params string[] dlc)
    {
        LoadedModManager.Load(dlc);
        Rand.Seed = 7;
        map = new Map(50);
    }

    void Tick(int n) { for (int i = 0; i < n; i++) Find.TickManager.DoSingleTick(); }

    List<ThingWithComps> All(string def) => map.AllThings.OfType<ThingWithComps>().Where(t => t.def.defName == def).ToList();
    /// <summary>
    /// Sums stack counts across all stacks, so one stack of 4 and one of 5 count as 9.
    /// </summary>
    int Count(string def) => All(def).Sum(t => t.stackCount);
    /// <summary>
    /// Starting from a log index lets a test look only at what a single step recorded.
    /// </summary>
    List<Record> Logged(string kind, int from = 0) => Find.Log.Skip(from).Where(r => r.kind == kind).ToList();

    Comp_YanshenStone PlacedStone(params string[] dlc)
    {
        Start(dlc);
        // The stone exists once tick 61 has run; the first test finds none after 60 ticks.
        Tick(61);
        stone = All("YanshenStone").Single();
        return stone.GetComp<Comp_YanshenStone>();
    }

    /// <summary>
    /// Single throws unless the stone offers exactly one gizmo.
    /// </summary>
    Command_Action Gizmo => (Command_Action)stone.GetGizmos().Single();
    /// <summary>
    /// The click opens a dialog, and the option is then picked on the top window, which must be
    /// that dialog.
    /// </summary>
    void Choose(int option) { Gizmo.action(); ((Dialog_NodeTree)Find.WindowStack.Windows.Last()).Choose(option); }

    Thing Spawn(string def, int count, int dx, int dz, IntVec3? at = null)
    {
        Thing t = ThingMaker.MakeThing(ThingDef.Named(def));
        t.stackCount = count;
        // Offsets count from the stone, or from the given cell; for example, (1, 0) puts a stack
        // one cell along x from it.
        return GenSpawn.Spawn(t, (at ?? stone.Position) + new IntVec3(dx, 0, dz), map);
    }

    [Fact]
    public void StoneIsPlacedOnceNearTheCentreAfter60Ticks()
    {
        Start();
        Tick(60);
        // Up to tick 60 nothing is placed. By tick 160 exactly one stone stands within ten cells
        // of the centre (25, 25) on both axes.
        Assert.Empty(All("YanshenStone"));
        Tick(100);
        IntVec3 p = All("YanshenStone").Single().Position;
        Assert.InRange(p.x, 15, 34);
        Assert.InRange(p.z, 15, 34);
    }

    [Fact]
    public void StoneFallsBackToADropSpotWhenTheCentreIsRoofed()
    {
        Start();
        // The roof covers cells 14 to 35 on both axes, which includes every cell the first test
        // allows, so the stone has to come from an unroofed drop spot.
        for (int x = 14; x < 36; x++) for (int z = 14; z < 36; z++) map.roofGrid.Add(new IntVec3(x, 0, z));
        Tick(61);
        IntVec3 p = All("YanshenStone").Single().Position;
        Assert.True(p.InBounds(map) && !p.Roofed(map));
    }

    [Fact]
    public void TouchingAwakensTheStone()
    {
        Comp_YanshenStone comp = PlacedStone(Royalty);
        Assert.Equal("观察巨石", Gizmo.defaultLabel);
        // With Royalty active, option 0 fires a resource pod crash, two letters and one effect,
        // raises hit points and power, swaps the gizmo and closes the dialog.
        Choose(0);
        Assert.Equal("ResourcePodCrash", Logged("incident").Single().def);
        Assert.Equal(new[] { "巨石觉醒", "磐岩的呼唤" }, Logged("letter").Select(r => r.text));
        Assert.Single(Logged("effect"));
        Assert.Equal(1000, stone.MaxHitPoints);
        Assert.Equal(500, stone.GetComp<CompPowerTrader>().PowerOutput);
        Assert.Equal("岩石共鸣", Gizmo.defaultLabel);
        Assert.Empty(Find.WindowStack.Windows);
    }

    [Fact]
    public void LeavingChangesNothingAndOtherFactionsSeeNoGizmo()
    {
        PlacedStone(Royalty);
        Choose(1);
        // Option 1 records nothing and leaves the gizmo unchanged.
        Assert.Empty(Find.Log);
        Assert.Equal("观察巨石", Gizmo.defaultLabel);
        // The gizmo shows for the player's faction and disappears for any other faction.
        stone.SetFaction(Faction.OfPlayer);
        Assert.Single(stone.GetGizmos());
        stone.SetFaction(new Faction());
        Assert.Empty(stone.GetGizmos());
    }

    [Fact]
    public void ResonanceTakesNineMoraNearestFirstAndSplitsTheLast()
    {
        Comp_YanshenStone comp = PlacedStone();
        Choose(0);
        // The squared distances are 1, 5 and 18. All 4 from the nearest stack are taken,
        // destroying it, and 5 more come from the 7, leaving 2. The farthest stack is untouched.
        Thing near = Spawn("Mora", 4, 1, 0), next = Spawn("Mora", 7, 2, 1), far = Spawn("Mora", 9, 3, 3);
        Gizmo.action();
        Assert.True(near.Destroyed);
        Assert.Equal(2, next.stackCount);
        Assert.Equal(9, far.stackCount);
        Assert.Equal(1, comp.accumulatedOfferings);
    }

    [Fact]
    public void ResonanceSkipsBurningStacksAndTakesNothingFromAShortPile()
    {
        Comp_YanshenStone comp = PlacedStone();
        Choose(0);
        Thing burning = Spawn("Mora", 9, 1, 0), free = Spawn("Mora", 8, 0, 2), outside = Spawn("Mora", 9, 5, 1);
        // The fire on the first stack's cell makes that stack burning, so it is skipped. The 8
        // left in reach fall short of 9, so nothing is taken and a rejecting message is logged
        // instead.
        Spawn("Fire", 1, 1, 0);
        Gizmo.action();
        Assert.Equal(new[] { 9, 8, 9 }, new[] { burning, free, outside }.Select(t => t.stackCount));
        Assert.Equal("RejectInput", Logged("message").Single().def);
        Assert.Equal(0, comp.accumulatedOfferings);
    }

    [Fact]
    public void EachOfferingGivesAYanshenCoin()
    {
        PlacedStone();
        Choose(0);
        Spawn("Mora", 9, 0, 1);
        Gizmo.action();
        Assert.Equal(1, Count("YanshenCoin"));
    }

    [Fact]
    public void DlcRewardsComeOnlyWithTheirDlcAndLevel()
    {
        foreach (var (dlc, level, coins, extras) in new[] {
            (new[] { Anomaly, Royalty, Ideology }, 10, 2, true), (new[] { Anomaly, Royalty, Ideology }, 1, 1, false), (new string[0], 10, 1, false) })
        {
            Comp_YanshenStone comp = PlacedStone(dlc);
            comp.currentLevel = level;
            // These totals keep the level fixed over 100 offerings: 200 is already past the last
            // rise at 126, and -1000 ends at -900, still below the first rise at 3.
            comp.accumulatedOfferings = level == 10 ? 200 : -1000;
            for (int i = 0; i < 100; i++) comp.ReceiveOffering();
            // Two coins per offering come only with Anomaly, Royalty and Ideology at level 10, and
            // one otherwise. The extra items appear only in that same case.
            Assert.Equal(100 * coins, Count("YanshenCoin"));
            foreach (string extra in new[] { "Bioferrite", "Shard", "Yanshen_PsylinkStone" })
                Assert.Equal(extras, Count(extra) > 0);
        }
    }

    [Fact]
    public void ThirdOfferingRaisesTheLevelAndItsStats()
    {
        Comp_YanshenStone comp = PlacedStone();
        for (int i = 0; i < 3; i++) comp.ReceiveOffering();
        // After three offerings the stone is at level 2 with raised hit points, beauty, glow and
        // power. A fresh stone still shows beauty 15 and glow 1, so the changes stay on this stone
        // alone.
        Assert.Equal(2, comp.currentLevel);
        Assert.Equal(2000, stone.MaxHitPoints);
        Assert.Equal(30, stone.GetStatValue(StatDefOf.Beauty));
        Assert.Equal(5, stone.GetComp<CompGlower>().Props.glowRadius);
        Assert.Equal(1000, stone.GetComp<CompPowerTrader>().PowerOutput);
        var other = (ThingWithComps)Spawn("YanshenStone", 1, 5, 5);
        Assert.Equal((15f, 1f), (other.GetStatValue(StatDefOf.Beauty), other.GetComp<CompGlower>().Props.glowRadius));
        Assert.Equal(6, Count("YanshenCoin"));
        Assert.Equal("磐岩巨石升至第 2 级！", Logged("message").Single().text);
    }

    [Fact]
    public void LevelsFollowTheRunningTotalsUpToTen()
    {
        Comp_YanshenStone comp = PlacedStone();
        var rises = new List<int>();
        for (int n = 1; n <= 140; n++)
        {
            int before = comp.currentLevel;
            comp.ReceiveOffering();
            if (comp.currentLevel != before) rises.Add(n);
        }
        // The gaps between rises are 3, 5, 7, 9, 12, 15, 20, 25 and 30. The ninth rise, at
        // offering 126, reaches level 10, and the last 14 offerings change nothing.
        Assert.Equal(new[] { 3, 8, 15, 24, 36, 51, 71, 96, 126 }, rises);
        Assert.Equal(10, comp.currentLevel);
        Assert.Equal(50, stone.GetComp<CompGlower>().Props.glowRadius);
    }

    [Fact]
    public void AwakenedOfferingsBringMeteoritesAShipChunkOrNothing()
    {
        Comp_YanshenStone comp = PlacedStone();
        Choose(0);
        var seen = new HashSet<string>();
        for (int i = 0; i < 40; i++)
        {
            int from = Find.Log.Count;
            comp.ReceiveOffering();
            string letter = Logged("letter", from).SingleOrDefault()?.text ?? "none";
            List<string> incidents = Logged("incident", from).Select(r => r.def).Distinct().ToList();
            // Each awakened offering brings one letter with its matching incident, the other
            // letter with its incident, or no letter and no incident. With seed 7, 40 offerings
            // show all three outcomes.
            Assert.Equal(letter == "巨石波纹" ? new[] { "MeteoriteImpact" } : letter == "巨石牵引" ? new[] { "ShipChunkDrop" } : new string[0], incidents);
            seen.Add(letter);
        }
        Assert.Equal(3, seen.Count);
        comp.accumulatedOfferings = -1000;
        comp.currentLevel = 1;
        int start = Find.Log.Count;
        for (int i = 0; i < 100; i++) comp.ReceiveOffering();
        // Back at level 1 with a low total, some offerings still bring a letter, but at most 20 of
        // 100.
        Assert.InRange(Logged("letter", start).Count, 1, 20);
    }

    [Fact]
    public void KilledStoneBlastsAndLeavesNineMora()
    {
        PlacedStone();
        IntVec3 at = stone.Position;
        stone.Destroy(DestroyMode.KillFinalize);
        Record blast = Logged("explosion").Single();
        // The kill blast is a Bomb of radius 4.5 centred on the stone's cell, and a stack of 9
        // Mora is left there.
        Assert.Equal((at, 4.5f, "Bomb"), (blast.pos, blast.radius, blast.def));
        Assert.Equal(at, All("Mora").Single(t => t.stackCount == 9).Position);
    }

    [Fact]
    public void SaveAndLoadKeepTheStoneAndRebuildItsStats()
    {
        Comp_YanshenStone comp = PlacedStone();
        Choose(0);
        for (int i = 0; i < 3; i++) comp.ReceiveOffering();
        string file = Path.GetTempFileName();
        GameDataSaveLoader.SaveGame(file);
        // Loading with no DLC ids clears the defs, log and windows before the save is read back.
        LoadedModManager.Load();
        map = GameDataSaveLoader.LoadGame(file);
        Tick(5);
        stone = All("YanshenStone").Single();
        comp = stone.GetComp<Comp_YanshenStone>();
        // The level, the total and the awakened gizmo return from the save, and hit points, beauty
        // and power must match the level-2 values again.
        Assert.Equal((2, 3, "岩石共鸣"), (comp.currentLevel, comp.accumulatedOfferings, Gizmo.defaultLabel));
        Assert.Equal(2000, stone.MaxHitPoints);
        Assert.Equal(30, stone.GetStatValue(StatDefOf.Beauty));
        Assert.Equal(1000, stone.GetComp<CompPowerTrader>().PowerOutput);
    }

    ThingWithComps Construct(params string[] dlc)
    {
        Start(dlc);
        // The construct stands on the map centre, so later offsets count from (25, 0, 25).
        return (ThingWithComps)Spawn("YanshenConstruct", 1, 0, 0, map.Center);
    }

    [Fact]
    public void UsedConstructDropsChunksAndVanishes()
    {
        ThingWithComps construct = Construct(Royalty);
        construct.GetComp<CompUsable>().UsedBy(new Pawn());
        Assert.True(construct.Destroyed);
        Assert.Single(Logged("effect"));
        List<Thing> chunks = map.AllThings.Where(t => t.def.defName.StartsWith("Chunk")).ToList();
        // A use leaves 2 or 3 chunks, each a single piece on the centre cell.
        Assert.InRange(chunks.Count, 2, 3);
        Assert.All(chunks, c => Assert.Equal((1, map.Center), (c.stackCount, c.Position)));
    }

    [Fact]
    public void ConstructEventsFollowTheDlcGatesAndVanishMakesNoBlast()
    {
        string[] gated = { "PsychicEmanatorShipPartCrash", "MechCluster", "RefugeePodCrash_Baby", "WastepackInfestation" };
        foreach (string[] dlc in new[] { new string[0], new[] { Royalty, Biotech } })
        {
            Start(dlc);
            var fired = new HashSet<string>();
            for (int i = 0; i < 300; i++)
            {
                int from = Find.Log.Count;
                ((ThingWithComps)Spawn("YanshenConstruct", 1, 0, 0, map.Center)).GetComp<CompUsable>().UsedBy(new Pawn());
                int blasts = Logged("explosion", from).Count, incidents = Logged("incident", from).Count;
                // Each use gives either one blast and no incident, or no blast.
                Assert.True(blasts == 0 || blasts == 1 && incidents == 0);
                fired.UnionWith(Logged("incident", from).Select(r => r.def));
                if (blasts == 1) fired.Add("blast");
            }
            // Over 300 uses, all four gated incidents appear with Royalty and Biotech and none
            // appear without DLC. A blast appears in both runs.
            Assert.Equal(dlc.Length > 0, gated.All(fired.Contains));
            Assert.DoesNotContain(gated, g => dlc.Length == 0 && fired.Contains(g));
            Assert.Contains("blast", fired);
        }
    }

    [Fact]
    public void KilledConstructBlastsAndPutsOutFiresInItsRadius()
    {
        ThingWithComps construct = Construct();
        // The squared distances are 18 and 25 against 4.5² = 20.25, so the first fire lies inside
        // the blast radius and is put out, while the second lies outside.
        Thing inside = Spawn("Fire", 1, 3, 3, map.Center), outside = Spawn("Fire", 1, 5, 0, map.Center);
        construct.Destroy(DestroyMode.KillFinalize);
        Record blast = Logged("explosion").Single();
        Assert.Equal((map.Center, 4.5f), (blast.pos, blast.radius));
        Assert.True(inside.Destroyed);
        Assert.False(outside.Destroyed);
    }
}
