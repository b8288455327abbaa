/*
 * Turns a one-use construct into a random payout. When a pawn uses it, DoEffect plays a visual
 * effect if Royalty is loaded and drops two or three single stone chunks. It then rolls one value
 * to pick at most one event helper and removes the construct with Vanish. Each event helper looks
 * up incident defs by name and fires them through ExecuteIncident, sometimes several times by
 * independent rolls. The blast helper is shared with PostDestroy, so a construct killed rather
 * than used also explodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace MoraMod
{
    public class CompProperties_YanshenConstruct : CompProperties_UseEffect
    {
        public CompProperties_YanshenConstruct()
        {
            this.compClass = typeof(Comp_YanshenConstruct);
        }
    }

    public class Comp_YanshenConstruct : CompUseEffect
    {
        /// <summary>
        /// Only KillFinalize, a kill through damage, sets off the blast here. The Vanish at the end
        /// of DoEffect does not reach it.
        /// </summary>
        public override void PostDestroy(DestroyMode mode, Map previousMap)
        {
            base.PostDestroy(mode, previousMap);
            if (mode == DestroyMode.KillFinalize)
            {
                TriggerExplosion(previousMap, parent.Position);
            }
        }

        public override void DoEffect(Pawn usedBy)
        {
            base.DoEffect(usedBy);

            // Triggered once and cleaned up at once, so the effecter plays a single burst on the
            // construct's cell instead of being ticked.
            if (ModsConfig.IsActive("Ludeon.RimWorld.Royalty"))
            {
                EffecterDef fx = DefDatabase<EffecterDef>.GetNamed("BulletShieldGenerator_Reactivate");
                if (fx != null)
                {
                    Effecter effecter = fx.Spawn();
                    effecter.Trigger(new TargetInfo(parent.Position, parent.Map, false), new TargetInfo(parent.Position, parent.Map, false));
                    effecter.Cleanup();
                }
            }

            // Map and position are read before any event runs and before the construct is
            // destroyed at the end, and every step below reuses them.
            Map map = parent.Map;
            IntVec3 position = parent.Position;

            List<string> allChunks = new List<string> { "ChunkGranite", "ChunkSandstone", "ChunkLimestone", "ChunkSlate", "ChunkMarble" };
            // Verse's integer Rand.Range excludes the upper bound, so this yields 2 or 3 chunks.
            int chunkCount = Rand.Range(2, 4);
            for (int i = 0; i < chunkCount; i++)
            {
                string randomChunk = allChunks.RandomElement();
                // 每个材料块单独创建 Thing，避免 SplitOff 返回 null 的坑
                Thing chunk = ThingMaker.MakeThing(ThingDef.Named(randomChunk));
                if (chunk != null)
                {
                    chunk.stackCount = 1;
                    GenSpawn.Spawn(chunk, position, map);
                }
            }

            // One roll picks one band. Each missing DLC adds 0.05 to the cargo band and drops its
            // own band, so the no-event gap from 0.95 up stays. With Royalty and Biotech: cargo
            // below 0.5, refugees to 0.65, infestation to 0.75, psychic ship to 0.8, toxic ship to
            // 0.85, mech cluster to 0.9, blast to 0.95. With neither: cargo below 0.6, refugees to
            // 0.75, infestation to 0.85, toxic ship to 0.9, blast to 0.95.
            float rand = Rand.Value;
            float baseEventProb = 0.5f;

            if (!ModsConfig.IsActive("Ludeon.RimWorld.Royalty"))
                baseEventProb += 0.05f;
            if (!ModsConfig.IsActive("Ludeon.RimWorld.Biotech"))
                baseEventProb += 0.05f;

            if (rand < baseEventProb)
            {
                TriggerCargoPodCrash(map);
            }
            else if (rand < baseEventProb + 0.15f)
            {
                TriggerEscapePodCrash(map);
            }
            else if (rand < baseEventProb + 0.15f + 0.1f)
            {
                TriggerInfestation(map);
            }
            else if (ModsConfig.IsActive("Ludeon.RimWorld.Royalty") && rand < baseEventProb + 0.15f + 0.1f + 0.05f)
            {
                TriggerPsychicShip(map);
            }
            else if (rand < baseEventProb + 0.15f + 0.1f + (ModsConfig.IsActive("Ludeon.RimWorld.Royalty") ? 0.05f : 0f) + 0.05f)
            {
                TriggerToxicShip(map);
            }
            else if (ModsConfig.IsActive("Ludeon.RimWorld.Biotech") && rand < baseEventProb + 0.15f + 0.1f + (ModsConfig.IsActive("Ludeon.RimWorld.Royalty") ? 0.05f : 0f) + 0.05f + 0.05f)
            {
                TriggerMechCluster(map);
            }
            else if (rand < baseEventProb + 0.15f + 0.1f + (ModsConfig.IsActive("Ludeon.RimWorld.Royalty") ? 0.05f : 0f) + 0.05f + (ModsConfig.IsActive("Ludeon.RimWorld.Biotech") ? 0.05f : 0f) + 0.05f)
            {
                TriggerExplosion(map, position);
            }

            parent.Destroy(DestroyMode.Vanish);
        }

        /// <summary>
        /// One resource pod drop is certain, and three independent extra rolls (0.5, 0.3, 0.1) make
        /// one to four in total. There is also a 0.5 chance of a ship chunk drop.
        /// </summary>
        private void TriggerCargoPodCrash(Map map)
        {
            IncidentDef cargoPod = IncidentDef.Named("ResourcePodCrash");
            if (cargoPod == null) return;

            ExecuteIncident(cargoPod, map);
            if (Rand.Chance(0.5f)) ExecuteIncident(cargoPod, map);
            if (Rand.Chance(0.3f)) ExecuteIncident(cargoPod, map);
            if (Rand.Chance(0.1f)) ExecuteIncident(cargoPod, map);

            if (Rand.Chance(0.5f))
            {
                IncidentDef chunk = IncidentDef.Named("ShipChunkDrop");
                if (chunk != null) ExecuteIncident(chunk, map);
            }
        }

        /// <summary>
        /// One refugee pod is certain, and four extra rolls make one to five in total. There is
        /// also a 0.5 chance of a ship chunk drop, and with Biotech up to two baby refugee pods.
        /// </summary>
        private void TriggerEscapePodCrash(Map map)
        {
            IncidentDef escape = IncidentDef.Named("RefugeePodCrash");
            if (escape == null) return;

            ExecuteIncident(escape, map);
            if (Rand.Chance(0.5f)) ExecuteIncident(escape, map);
            if (Rand.Chance(0.25f)) ExecuteIncident(escape, map);
            if (Rand.Chance(0.1f)) ExecuteIncident(escape, map);
            if (Rand.Chance(0.05f)) ExecuteIncident(escape, map);

            if (Rand.Chance(0.5f))
            {
                IncidentDef chunk = IncidentDef.Named("ShipChunkDrop");
                if (chunk != null) ExecuteIncident(chunk, map);
            }

            if (ModsConfig.IsActive("Ludeon.RimWorld.Biotech"))
            {
                IncidentDef baby = IncidentDef.Named("RefugeePodCrash_Baby");
                if (baby != null)
                {
                    if (Rand.Chance(0.5f)) ExecuteIncident(baby, map);
                    if (Rand.Chance(0.25f)) ExecuteIncident(baby, map);
                }
            }
        }

        private void TriggerPsychicShip(Map map)
        {
            IncidentDef psychicShip = IncidentDef.Named("PsychicEmanatorShipPartCrash");
            if (psychicShip == null) return;
            ExecuteIncident(psychicShip, map);
        }

        private void TriggerToxicShip(Map map)
        {
            IncidentDef toxicShip = IncidentDef.Named("DefoliatorShipPartCrash");
            if (toxicShip == null) return;
            ExecuteIncident(toxicShip, map);
        }

        private void TriggerInfestation(Map map)
        {
            IncidentDef infestation = IncidentDef.Named("Infestation");
            if (infestation != null)
                ExecuteIncident(infestation, map);

            // The wastepack infestation is an extra 0.25 roll on top of the normal infestation,
            // not a replacement.
            if (ModsConfig.IsActive("Ludeon.RimWorld.Biotech") && Rand.Chance(0.25f))
            {
                IncidentDef wastepackInf = IncidentDef.Named("WastepackInfestation");
                if (wastepackInf != null)
                    ExecuteIncident(wastepackInf, map);
            }
        }

        private void TriggerMechCluster(Map map)
        {
            IncidentDef mechCluster = IncidentDef.Named("MechCluster");
            if (mechCluster == null) return;
            ExecuteIncident(mechCluster, map);
        }

        /// <summary>
        /// Bomb damage in a 4.5 cell radius. Afterwards every Fire in the in-bounds cells of that
        /// radius is removed, so fires present right after the blast are gone.
        /// </summary>
        private void TriggerExplosion(Map map, IntVec3 pos)
        {
            GenExplosion.DoExplosion(pos, map, 4.5f, DamageDefOf.Bomb, null);
            foreach (IntVec3 cell in GenRadial.RadialCellsAround(pos, 4.5f, true))
            {
                if (!cell.InBounds(map)) continue;
                List<Thing> things = map.thingGrid.ThingsListAt(cell);
                // ToList copies the fires out first, because destroying a thing removes it from
                // the very cell list being read.
                List<Thing> fires = things.Where(t => t is Fire).ToList();
                foreach (Thing t in fires)
                {
                    t.Destroy(DestroyMode.Vanish);
                }
            }
        }

        /// <summary>
        /// Every incident here runs with a fixed 10 points, and the TryExecute result is not
        /// checked.
        /// </summary>
        private void ExecuteIncident(IncidentDef incident, Map map)
        {
            IncidentParms parms = new IncidentParms { target = map, points = 10f };
            incident.Worker.TryExecute(parms);
        }
    }
}
