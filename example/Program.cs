// The host's part, played on the game stand-in in stubs/: loads MoraMod with the DLC package ids given
// as arguments (a number sets the Rand seed), makes a new map and runs one command a line from standard input.
using MoraMod;
using RimWorld;
using Verse;

// Arguments that parse as integers are seeds. All other arguments are package ids for the loader,
// so "Ludeon.RimWorld.Royalty 7" activates that one DLC and seeds Rand with 7.
string[] ids = args.Where(a => !int.TryParse(a, out _)).ToArray();
LoadedModManager.Load(ids);
// Each numeric argument reseeds in turn, so the last one wins. The seed is set before the map
// exists, so the draws its components make afterwards follow it.
foreach (string a in args) if (int.TryParse(a, out int seed)) Rand.Seed = seed;
// The new map becomes Find.CurrentMap and gets one of each MapComponent class. Only "tick" drives
// those components, and "load" replaces this map.
Map map = new Map(50);
// Holds how many Find.Log records "show" has already printed, so that each "show" prints only the
// records added since the previous one.
int shown = 0;

// First throws when no such thing is on the map. The catch at the end of the loop turns that into
// an error line instead of ending the program.
ThingWithComps FindThing(string def) => map.AllThings.OfType<ThingWithComps>().First(t => t.def.defName == def);
// "gizmos" numbers the entries in this list's order, and "click" indexes into the same list.
List<Gizmo> StoneGizmos() => FindThing("YanshenStone").GetGizmos().ToList();

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0) continue;
    try
    {
        switch (w[0])
        {
            case "tick":
                // Counts down from the given number, so zero or a negative count ticks nothing but
                // still prints the tick counter.
                for (int i = int.Parse(w[1]); i > 0; i--) Find.TickManager.DoSingleTick();
                Console.WriteLine($"tick {GenTicks.TicksGame}");
                break;
            case "spawn":
                // An unknown def name gives null from the def lookup and then from MakeThing, and
                // the ?? turns that null into a readable error.
                Thing thing = ThingMaker.MakeThing(ThingDef.Named(w[1])) ?? throw new ArgumentException("no def " + w[1]);
                thing.stackCount = int.Parse(w[2]);
                GenSpawn.Spawn(thing, new IntVec3(int.Parse(w[3]), 0, int.Parse(w[4])), map);
                Console.WriteLine($"spawned {w[1]} x{thing.stackCount} at {thing.Position}");
                break;
            case "gizmos":
                List<Gizmo> gizmos = StoneGizmos();
                for (int i = 0; i < gizmos.Count; i++) Console.WriteLine($"{i}: {((Command)gizmos[i]).defaultLabel}");
                break;
            case "click":
                ((Command_Action)StoneGizmos()[int.Parse(w[1])]).action();
                // If the action put a node dialog on top of the window stack, its text and
                // numbered options are printed so a later "option" command can pick one.
                if (Find.WindowStack.Windows.LastOrDefault() is Dialog_NodeTree open)
                {
                    Console.WriteLine(open.curNode.text);
                    for (int i = 0; i < open.curNode.options.Count; i++) Console.WriteLine($"option {i}: {open.curNode.options[i].text}");
                }
                break;
            case "option":
                // Chooses on the newest open dialog. An option that resolves the tree also closes
                // that dialog, and with no dialog open Last() throws.
                Find.WindowStack.Windows.OfType<Dialog_NodeTree>().Last().Choose(int.Parse(w[1]));
                break;
            case "use":
                FindThing("YanshenConstruct").GetComp<CompUsable>().UsedBy(new Pawn());
                break;
            case "kill":
                FindThing(w[1]).Destroy(DestroyMode.KillFinalize);
                break;
            case "save":
                GameDataSaveLoader.SaveGame(w[1]);
                break;
            case "load":
                // The loaded map replaces the old one for later commands, while the log and the
                // shown count carry over.
                map = GameDataSaveLoader.LoadGame(w[1]);
                break;
            case "show":
                if (map.AllThings.FirstOrDefault(t => t.def.defName == "YanshenStone") is ThingWithComps stone)
                {
                    Comp_YanshenStone comp = stone.GetComp<Comp_YanshenStone>();
                    // The stone counts as awakened when one of its gizmos carries this label.
                    bool awake = stone.GetGizmos().OfType<Command>().Any(g => g.defaultLabel == "岩石共鸣");
                    Console.WriteLine($"stone at {stone.Position}: level {comp.currentLevel}, offerings {comp.accumulatedOfferings}, awakened {awake}, "
                        + $"max hit points {stone.MaxHitPoints}, beauty {stone.GetStatValue(StatDefOf.Beauty)}, "
                        + $"glow radius {stone.GetComp<CompGlower>().Props.glowRadius}, power output {stone.GetComp<CompPowerTrader>().PowerOutput}");
                }
                foreach (Thing t in map.AllThings) Console.WriteLine($"{t.def.defName} x{t.stackCount} at {t.Position}");
                // Only records past the shown count are printed, then the count moves to the end
                // of the log.
                foreach (Record r in Find.Log.Skip(shown)) Console.WriteLine(r);
                shown = Find.Log.Count;
                break;
            default:
                Console.WriteLine($"error: unknown command {w[0]}");
                break;
        }
    }
    catch (Exception e)
    {
        // Any failure, such as a missing or non-numeric argument, prints one error line with the
        // command name, and the loop goes on to the next line.
        Console.WriteLine($"error: {w[0]}: {e.Message}");
    }
}
