// A stand-in of the game's Verse namespace, not the game: just the members that src/, example/ and
// tests/ call. Defs come from XML, things live on a map's cells, saves are real XML files; incidents,
// blasts, effects, letters, messages and windows are only recorded in Find.Log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public struct IntVec3 : IEquatable<IntVec3>
    {
        public int x, y, z;
        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public static readonly IntVec3 Invalid = new IntVec3(-1000, -1000, -1000);
        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.Equals(b);
        public static bool operator !=(IntVec3 a, IntVec3 b) => !a.Equals(b);
        public bool Equals(IntVec3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is IntVec3 v && Equals(v);
        public override int GetHashCode() => (x * 397 + y) * 397 + z;
        public override string ToString() => $"({x}, {y}, {z})";
        public bool InBounds(Map map) => x >= 0 && z >= 0 && x < map.Size && z < map.Size;
        public bool Roofed(Map map) => map.roofGrid.Contains(this);
        public bool Standable(Map map) => InBounds(map) && !map.thingGrid.ThingsAt(this).Any(t => t is Building);
    }

    public struct Rot4 { public static Rot4 North => default; }

    public struct CellRect { public IEnumerable<IntVec3> Cells; }

    public struct TargetInfo
    {
        public IntVec3 Cell;
        public TargetInfo(IntVec3 cell, Map map, bool allowNullMap = false) { Cell = cell; }
    }

    public enum DestroyMode { Vanish, KillFinalize }

    /// <summary>What the stand-in records instead of running the game's content.</summary>
    public class Record
    {
        public string kind, def, text;
        public IntVec3 pos = IntVec3.Invalid;
        public float radius;
        public override string ToString() => string.Join(" ", new[] { kind, def, text, pos == IntVec3.Invalid ? null : "at " + pos, radius > 0 ? "radius " + radius : null }.Where(s => s != null));
    }

    public static class Find
    {
        public static Map CurrentMap;
        public static readonly List<Record> Log = new List<Record>();
        public static readonly WindowStack WindowStack = new WindowStack();
        public static readonly LetterStack LetterStack = new LetterStack();
        public static readonly TickManager TickManager = new TickManager();
        public static void Record(string kind, string def, string text = null, IntVec3? pos = null, float radius = 0)
            => Log.Add(new Record { kind = kind, def = def, text = text, pos = pos ?? IntVec3.Invalid, radius = radius });
    }

    public static class Rand
    {
        static Random random = new Random();
        public static int Seed { set => random = new Random(value); }
        public static float Value => (float)random.NextDouble();
        public static bool Chance(float chance) => Value < chance;
        public static int Range(int min, int max) => max <= min ? min : random.Next(min, max);
        public static T RandomElement<T>(this IEnumerable<T> source) { var list = source.ToList(); return list[random.Next(list.Count)]; }
    }

    public static class GenTicks { public static int TicksGame; }

    public class TickManager
    {
        /// <summary>
        /// Only the current map's components tick in this stub, whereas the game's tick also runs
        /// things, pawns and the rest of the world.
        /// </summary>
        public void DoSingleTick()
        {
            GenTicks.TicksGame++;
            foreach (MapComponent c in Find.CurrentMap.components) c.MapComponentTick();
        }
    }

    public static class ModsConfig
    {
        public static readonly HashSet<string> Active = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public static bool IsActive(string packageId) => Active.Contains(packageId);
    }

    public class Def { public string defName, label; }
    public class DamageDef : Def { }
    public class LetterDef : Def { }
    public class MessageTypeDef : Def { }

    public class EffecterDef : Def
    {
        public Effecter Spawn() => new Effecter { def = this };
    }

    public class Effecter
    {
        public EffecterDef def;
        public void Trigger(TargetInfo a, TargetInfo b) => Find.Record("effect", def.defName, pos: a.Cell);
        public void Cleanup() { }
    }

    public static class DefDatabase<T> where T : Def
    {
        /// <summary>
        /// errorOnFail is ignored here: an unknown name gives null silently, where the game logs an
        /// error.
        /// </summary>
        public static T GetNamed(string defName, bool errorOnFail = true)
            => (T)LoadedModManager.Defs.LastOrDefault(d => d is T && d.defName == defName);
    }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(ThingWithComps);
        public List<StatModifier> statBases;
        public List<CompProperties> comps = new List<CompProperties>();
        public static ThingDef Named(string defName) => DefDatabase<ThingDef>.GetNamed(defName);
    }

    /// <summary>Loads the mod like the game does: its Assemblies/, the game's defs, then its Defs/.</summary>
    public static class LoadedModManager
    {
        public static string RootDir;
        public static readonly List<Def> Defs = new List<Def>();
        static readonly List<Assembly> assemblies = new List<Assembly> { typeof(Def).Assembly };

        /// <summary>Finds the mod's folder (the one holding About/About.xml) above the running program, and loads it.</summary>
        public static void Load(params string[] activePackageIds)
        {
            string modRoot = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(modRoot, "About", "About.xml"))) modRoot = Path.GetDirectoryName(modRoot.TrimEnd('/', '\\'));
            RootDir = modRoot;
            ModsConfig.Active.Clear(); ModsConfig.Active.UnionWith(activePackageIds);
            Defs.Clear(); Find.Log.Clear(); Find.WindowStack.Windows.Clear(); GenTicks.TicksGame = 0;
            foreach (string dll in Directory.GetFiles(Path.Combine(modRoot, "Assemblies"), "*.dll"))
            {
                Assembly a = Assembly.Load(new AssemblyName(Path.GetFileNameWithoutExtension(dll)));
                if (!assemblies.Contains(a)) assemblies.Add(a);
            }
            using (Stream s = typeof(Def).Assembly.GetManifestResourceStream("GameDefs.xml")) LoadDefs(XDocument.Load(s));
            foreach (string file in Directory.GetFiles(Path.Combine(modRoot, "Defs"), "*.xml", SearchOption.AllDirectories))
                LoadDefs(XDocument.Load(file));
        }

        static void LoadDefs(XDocument doc)
        {
            foreach (XElement e in doc.Root.Elements()) Defs.Add((Def)Fill(Activator.CreateInstance(TypeNamed(e.Name.LocalName)), e));
        }

        internal static IEnumerable<Type> AllTypes => assemblies.SelectMany(a => a.GetTypes());

        public static Type TypeNamed(string name) => AllTypes.First(t => t.FullName == name
            || t.Name == name && (t.Namespace == "Verse" || t.Namespace == "RimWorld"));

        // Sets each field that an element names; fields the stand-in does not have are left to the game.
        static object Fill(object obj, XElement e)
        {
            foreach (XElement c in e.Elements())
            {
                FieldInfo f = obj.GetType().GetField(c.Name.LocalName);
                if (f != null) f.SetValue(obj, Parse(f.FieldType, c));
            }
            return obj;
        }

        static object Parse(Type type, XElement e)
        {
            if (type == typeof(Type)) return TypeNamed(e.Value);
            // A def reference is looked up as soon as its element is read, so it must name a def
            // loaded earlier or Last throws. The game resolves such references only after all defs
            // are loaded.
            if (typeof(Def).IsAssignableFrom(type)) return Defs.Last(d => d.defName == e.Value);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (System.Collections.IList)Activator.CreateInstance(type);
                Type item = type.GetGenericArguments()[0];
                foreach (XElement li in e.Elements())
                    list.Add(item == typeof(StatModifier)
                        ? new StatModifier { stat = DefDatabase<StatDef>.GetNamed(li.Name.LocalName), value = float.Parse(li.Value, CultureInfo.InvariantCulture) }
                        : Fill(Activator.CreateInstance(li.Attribute("Class") is XAttribute a ? TypeNamed(a.Value) : item), li));
                return list;
            }
            return Convert.ChangeType(e.Value, type, CultureInfo.InvariantCulture);
        }
    }

    public class Map
    {
        public readonly int Size;
        public readonly ThingGrid thingGrid = new ThingGrid();
        public readonly ListerBuildings listerBuildings = new ListerBuildings();
        public readonly HashSet<IntVec3> roofGrid = new HashSet<IntVec3>();
        public readonly List<MapComponent> components = new List<MapComponent>();

        /// <summary>Makes the current map and, as the game does, one of every MapComponent class.</summary>
        public Map(int size)
        {
            Size = size;
            Find.CurrentMap = this;
            foreach (Type t in LoadedModManager.AllTypes.Where(t => t.IsSubclassOf(typeof(MapComponent)) && !t.IsAbstract))
                components.Add((MapComponent)Activator.CreateInstance(t, this));
        }

        public IntVec3 Center => new IntVec3(Size / 2, 0, Size / 2);
        public IEnumerable<Thing> AllThings => thingGrid.cells.Values.SelectMany(l => l).ToList();
    }

    public abstract class MapComponent
    {
        public Map map;
        public MapComponent(Map map) { this.map = map; }
        public virtual void MapComponentTick() { }
        public virtual void ExposeData() { }
    }

    public class ThingGrid
    {
        internal readonly Dictionary<IntVec3, List<Thing>> cells = new Dictionary<IntVec3, List<Thing>>();
        public List<Thing> ThingsListAt(IntVec3 c) => cells.TryGetValue(c, out var l) ? l : cells[c] = new List<Thing>();
        public IEnumerable<Thing> ThingsAt(IntVec3 c) => ThingsListAt(c);
    }

    public class ListerBuildings
    {
        public readonly List<Building> allBuildings = new List<Building>();
        public IEnumerable<Building> AllBuildingsColonistOfDef(ThingDef def)
            => allBuildings.Where(b => b.def == def && b.Faction == Faction.OfPlayer);
    }

    public class Thing
    {
        public ThingDef def;
        public int stackCount = 1;
        public IntVec3 Position;
        public Map Map;
        public bool Destroyed;
        int hitPoints;
        int maxHitPoints;
        Faction faction;

        public Faction Faction => faction;
        public void SetFaction(Faction f) => faction = f;
        /// <summary>
        /// Here this is a fixed field set from statBases when the thing is made. In the game
        /// MaxHitPoints is read from the MaxHitPoints stat each time, so comp stat offsets reach it
        /// there but not here.
        /// </summary>
        public int MaxHitPoints => maxHitPoints;
        public int HitPoints { get => hitPoints; set => hitPoints = value; }

        internal void Init(ThingDef d)
        {
            def = d;
            hitPoints = maxHitPoints = (int)(d.statBases?.Find(s => s.stat.defName == "MaxHitPoints")?.value ?? 100);
        }

        public Thing SplitOff(int count)
        {
            if (count >= stackCount) { DeSpawn(); return this; }
            stackCount -= count;
            Thing piece = ThingMaker.MakeThing(def);
            piece.stackCount = count;
            return piece;
        }

        void DeSpawn()
        {
            if (Map == null) return;
            Map.thingGrid.ThingsListAt(Position).Remove(this);
            if (this is Building b) Map.listerBuildings.allBuildings.Remove(b);
            Map = null;
        }

        public virtual void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            Map previousMap = Map;
            DeSpawn();
            Destroyed = true;
            if (this is ThingWithComps t) foreach (ThingComp c in t.comps) c.PostDestroy(mode, previousMap);
        }

        public virtual void ExposeData()
        {
            Scribe_Values.Look(ref stackCount, "stackCount", 1);
            Scribe_Values.Look(ref hitPoints, "hitPoints", 0);
        }
    }

    public class ThingWithComps : Thing
    {
        public readonly List<ThingComp> comps = new List<ThingComp>();
        public T GetComp<T>() where T : ThingComp => comps.OfType<T>().FirstOrDefault();
        /// <summary>
        /// Only the comps' gizmos are listed here, whereas the game's ThingWithComps also yields
        /// the thing's own gizmos ahead of them.
        /// </summary>
        public IEnumerable<Gizmo> GetGizmos() => comps.SelectMany(c => c.CompGetGizmosExtra());
        public override void ExposeData()
        {
            base.ExposeData();
            foreach (ThingComp c in comps) c.PostExposeData();
        }
    }

    public class Building : ThingWithComps { }
    public class Pawn : ThingWithComps { }

    public class CompProperties { public Type compClass = typeof(ThingComp); }

    public class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;
        public virtual void PostDestroy(DestroyMode mode, Map previousMap) { }
        public virtual void PostExposeData() { }
        public virtual IEnumerable<Gizmo> CompGetGizmosExtra() { yield break; }
        public virtual float GetStatOffset(StatDef stat) => 0f;
    }

    public class CompProperties_Glower : CompProperties
    {
        public float glowRadius = 14f;
        public CompProperties_Glower() { compClass = typeof(CompGlower); }
    }

    /// <summary>The glow grid belongs to the renderer, which is not rebuilt: only the radius is kept.</summary>
    public class CompGlower : ThingComp
    {
        public CompProperties_Glower Props => (CompProperties_Glower)props;
        public void UpdateLit(Map map) { }
    }

    public static class ThingMaker
    {
        public static Thing MakeThing(ThingDef def)
        {
            if (def == null) return null;
            Thing thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.Init(def);
            if (thing is ThingWithComps t)
                foreach (CompProperties p in def.comps)
                {
                    var comp = (ThingComp)Activator.CreateInstance(p.compClass);
                    comp.parent = t; comp.props = p;
                    t.comps.Add(comp);
                }
            return thing;
        }
    }

    public static class GenSpawn
    {
        public static Thing Spawn(Thing thing, IntVec3 loc, Map map, Rot4 rot = default)
        {
            thing.Position = loc; thing.Map = map;
            map.thingGrid.ThingsListAt(loc).Add(thing);
            if (thing is Building b) map.listerBuildings.allBuildings.Add(b);
            return thing;
        }
    }

    public static class GenAdj
    {
        public static CellRect OccupiedRect(Thing t) => new CellRect { Cells = new[] { t.Position } };
    }

    public static class GenRadial
    {
        /// <summary>Cells within the radius, nearest first; out-of-bounds cells are included, as in the game.</summary>
        public static IEnumerable<IntVec3> RadialCellsAround(IntVec3 center, float radius, bool useCenter)
        {
            int r = (int)radius;
            return from dx in Enumerable.Range(-r, 2 * r + 1)
                   from dz in Enumerable.Range(-r, 2 * r + 1)
                   where dx * dx + dz * dz <= radius * radius && (useCenter || dx != 0 || dz != 0)
                   orderby dx * dx + dz * dz
                   select center + new IntVec3(dx, 0, dz);
        }
    }

    public static class GenExplosion
    {
        public static void DoExplosion(IntVec3 center, Map map, float radius, DamageDef damType, Thing instigator)
            => Find.Record("explosion", damType.defName, pos: center, radius: radius);
    }

    public static class Messages
    {
        public static void Message(string text, MessageTypeDef def, bool historical = true) => Find.Record("message", def.defName, text);
    }

    public class LetterStack
    {
        public void ReceiveLetter(string label, string text, LetterDef textLetterDef) => Find.Record("letter", textLetterDef.defName, label);
    }

    public class Window { }

    public class WindowStack
    {
        public readonly List<Window> Windows = new List<Window>();
        public void Add(Window window) => Windows.Add(window);
    }

    public class DiaNode
    {
        public string text;
        public List<DiaOption> options = new List<DiaOption>();
        public DiaNode(string text) { this.text = text; }
    }

    public class DiaOption
    {
        public string text;
        public Action action;
        public bool resolveTree;
        public DiaOption(string text) { this.text = text; }
    }

    public class Dialog_NodeTree : Window
    {
        public DiaNode curNode;
        public Dialog_NodeTree(DiaNode nodeRoot, bool delayInteractivity = false, bool radioMode = false) { curNode = nodeRoot; }

        /// <summary>What a click on an option does: its action, then the dialog closes if it resolves the tree.</summary>
        public void Choose(int index)
        {
            DiaOption o = curNode.options[index];
            o.action?.Invoke();
            if (o.resolveTree) Find.WindowStack.Windows.Remove(this);
        }
    }

    public abstract class Gizmo { }
    public class Command : Gizmo { public string defaultLabel, defaultDesc; public Texture2D icon; }
    public class Command_Action : Command { public Action action; }

    public static class ContentFinder<T> where T : class
    {
        /// <summary>
        /// reportFailure is ignored in this stub: a missing file gives null without the error the
        /// game logs.
        /// </summary>
        public static T Get(string itemPath, bool reportFailure = true)
        {
            string file = Path.Combine(LoadedModManager.RootDir, "Textures", itemPath + ".png");
            return File.Exists(file) ? new Texture2D { name = itemPath } as T : null;
        }
    }

    public enum LoadSaveMode { Inactive, Saving, LoadingVars }

    public static class Scribe
    {
        public static LoadSaveMode mode;
        internal static XElement node;
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default)
        {
            // This stub writes every value, even one equal to defaultValue, while the game skips
            // writing such a value unless forceSave is set.
            if (Scribe.mode == LoadSaveMode.Saving) Scribe.node.Add(new XElement(label, value));
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
                value = Scribe.node.Element(label) is XElement e ? (T)Convert.ChangeType(e.Value, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
        }
    }

    public static class LongEventHandler
    {
        static readonly List<Action> queued = new List<Action>();

        /// <summary>Runs now, or when the save or load under way has finished.</summary>
        public static void ExecuteWhenFinished(Action action)
        {
            if (Scribe.mode == LoadSaveMode.Inactive) action(); else queued.Add(action);
        }

        internal static void Finish()
        {
            Scribe.mode = LoadSaveMode.Inactive;
            foreach (Action a in queued.ToList()) a();
            queued.Clear();
        }
    }

    /// <summary>Saves the game time and the current map (its components and things) to an XML file, and loads it back.</summary>
    public static class GameDataSaveLoader
    {
        public static void SaveGame(string file)
        {
            Map map = Find.CurrentMap;
            Scribe.mode = LoadSaveMode.Saving;
            var root = new XElement("savegame", new XAttribute("ticks", GenTicks.TicksGame), new XAttribute("size", map.Size));
            foreach (MapComponent c in map.components) Expose(root, new XElement("component", new XAttribute("class", c.GetType().FullName)), c.ExposeData);
            foreach (Thing t in map.AllThings)
                Expose(root, new XElement("thing", new XAttribute("def", t.def.defName), new XAttribute("x", t.Position.x), new XAttribute("z", t.Position.z)), t.ExposeData);
            root.Save(file);
            LongEventHandler.Finish();
        }

        public static Map LoadGame(string file)
        {
            XElement root = XElement.Load(file);
            Scribe.mode = LoadSaveMode.LoadingVars;
            GenTicks.TicksGame = (int)root.Attribute("ticks");
            var map = new Map((int)root.Attribute("size"));
            foreach (XElement e in root.Elements("component"))
                Expose(null, e, map.components.First(c => c.GetType().FullName == (string)e.Attribute("class")).ExposeData);
            foreach (XElement e in root.Elements("thing"))
            {
                Thing t = ThingMaker.MakeThing(ThingDef.Named((string)e.Attribute("def")));
                Expose(null, e, t.ExposeData);
                GenSpawn.Spawn(t, new IntVec3((int)e.Attribute("x"), 0, (int)e.Attribute("z")), map);
            }
            LongEventHandler.Finish();
            return map;
        }

        static void Expose(XElement parent, XElement node, Action expose)
        {
            Scribe.node = node;
            expose();
            parent?.Add(node);
        }
    }
}
