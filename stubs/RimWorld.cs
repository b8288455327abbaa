// A stand-in of the game's RimWorld and UnityEngine namespaces, not the game: just the members that
// src/, example/ and tests/ call. Incidents only record what fired; their content is not rebuilt.
using System.Collections.Generic;
using System.Linq;
using Verse;

namespace RimWorld
{
    public class StatDef : Def { }
    public class StatModifier { public StatDef stat; public float value; }

    /// <summary>
    /// The game computes a stat through the stat's worker, which can also apply factors and a
    /// default base value; in this stub a stat missing from statBases simply counts as 0.
    /// </summary>
    public static class StatExtension
    {
        /// <summary>The def's base value plus each comp's offset.</summary>
        public static float GetStatValue(this Thing thing, StatDef stat)
            => (thing.def.statBases?.Find(s => s.stat == stat)?.value ?? 0f)
            + ((thing as ThingWithComps)?.comps.Sum(c => c.GetStatOffset(stat)) ?? 0f);
    }

    public static class StatDefOf { public static StatDef Beauty => DefDatabase<StatDef>.GetNamed("Beauty"); }
    public static class DamageDefOf { public static DamageDef Bomb => DefDatabase<DamageDef>.GetNamed("Bomb"); }

    public static class LetterDefOf
    {
        public static LetterDef PositiveEvent => DefDatabase<LetterDef>.GetNamed("PositiveEvent");
        public static LetterDef NeutralEvent => DefDatabase<LetterDef>.GetNamed("NeutralEvent");
        public static LetterDef NegativeEvent => DefDatabase<LetterDef>.GetNamed("NegativeEvent");
    }

    public static class MessageTypeDefOf
    {
        public static MessageTypeDef RejectInput => DefDatabase<MessageTypeDef>.GetNamed("RejectInput");
        public static MessageTypeDef PositiveEvent => DefDatabase<MessageTypeDef>.GetNamed("PositiveEvent");
    }

    public class Faction
    {
        public static readonly Faction OfPlayer = new Faction();
    }

    public class Fire : Thing { }

    public static class FireUtility
    {
        /// <summary>A thing burns while a fire stands on its cell.</summary>
        public static bool IsBurning(this Thing t) => t.Map != null && t.Map.thingGrid.ThingsAt(t.Position).Any(f => f is Fire);
    }

    public static class DropCellFinder
    {
        public static IntVec3 RandomDropSpot(Map map, bool standableOnly = true)
        {
            var cells = from x in Enumerable.Range(0, map.Size) from z in Enumerable.Range(0, map.Size)
                        select new IntVec3(x, 0, z);
            return cells.Where(c => !c.Roofed(map) && (!standableOnly || c.Standable(map))).RandomElement();
        }
    }

    public class IncidentDef : Def
    {
        public IncidentWorker Worker => new IncidentWorker { def = this };
        public static IncidentDef Named(string defName) => DefDatabase<IncidentDef>.GetNamed(defName);
    }

    public class IncidentParms { public Map target; public float points; }

    public class IncidentWorker
    {
        public IncidentDef def;
        /// <summary>
        /// In this stub TryExecute always reports success, whereas the game's worker can return
        /// false when the incident cannot fire.
        /// </summary>
        public bool TryExecute(IncidentParms parms)
        {
            Find.Record("incident", def.defName, "points " + parms.points);
            return true;
        }
    }

    public class CompProperties_Power : CompProperties { }
    public class CompPowerTrader : ThingComp { public float PowerOutput { get; set; } }
    public class CompPowerPlant : CompPowerTrader { }

    public class CompProperties_UseEffect : CompProperties { public CompProperties_UseEffect() { compClass = typeof(CompUseEffect); } }
    public class CompUseEffect : ThingComp { public virtual void DoEffect(Pawn usedBy) { } }

    public class CompProperties_Usable : CompProperties { public CompProperties_Usable() { compClass = typeof(CompUsable); } }

    public class CompUsable : ThingComp
    {
        /// <summary>What a pawn's use job ends with: every use effect of the thing runs.</summary>
        public void UsedBy(Pawn p)
        {
            foreach (CompUseEffect c in parent.comps.OfType<CompUseEffect>().ToList()) c.DoEffect(p);
        }
    }
}

namespace UnityEngine
{
    public class Texture2D { public string name; }
}
