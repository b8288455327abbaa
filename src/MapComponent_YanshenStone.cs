/*
 * Places one YanshenStone on a map once game time passes 60 ticks. Each tick checks a saved flag.
 * The first qualifying tick sets the flag and, if no colonist-owned YanshenStone exists, tries up
 * to 100 random cells near the centre before falling back to a drop spot.
 */
using Verse;
using System.Linq;
using RimWorld;

namespace MoraMod
{
    public class MapComponent_YanshenStone : MapComponent
    {
        private bool hasSpawnedInitialStone = false;

        public MapComponent_YanshenStone(Map map) : base(map)
        {
        }

        public override void MapComponentTick()
        {
            base.MapComponentTick();

            // 延迟几tick，确保地图已经完全生成 (例如 60 ticks 即1秒缓冲)
            if (!hasSpawnedInitialStone && GenTicks.TicksGame > 60)
            {
                // The flag is set before the check, so placement runs once even if a stone already
                // exists. TicksGame counts game-wide time, so a map created later passes on its
                // first tick.
                hasSpawnedInitialStone = true;
                
                // 检查地图上是否已经有该物体 (无论是新游戏还是从存档读取)
                if (!map.listerBuildings.AllBuildingsColonistOfDef(ThingDef.Named("YanshenStone")).Any())
                {
                    TrySpawnYanshenStone();
                }
            }
        }

        private void TrySpawnYanshenStone()
        {
            IntVec3 center = map.Center;
            IntVec3 spawnPos = IntVec3.Invalid;

            int attempts = 100;
            for (int i = 0; i < attempts; i++)
            {
                IntVec3 testPos = new IntVec3(
                    center.x + Rand.Range(-10, 10),
                    center.y,
                    center.z + Rand.Range(-10, 10)
                );

                // The first matching cell wins. After 100 misses spawnPos stays Invalid.
                if (testPos.InBounds(map) && testPos.Standable(map) && !testPos.Roofed(map))
                {
                    spawnPos = testPos;
                    break;
                }
            }

            if (spawnPos == IntVec3.Invalid)
            {
                spawnPos = DropCellFinder.RandomDropSpot(map, true);
            }

            Thing stone = ThingMaker.MakeThing(ThingDef.Named("YanshenStone"));
            stone.SetFaction(Faction.OfPlayer);
            GenSpawn.Spawn(stone, spawnPos, map, Rot4.North);
        }
        
        public override void ExposeData()
        {
            base.ExposeData();
            // Saves without this key load as false, so that map checks once more.
            Scribe_Values.Look(ref hasSpawnedInitialStone, "hasSpawnedInitialStone", false);
        }
    }
}
