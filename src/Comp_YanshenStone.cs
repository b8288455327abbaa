/*
 * Runs a stone that must be awakened before it takes Mora offerings. Until stoneActivated is set
 * by the dialog's touch option, the gizmos offer an observe command; after that they offer a
 * resonance command. Each resonance consumes Mora near the stone, and ReceiveOffering then counts
 * it, gives rewards and re-derives the level from the offering total. UpdateStoneStats turns
 * currentLevel into hit points, glow radius and power output; it runs on awakening, on each
 * level-up and after loading. GetStatOffset turns it into beauty. Only the offering count, the
 * level and the awakening flag are saved.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RimWorld;
using UnityEngine;
using Verse;

namespace MoraMod
{
    public class CompProperties_YanshenStone : CompProperties
    {
        /// <summary>
        /// Radius in cells searched for Mora around the stone, center cell included.
        /// </summary>
        public float offeringRadius = 5f;
        public int offeringsPerLevel = 3;
        /// <summary>
        /// Offerings for each step from level 1 to 10. CheckLevelUp sums them, so the running
        /// totals are 3, 8, 15, 24, 36, 51, 71, 96 and 126.
        /// </summary>
        public static readonly int[] OfferingsForLevelUp = { 3, 5, 7, 9, 12, 15, 20, 25, 30 };
        public int maxLevel = 10;
        public int moraPerOffering = 9;

        public CompProperties_YanshenStone() { compClass = typeof(Comp_YanshenStone); }
    }

    public class Comp_YanshenStone : ThingComp
    {
        public CompProperties_YanshenStone Props => (CompProperties_YanshenStone)props;

        public int currentLevel = 1;
        public int accumulatedOfferings = 0;
        /// <summary>
        /// Set true only by the dialog's touch option or by loading. It switches the gizmo to
        /// resonance and is required for ripples.
        /// </summary>
        private bool stoneActivated = false;

        private void PlayActivationEffect()
        {
            if (!ModsConfig.IsActive("Ludeon.RimWorld.Royalty")) return;
            EffecterDef fx = DefDatabase<EffecterDef>.GetNamed("BulletShieldGenerator_Reactivate");
            if (fx != null)
            {
                Effecter effecter = fx.Spawn();
                effecter.Trigger(new TargetInfo(parent.Position, parent.Map, false), new TargetInfo(parent.Position, parent.Map, false));
                effecter.Cleanup();
            }
        }

        /// <summary>
        /// Does nothing once awakened. The stone wakes only if the touch option is picked: that
        /// option grants a resource pod drop, sets the flag, applies level stats, plays the effect
        /// and sends two letters. Leaving changes nothing, so the observe command stays.
        /// </summary>
        private void TryActivateStone()
        {
            if (!stoneActivated)
            {
                DiaNode node = new DiaNode("殖民者路过某处被神秘的浅蓝色花朵吸引，当他随着花朵盛开的方向扫去，发现有一尊远古巨石屹立在那里。巨石给了殖民者极大的心理震撼，巨石周围被神秘花朵的藤蔓缠绕……");
                DiaOption optActivate = new DiaOption("好奇的抚摸下");
                optActivate.action = () =>
                {
                    DoTriggerStoneBlessing(parent.Map);
                    stoneActivated = true;
                    UpdateStoneStats();
                    PlayActivationEffect();
                    Find.LetterStack.ReceiveLetter("巨石觉醒",
                        "巨石向天空释放了巨大的能量直冲云霄，整个星球都受到了能量波动的影响，庞大的能量余波干扰到了星球附近的整片空间轨道……",
                        LetterDefOf.PositiveEvent);
                    Find.LetterStack.ReceiveLetter("磐岩的呼唤",
                        "巨石散发出了奇妙的光波纹路，像是有节奏的呼吸频率，似乎是想传达什么？",
                        LetterDefOf.NeutralEvent);
                };
                optActivate.resolveTree = true;
                DiaOption optExit = new DiaOption("迅速远离");
                optExit.action = () => { };
                optExit.resolveTree = true;
                node.options.Add(optActivate);
                node.options.Add(optExit);
                Find.WindowStack.Add(new Dialog_NodeTree(node, delayInteractivity: false, radioMode: false));
            }
        }

        private void TryExecuteOffering()
        {
            Map map = parent.Map;
            if (map == null) return;
            int requiredMora = Props.moraPerOffering;
            List<Thing> availableMoras = new List<Thing>();
            // Cells come center outward, so nearer stacks are used first. Burning stacks are
            // skipped, and Contains keeps a stack from being counted twice.
            foreach (IntVec3 cell in GenRadial.RadialCellsAround(parent.Position, Props.offeringRadius, true))
            {
                foreach (Thing thing in map.thingGrid.ThingsAt(cell))
                {
                    if (thing.def == ThingDef.Named("Mora") && !thing.IsBurning() && !availableMoras.Contains(thing))
                        availableMoras.Add(thing);
                }
            }
            int totalAvailable = 0;
            foreach (Thing m in availableMoras) totalAvailable += m.stackCount;
            // Nothing is consumed unless the total covers a whole offering, so a short pile is
            // left untouched.
            if (totalAvailable < requiredMora)
            {
                Messages.Message($"巨石周围的摩拉不足以进行一次共鸣。（需要{requiredMora}枚）", MessageTypeDefOf.RejectInput, true);
                return;
            }
            // With stacks of 4 and 7, the 4 is destroyed whole, leaving 5 to take. Then 5 are
            // split off the 7, which keeps 2.
            int remaining = requiredMora;
            foreach (Thing m in availableMoras)
            {
                if (remaining <= 0) break;
                if (m.stackCount >= remaining) { m.SplitOff(remaining).Destroy(DestroyMode.Vanish); remaining = 0; }
                else { remaining -= m.stackCount; m.Destroy(DestroyMode.Vanish); }
            }
            ReceiveOffering();
            PlayActivationEffect();
        }

        /// <summary>
        /// Rewards come before CheckLevelUp, so an offering that crosses a threshold is rewarded at
        /// the old level.
        /// </summary>
        public void ReceiveOffering()
        {
            accumulatedOfferings++;
            GiveRewards();
            CheckLevelUp();
        }

        /// <summary>
        /// Every offering yields one YanshenCoin. DLC-gated extras add to it: Anomaly from level 2
        /// (0.3 for 1 or 2 Bioferrite, 0.15 for a Shard), Royalty from level 3 (0.1 for a psylink
        /// stone) and Ideology from level 4 (a second coin).
        /// </summary>
        private void GiveRewards()
        {
            Map map = parent.Map;
            if (map == null) return;
            SpawnThingNear("YanshenCoin", 1, map);
            if (ModsConfig.IsActive("Ludeon.RimWorld.Anomaly") && currentLevel >= 2)
            {
                if (Rand.Chance(0.3f)) SpawnThingNear("Bioferrite", Rand.Range(1, 3), map);
                if (Rand.Chance(0.15f)) SpawnThingNear("Shard", 1, map);
            }
            if (ModsConfig.IsActive("Ludeon.RimWorld.Royalty") && currentLevel >= 3)
            {
                if (Rand.Chance(0.1f)) SpawnThingNear("Yanshen_PsylinkStone", 1, map);
            }
            if (ModsConfig.IsActive("Ludeon.RimWorld.Ideology") && currentLevel >= 4)
            {
                SpawnThingNear("YanshenCoin", 1, map);
            }
            if (stoneActivated && currentLevel >= 1)
            {
                TriggerStoneRipple(map);
            }
        }

        /// <summary>
        /// Stats scale linearly from level 1: level 3 gives 3000 max hit points and 1500 power
        /// output.
        /// </summary>
        private void UpdateStoneStats()
        {
            int currentMaxHP = 1000 + (currentLevel - 1) * 1000;
            // Max hit points are set by reflection on Thing's non-public maxHitPoints field.
            // Current hit points are then clamped down to the new maximum.
            FieldInfo maxHPField = typeof(Thing).GetField("maxHitPoints", BindingFlags.NonPublic | BindingFlags.Instance);
            if (maxHPField != null)
                maxHPField.SetValue(parent, currentMaxHP);
            if (parent.HitPoints > currentMaxHP) parent.HitPoints = currentMaxHP;
            CompGlower glow = parent.GetComp<CompGlower>();
            if (glow != null)
            {
                // The radius goes on this stone's own copy of the def's glower properties.
                glow.props = (CompProperties)typeof(object).GetMethod("MemberwiseClone", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(glow.props, null);
                // Glow radius is 1 at level 1, then 5 at level 2, growing by 5 per level to 40 at
                // level 9, and 50 at level 10. UpdateLit applies the new radius.
                if (currentLevel == 1) glow.Props.glowRadius = 1f;
                else if (currentLevel >= 2 && currentLevel <= 9) glow.Props.glowRadius = 5 + (currentLevel - 2) * 5;
                else if (currentLevel == 10) glow.Props.glowRadius = 50f;
                glow.UpdateLit(parent.Map);
            }
            CompPowerTrader power = parent.GetComp<CompPowerTrader>();
            if (power != null)
                power.PowerOutput = 500 + (currentLevel - 1) * 500;
        }

        /// <summary>
        /// Beauty is added per stone on top of the def's 15, so the stone has 15 more for each level.
        /// </summary>
        public override float GetStatOffset(StatDef stat) => stat == StatDefOf.Beauty ? (currentLevel - 1) * 15 : 0f;

        /// <summary>
        /// Walks the thresholds with a running total and stops at the first total not yet reached.
        /// With 8 offerings, 3 and 8 are met and 15 is not, so the level is 3. Nine thresholds cap
        /// the level at 10. The level only rises, and each rise reapplies stats and spawns 3 coins.
        /// </summary>
        private void CheckLevelUp()
        {
            if (Props == null) return;

            int[] thresholds = CompProperties_YanshenStone.OfferingsForLevelUp;
            int cumulativeRequired = 0;
            int newLevel = 1;

            for (int i = 0; i < thresholds.Length; i++)
            {
                cumulativeRequired += thresholds[i];
                if (accumulatedOfferings >= cumulativeRequired)
                    newLevel = i + 2;
                else
                    break;
            }

            if (newLevel > currentLevel)
            {
                currentLevel = newLevel;
                UpdateStoneStats();
                SpawnThingNear("YanshenCoin", 3, parent.Map);
                Messages.Message($"磐岩巨石升至第 {currentLevel} 级！", MessageTypeDefOf.PositiveEvent, true);
            }
        }

        private void TriggerStoneRipple(Map map)
        {
            float[] probabilities = { 0.1f, 0.15f, 0.2f, 0.25f, 0.30f, 0.35f, 0.40f, 0.45f, 0.50f, 0.6f };
            int levelIndex = currentLevel - 1;
            if (levelIndex < 0) levelIndex = 0;
            if (levelIndex >= probabilities.Length) levelIndex = probabilities.Length - 1;
            float chance = probabilities[levelIndex];

            if (!Rand.Chance(chance)) return;

            // Below 0.2 nothing happens, 0.2 to 0.6 brings a meteorite swarm, and 0.6 and up
            // brings a ship chunk drop.
            float type = Rand.Value;
            if (type < 0.2f) return;
            else if (type < 0.6f) TriggerMeteoriteSwarm(map);
            else TriggerStoneTraction(map);
        }

        private void TriggerMeteoriteSwarm(Map map)
        {
            Find.LetterStack.ReceiveLetter("巨石波纹",
                "受供奉共鸣的影响，磐岩巨石向周围散发出了一圈圈奇异的波纹。一道破空声响起，有什么东西被拉向了地面……",
                LetterDefOf.PositiveEvent);
            int count = CalculateMeteorCount();
            IncidentDef meteor = IncidentDef.Named("MeteoriteImpact");
            if (meteor == null) return;
            for (int i = 0; i < count; i++)
            {
                IncidentParms parms = new IncidentParms { target = map, points = 10f };
                meteor.Worker.TryExecute(parms);
            }
        }

        /// <summary>
        /// Each extra meteor requires the one before, so the chances multiply. Level 1 always gets
        /// 1 meteor. Level 6 gets 2 for sure and has a 0.5 chance of 3. Level 10 gets 3 for sure,
        /// then 0.75 for a fourth and, after that, 0.5 for a fifth.
        /// </summary>
        private int CalculateMeteorCount()
        {
            int count = 1;
            float probSecond = 0f, probThird = 0f, probFourth = 0f, probFifth = 0f;
            if (currentLevel == 2) probSecond = 0.1f;
            else if (currentLevel == 3) probSecond = 0.3f;
            else if (currentLevel == 4) probSecond = 0.5f;
            else if (currentLevel == 5) probSecond = 0.75f;
            else if (currentLevel >= 6) probSecond = 1f;
            if (!Rand.Chance(probSecond)) return count;
            count++;
            if (currentLevel == 4) probThird = 0.1f;
            else if (currentLevel == 5) probThird = 0.3f;
            else if (currentLevel == 6) probThird = 0.5f;
            else if (currentLevel == 7) probThird = 0.75f;
            else if (currentLevel >= 8) probThird = 1f;
            if (!Rand.Chance(probThird)) return count;
            count++;
            if (currentLevel == 7) probFourth = 0.1f;
            else if (currentLevel == 8) probFourth = 0.3f;
            else if (currentLevel == 9) probFourth = 0.5f;
            else if (currentLevel == 10) probFourth = 0.75f;
            if (!Rand.Chance(probFourth)) return count;
            count++;
            if (currentLevel == 9) probFifth = 0.1f;
            else if (currentLevel == 10) probFifth = 0.5f;
            if (Rand.Chance(probFifth)) count++;
            return count;
        }

        private void TriggerStoneTraction(Map map)
        {
            Find.LetterStack.ReceiveLetter("巨石牵引",
                "巨石强大的磁场干扰，使一些被摧毁的飞船碎片残骸改变了原本的飞行轨迹，笔直的向殖民地冲撞来袭！",
                LetterDefOf.NegativeEvent);
            IncidentDef incident = IncidentDef.Named("ShipChunkDrop");
            if (incident != null)
            {
                IncidentParms parms = new IncidentParms { target = map, points = 10f };
                incident.Worker.TryExecute(parms);
            }
        }
        
        private void DoTriggerStoneBlessing(Map map)
        {
            if (map == null) return;
            
            IncidentDef incident = IncidentDef.Named("ResourcePodCrash");
            if (incident != null)
            {
                IncidentParms parms = new IncidentParms { target = map, points = 10f };
                incident.Worker.TryExecute(parms);
            }
        }

        /// <summary>
        /// Tries up to 20 random cells in the 7 by 7 square around the stone, with offsets from -3
        /// to 3. A cell must be in bounds, standable, unroofed and outside the stone's footprint;
        /// otherwise the whole stack spawns on the stone's position.
        /// </summary>
        private void SpawnThingNear(string defName, int count, Map map)
        {
            ThingDef def = ThingDef.Named(defName);
            if (def == null) return;
            List<IntVec3> occupied = GenAdj.OccupiedRect(parent).Cells.ToList();
            IntVec3 spawnPos = IntVec3.Invalid;
            for (int attempt = 0; attempt < 20; attempt++)
            {
                IntVec3 randomPos = parent.Position + new IntVec3(Rand.Range(-3, 4), 0, Rand.Range(-3, 4));
                if (randomPos.InBounds(map) && randomPos.Standable(map) && !randomPos.Roofed(map) && !occupied.Contains(randomPos))
                {
                    spawnPos = randomPos;
                    break;
                }
            }
            if (spawnPos == IntVec3.Invalid) spawnPos = parent.Position;
            Thing thing = ThingMaker.MakeThing(def);
            thing.stackCount = count;
            GenSpawn.Spawn(thing, spawnPos, map);
        }

        /// <summary>
        /// On a kill, the stone explodes with a 4.5 cell bomb and leaves a fixed 9 Mora on its
        /// cell, the default cost of one offering.
        /// </summary>
        public override void PostDestroy(DestroyMode mode, Map previousMap)
        {
            base.PostDestroy(mode, previousMap);
            if (mode == DestroyMode.KillFinalize)
            {
                GenExplosion.DoExplosion(parent.Position, previousMap, 4.5f, DamageDefOf.Bomb, null);
                Thing givenBack = ThingMaker.MakeThing(ThingDef.Named("Mora"));
                if (givenBack != null)
                {
                    givenBack.stackCount = 9;
                    GenSpawn.Spawn(givenBack, parent.Position, previousMap);
                }
            }
        }

        public override void PostExposeData()
        {
            base.PostExposeData();
            Scribe_Values.Look(ref accumulatedOfferings, "accumulatedOfferings", 0);
            Scribe_Values.Look(ref currentLevel, "currentLevel", 1);
            Scribe_Values.Look(ref stoneActivated, "stoneActivated", false);
            // Deferred until loading finishes, so hit points, beauty, glow and power are rebuilt
            // from the loaded level.
            LongEventHandler.ExecuteWhenFinished(() => UpdateStoneStats());
        }

        public override IEnumerable<Gizmo> CompGetGizmosExtra()
        {
            foreach (var gizmo in base.CompGetGizmosExtra())
            {
                yield return gizmo;
            }
            // Shown only for an unowned or player-owned stone. stoneActivated picks exactly one of
            // the two commands.
            if (parent.Faction == null || parent.Faction == Faction.OfPlayer)
            {
                if (!stoneActivated)
                {
                    Command_Action activateCommand = new Command_Action();
                    activateCommand.defaultLabel = "观察巨石";
                    activateCommand.defaultDesc = "靠近这尊奇特的巨石，仔细观察它。";
                    activateCommand.icon = ContentFinder<Texture2D>.Get("Things/Mora/Mora");
                    activateCommand.action = TryActivateStone;
                    yield return activateCommand;
                }
                if (stoneActivated)
                {
                    Command_Action offeringCommand = new Command_Action();
                    offeringCommand.defaultLabel = "岩石共鸣";
                    offeringCommand.defaultDesc = $"消耗9枚摩拉，与磐岩巨石共鸣。当前等级：{currentLevel} / {Props.maxLevel}";
                    offeringCommand.icon = ContentFinder<Texture2D>.Get("Things/Mora/Mora");
                    offeringCommand.action = TryExecuteOffering;
                    yield return offeringCommand;
                }
            }
        }
    }
}
