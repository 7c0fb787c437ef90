// The host's part on the stand-in in stubs/: loads the mod folder as the game does, spawns one pot
// on a small map, then reads one player action a line from standard input (`help` lists them).
// Arguments: [mod folder, default .] [config folder, default the stand-in's].
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;

const string Help = @"settings                      show the settings window
sliders <per plasteel> <per cycle>   move its two sliders
colonist <name> [<apparel> <hp>/<max> ...]   add a colonist, e.g. colonist Ann parka 40/100 hat 10/20
draft <name> | undraft <name>
power on|off | refuel <plasteel>
menu <name> | choose <number>  list the pot's float-menu options for a colonist, choose one
work <name>                   run the work giver's scan for a colonist and start the job it gives
tick <n>                      advance n ticks
inspect | gizmos | toggle     the pot's inspect string, its gizmos, flip its auto-use gizmo
status [<name>]               apparel hit points, place and job of colonists, the pot's fuel
draw                          draw the pot; show what was drawn and the flecks and effecters since
save <file> | load <file>     save the pot to a file, load it back
quit";

// Set before LoadMod and before any settings are read: GetSettings builds its file path from
// ConfigFolderPath on its first call and keeps it, so a later change would not reach the loaded
// settings.
if (args.Length > 1) GenFilePaths.ConfigFolderPath = args[1];
// LoadMod reads About/About.xml, every dll under Assemblies, the English Keyed files and all XML
// under Defs, then makes the mod's Mod class; a missing folder throws here, before the loop and
// its handler.
Mod mod = LoadedModManager.LoadMod(Path.GetFullPath(args.Length > 0 ? args[0] : "."));
// TickManager.DoSingleTick ticks the things of Find.CurrentMap, so the map must be set there as
// well as spawned on.
Map map = Find.CurrentMap = new Map();
// GetNamed throws if no loaded def has this defName; MakeThing gives the thing one comp per entry
// of the def's comps, which the power, refuel and status actions look up with GetComp.
Thing pot = GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("LANDALIO_MP_MendingPot")), new IntVec3(5, 0, 5), map);
// Names match without regard to case, so Ann and ann are one colonist; adding a taken name throws
// ArgumentException, which the loop's handler reports.
var colonists = new Dictionary<string, Pawn>(StringComparer.OrdinalIgnoreCase);
// Keeps the options of the last menu action so that choose numbers refer to that list; before any
// menu it is empty, and choose fails with an out-of-range index that the handler catches as an
// ArgumentException.
List<FloatMenuOption> menu = new List<FloatMenuOption>();
Console.WriteLine($"Loaded {mod.Content.PackageId}; {pot.LabelShort} at {pot.Position}, interaction cell {pot.InteractionCell}. Type help for actions.");

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0) continue;
    try
    {
        // The lowered word is written back because draft/undraft and gizmos/toggle compare w[0]
        // again below.
        switch (w[0] = w[0].ToLowerInvariant())
        {
            case "help": Console.WriteLine(Help); break;
            case "settings": ShowSettings(); break;
            case "sliders":
                // Both numbers are queued for the next settings drawing, whose n-th slider takes
                // the n-th value clamped to its range and whose End clears the queue; that drawing
                // applies them, and ShowSettings draws again to print the result. A missing number
                // throws before anything is queued.
                Listing_Standard.GivenSliderValues.AddRange(new[] { float.Parse(w[1]), float.Parse(w[2]) });
                mod.DoSettingsWindowContents(default);
                ShowSettings();
                break;
            case "colonist":
                var pawn = new Pawn { label = w[1] };
                // Reads apparel/hit-point pairs after the name: colonist Ann parka 40/100 hat
                // gives a parka at 40 of 100 and drops the lone hat, since i + 1 must still be
                // within the words.
                for (int i = 2; i + 1 < w.Length; i += 2)
                {
                    string[] hp = w[i + 1].Split('/');
                    pawn.apparel.WornApparel.Add(new Apparel { label = w[i], HitPoints = int.Parse(hp[0]), MaxHitPoints = int.Parse(hp[1]) });
                }
                colonists.Add(pawn.label, pawn);
                // Each colonist stands at x = 1 + the count after adding, on z = 2: the first at
                // (2, 0, 2), the second at (3, 0, 2).
                GenSpawn.Spawn(pawn, new IntVec3(1 + colonists.Count, 0, 2), map);
                Status(pawn);
                break;
            case "draft":
            case "undraft":
                // Colonist throws KeyNotFoundException for an unknown name; undraft clears the
                // flag because only draft sets it.
                Colonist(w[1]).drafter.Drafted = w[0] == "draft";
                Status(Colonist(w[1]));
                break;
            case "power":
                // Any word other than on switches the power off.
                pot.GetComp<CompPowerTrader>().PowerOn = w[1] == "on";
                Console.WriteLine("power " + (pot.GetComp<CompPowerTrader>().PowerOn ? "on" : "off"));
                break;
            case "refuel":
                // Refuel adds at most up to the comp's fuelCapacity and drops the rest.
                pot.GetComp<CompRefuelable>().Refuel(float.Parse(w[1]));
                Console.WriteLine($"pot fuel: {pot.GetComp<CompRefuelable>().Fuel} plasteel");
                break;
            case "menu":
                menu = pot.GetFloatMenuOptions(Colonist(w[1])).ToList();
                for (int i = 0; i < menu.Count; i++)
                    Console.WriteLine($"{i + 1}. {menu[i].Label}{(menu[i].action == null ? " (disabled)" : "")}");
                break;
            case "choose":
                FloatMenuOption option = menu[int.Parse(w[1]) - 1];
                if (option.action == null) Console.WriteLine("That option is disabled.");
                else option.action();
                // Every colonist is shown because the chosen action may start a job or move any of
                // them.
                colonists.Values.ToList().ForEach(Status);
                break;
            case "work":
                Pawn worker = Colonist(w[1]);
                WorkGiver_Scanner giver = DefDatabase<WorkGiverDef>.GetNamed("LANDALIO_MP_UseMendingPot").Worker;
                // Follows the work giver's order: ShouldSkip first, then the first potential thing
                // for which HasJobOnThing holds; only that thing is passed to JobOnThing.
                Thing target = giver.ShouldSkip(worker) ? null : giver.PotentialWorkThingsGlobal(worker).FirstOrDefault(t => giver.HasJobOnThing(worker, t));
                if (target == null) Console.WriteLine($"{worker.label}: no work from the mending pot.");
                else Console.WriteLine(worker.jobs.StartJob(giver.JobOnThing(worker, target)) ? $"{worker.label} took the job." : $"{worker.label} could not start the job.");
                Status(worker);
                break;
            case "tick":
                // Each tick raises TicksGame and ticks every spawned thing on the map; a pawn's
                // tick runs its job driver, which starts its next toil.
                for (int i = int.Parse(w[1]); i > 0; i--) Find.TickManager.DoSingleTick();
                Console.WriteLine($"tick {Find.TickManager.TicksGame}");
                colonists.Values.ToList().ForEach(Status);
                break;
            case "inspect": Console.WriteLine(pot.GetInspectString()); break;
            case "gizmos":
            case "toggle":
                // Only Command_Toggle gizmos are shown; toggle flips each of them before printing,
                // so the printed state is the new one.
                foreach (Command_Toggle toggle in pot.GetGizmos().OfType<Command_Toggle>())
                {
                    if (w[0] == "toggle") toggle.toggleAction();
                    Console.WriteLine($"[{(toggle.isActive() ? "on" : "off")}] {toggle.defaultLabel}: {toggle.defaultDesc}");
                }
                break;
            case "status":
                (w.Length > 1 ? new List<Pawn> { Colonist(w[1]) } : colonists.Values.ToList()).ForEach(Status);
                Console.WriteLine($"pot fuel: {pot.GetComp<CompRefuelable>().Fuel} plasteel");
                break;
            case "draw":
                // Drawn is cleared first so only this draw's meshes print; flecks are cleared
                // after printing, so the next draw shows those thrown since; effecters stay listed
                // until their Cleanup removes them.
                UnityEngine.Graphics.Drawn.Clear();
                pot.DrawNowAt(pot.DrawPos);
                UnityEngine.Graphics.Drawn.ForEach(d => Console.WriteLine("drawn: " + d));
                FleckMaker.Thrown.ForEach(f => Console.WriteLine("fleck: " + f));
                FleckMaker.Thrown.Clear();
                Effecter.Active.ForEach(e => Console.WriteLine($"effecter: {e.def.defName} at {e.target.Cell}, {e.ticks} ticks"));
                break;
            // Save writes one element per Scribe_Values.Look in the pot's ExposeData; load reads
            // them back into the same pot, and a missing file or broken XML ends in the handler.
            case "save": Scribe.SaveToFile(pot, w[1]); Console.WriteLine("saved to " + w[1]); break;
            case "load": Scribe.LoadFromFile(pot, w[1]); Console.WriteLine(pot.GetInspectString()); break;
            case "quit": return;
            default: Console.WriteLine("Unknown action; type help."); break;
        }
    }
    catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is KeyNotFoundException
        || e is ArgumentException || e is IOException || e is System.Xml.XmlException)
    {
        // Only these exception types, those raised by bad numbers, names or files, are reported
        // while the loop goes on; any other ends the program.
        Console.WriteLine("Could not do that: " + e.Message);
    }
}

Pawn Colonist(string name) => colonists.TryGetValue(name, out Pawn p) ? p : throw new KeyNotFoundException("no colonist named " + name);

void ShowSettings()
{
    // Drawing the window fills Listing_Standard.Shown, which is printed under the category
    // heading.
    mod.DoSettingsWindowContents(default);
    Console.WriteLine("== " + mod.SettingsCategory() + " ==");
    Listing_Standard.Shown.ForEach(Console.WriteLine);
}

void Status(Pawn p)
{
    // A colonist that is not spawned is reported as in the pot.
    string place = p.Spawned ? "at " + p.Position : "in the pot";
    // lastJobEndCondition stays None until a job of this pawn first ends.
    string job = p.jobs.curDriver?.job.def.defName ?? $"no job (last ended {p.jobs.lastJobEndCondition})";
    string apparel = string.Join(", ", p.apparel.WornApparel.Select(a => $"{a.label} {a.HitPoints}/{a.MaxHitPoints}"));
    Console.WriteLine($"{p.label}: {place}{(p.Drafted ? ", drafted" : "")}, {job}; apparel: {apparel}");
}
