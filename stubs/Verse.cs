// Stand-in of the game's API (Verse, Verse.Sound): only the members that src/, example/ and the tests
// call, doing the plain work that lets the mod run here: the mod folder's defs, translations and
// assembly loaded, things spawned on a map and ticked, XML saving through Scribe_Values, and a
// settings listing that records what it shows. No path-finding, rendering, sound or UI toolkit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using UnityEngine;
using RimWorld;
using Verse.AI;

namespace Verse
{
    public class Def { public string defName, label; }

    public class ThingDef : Def
    {
        public Type thingClass;
        public GraphicData graphicData;
        public IntVec3 interactionCellOffset;
        public List<CompProperties> comps = new List<CompProperties>();
    }

    public class GraphicData
    {
        public string texPath;
        public Vector2 drawSize = new Vector2(1f, 1f);

        /// <summary>The texture must exist as Textures/{texPath}.png in a loaded mod.</summary>
        public Material MatSingle
        {
            get
            {
                // Only checks that the file exists and names the material after texPath, whereas
                // the game loads the texture itself and uses a placeholder material when it is
                // missing.
                if (LoadedModManager.RunningMods.Any(m => File.Exists(Path.Combine(m.RootDir, "Textures", texPath + ".png"))))
                    return new Material { name = texPath };
                Log.Error("Could not load Texture2D at " + texPath);
                return new Material { name = "BadTex" };
            }
        }
    }

    public class CompProperties { public Type compClass; }
    public class ThingComp { public CompProperties props; }

    public class EffecterDef : Def
    {
        public Effecter Spawn() => new Effecter { def = this };
    }

    /// <summary>Active lists the effecters spawned and not yet cleaned up.</summary>
    public class Effecter
    {
        public static List<Effecter> Active = new List<Effecter>();
        public EffecterDef def;
        public TargetInfo target;
        public int ticks;
        public Effecter() { Active.Add(this); }
        /// <summary>
        /// Only stores the second target; the game's effecter spawns its sub-effects here.
        /// </summary>
        public void Trigger(TargetInfo a, TargetInfo b) => target = b;
        public void EffectTick(TargetInfo a, TargetInfo b) => ticks++;
        public void Cleanup() => Active.Remove(this);
    }

    public static class DefDatabase<T> where T : Def
    {
        public static List<T> AllDefsListForReading = new List<T>();
        public static T GetNamedSilentFail(string defName) => AllDefsListForReading.Find(d => d.defName == defName);
        /// <summary>
        /// Throws when the def is missing, whereas the game's GetNamed logs an error and returns
        /// null.
        /// </summary>
        public static T GetNamed(string defName) => GetNamedSilentFail(defName) ?? throw new KeyNotFoundException(typeof(T).Name + " " + defName);
    }

    public static class Translator
    {
        public static Dictionary<string, string> Keyed = new Dictionary<string, string>();

        /// <summary>Falls back to the key itself; {0}, {1}… take the arguments in order.</summary>
        public static string Translate(this string key, params object[] args)
        {
            string text = Keyed.TryGetValue(key, out string found) ? found : key;
            for (int i = 0; i < args.Length; i++)
                text = text.Replace("{" + i + "}", Convert.ToString(args[i], CultureInfo.InvariantCulture));
            return text;
        }
    }

    public static class GenText
    {
        public static string ToStringPercent(this float f) => (f * 100f).ToString("0", CultureInfo.InvariantCulture) + "%";
    }

    public static class Log
    {
        public static void Message(string text) => Console.WriteLine(text);
        public static void Error(string text) => Console.WriteLine("Error: " + text);
    }

    public static class Rand
    {
        static readonly System.Random random = new System.Random();
        public static float Range(float min, float max) => min + (float)random.NextDouble() * (max - min);
    }

    public static class Find
    {
        public static TickManager TickManager = new TickManager();
        public static Map CurrentMap;
    }

    public class TickManager
    {
        public int TicksGame;

        /// <summary>Every thing spawned on the current map ticks once.</summary>
        public void DoSingleTick()
        {
            TicksGame++;
            // Ticks every spawned thing each tick, whereas the game ticks only things whose def
            // asks for ticking, through its tick lists.
            foreach (Thing thing in Find.CurrentMap.things.ToList())
                if (thing.Spawned) thing.DoTick();
        }
    }

    public struct IntVec3
    {
        public int x, y, z;
        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public static readonly IntVec3 Invalid = new IntVec3(-1000, -1000, -1000);
        public bool IsValid => y >= 0;
        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public struct Rot4
    {
        readonly int rot;
        Rot4(int rot) { this.rot = rot; }
        public static readonly Rot4 East = new Rot4(1), West = new Rot4(3);
        public Rot4 Opposite => new Rot4((rot + 2) % 4);
        public float AsAngle => rot * 90f;
        public Quaternion AsQuat => new Quaternion { angle = AsAngle };
        public static bool operator ==(Rot4 a, Rot4 b) => a.rot == b.rot;
        public static bool operator !=(Rot4 a, Rot4 b) => a.rot != b.rot;
        public override bool Equals(object obj) => obj is Rot4 other && other == this;
        public override int GetHashCode() => rot;
    }

    public struct TargetInfo
    {
        public Thing Thing;
        public IntVec3 Cell;
        public Map Map;
        public TargetInfo(IntVec3 cell, Map map) { Thing = null; Cell = cell; Map = map; }
        public static implicit operator TargetInfo(Thing t) => new TargetInfo(t.Position, t.Map) { Thing = t };
    }

    public struct LocalTargetInfo
    {
        public Thing Thing;
        public static implicit operator LocalTargetInfo(Thing t) => new LocalTargetInfo { Thing = t };
    }

    public interface IExposable { void ExposeData(); }
    public interface IThingHolderWithDrawnPawn { }
    public enum DestroyMode { Vanish }
    public enum PawnPosture { LayingOnGroundFaceUp }
    public enum AltitudeLayer { Building = 1, MoteOverhead = 2 }

    public static class Altitudes
    {
        public static float AltitudeFor(this AltitudeLayer layer) => (float)layer;
    }

    public class Thing : IExposable
    {
        static int nextId;
        public readonly int thingIDNumber = nextId++;
        public ThingDef def;
        public string label;
        public IntVec3 Position = IntVec3.Invalid;
        public Rot4 Rotation;
        public int HitPoints, MaxHitPoints;
        public List<ThingComp> comps = new List<ThingComp>();
        public Map Map { get; internal set; }
        public bool Destroyed { get; private set; }
        public bool Spawned => Map != null;
        public string LabelShort => label ?? def?.label;
        public IntVec3 InteractionCell => Position + def.interactionCellOffset;
        public Vector3 DrawPos => new Vector3(Position.x + 0.5f, AltitudeLayer.Building.AltitudeFor(), Position.z + 0.5f);

        public T GetComp<T>() where T : ThingComp => comps.OfType<T>().FirstOrDefault();
        /// <summary>
        /// Adds the raw id to the tick count, whereas the game adds a hash of the id, so the
        /// matching ticks differ.
        /// </summary>
        public bool IsHashIntervalTick(int interval) => (Find.TickManager.TicksGame + thingIDNumber) % interval == 0;

        public void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            Map.things.Remove(this);
            Map.listerBuildings.allBuildingsColonist.Remove(this as Building);
            Map = null;
        }

        public void Destroy()
        {
            if (Spawned) DeSpawn();
            Destroyed = true;
        }

        public void DoTick() => Tick();
        protected virtual void Tick() { }
        public void DrawNowAt(Vector3 drawLoc, bool flip = false) => DrawAt(drawLoc, flip);

        /// <summary>Draws the def's graphic at its draw size.</summary>
        protected virtual void DrawAt(Vector3 drawLoc, bool flip = false) =>
            Graphics.DrawMesh(MeshPool.plane10, Matrix4x4.TRS(drawLoc, Rotation.AsQuat, new Vector3(def.graphicData.drawSize.x, 1f, def.graphicData.drawSize.y)), def.graphicData.MatSingle, 0);

        public virtual void ExposeData() { }
        public virtual string GetInspectString() => "";
        public virtual IEnumerable<Gizmo> GetGizmos() => Enumerable.Empty<Gizmo>();
        public virtual IEnumerable<FloatMenuOption> GetFloatMenuOptions(Pawn selPawn) => Enumerable.Empty<FloatMenuOption>();
    }

    public class Building : Thing { }

    public class ThingOwner
    {
        public List<Thing> things = new List<Thing>();

        public bool TryAdd(Thing item, bool canMergeWithExistingStacks = true)
        {
            if (item.Spawned || things.Contains(item)) return false;
            things.Add(item);
            return true;
        }
    }

    public static class ThingMaker
    {
        /// <summary>Makes the def's thingClass with a comp for each of the def's comps.</summary>
        public static Thing MakeThing(ThingDef def)
        {
            var thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            foreach (CompProperties props in def.comps)
            {
                var comp = (ThingComp)Activator.CreateInstance(props.compClass);
                comp.props = props;
                thing.comps.Add(comp);
            }
            return thing;
        }
    }

    public static class GenSpawn
    {
        public static Thing Spawn(Thing thing, IntVec3 cell, Map map)
        {
            thing.Position = cell;
            thing.Map = map;
            map.things.Add(thing);
            if (thing is Building building) map.listerBuildings.allBuildingsColonist.Add(building);
            return thing;
        }
    }

    /// <summary>Every building spawned here counts as the colony's.</summary>
    public class Map
    {
        public IntVec3 Size = new IntVec3(50, 1, 50);
        public List<Thing> things = new List<Thing>();
        public ListerBuildings listerBuildings = new ListerBuildings();
        public bool InBounds(IntVec3 c) => c.x >= 0 && c.z >= 0 && c.x < Size.x && c.z < Size.z;
    }

    public class ListerBuildings { public List<Building> allBuildingsColonist = new List<Building>(); }

    public class Pawn : Thing
    {
        static readonly Dictionary<Thing, Pawn> reservations = new Dictionary<Thing, Pawn>();
        public Pawn_ApparelTracker apparel = new Pawn_ApparelTracker();
        public Pawn_DraftController drafter = new Pawn_DraftController();
        public Pawn_JobTracker jobs;

        public Pawn() { jobs = new Pawn_JobTracker(this); }

        public bool Drafted => drafter.Drafted;
        public Pawn_DrawTracker Drawer => new Pawn_DrawTracker { renderer = new PawnRenderer { pawn = this } };
        protected override void Tick() => jobs.JobTrackerTick();

        public bool CanReserve(Thing target) => !reservations.TryGetValue(target, out Pawn holder) || holder == this;

        /// <summary>
        /// Ignores maxPawns, stackCount and layer, and one pawn holds a thing across all maps; the
        /// game's per-map reservation manager can share a target up to maxPawns.
        /// </summary>
        public bool Reserve(Thing target, Job job, int maxPawns, int stackCount, object layer, bool errorOnFailed)
        {
            if (!CanReserve(target)) return false;
            reservations[target] = this;
            return true;
        }

        public void ReleaseReservations()
        {
            foreach (Thing target in reservations.Where(r => r.Value == this).Select(r => r.Key).ToList())
                reservations.Remove(target);
        }

        /// <summary>No path-finding: every cell of the pawn's map counts as reachable.</summary>
        public bool CanReach(IntVec3 cell, PathEndMode peMode, Danger maxDanger) => Spawned && Map.InBounds(cell);
    }

    public class Pawn_DrawTracker { public PawnRenderer renderer; }

    public class PawnRenderer
    {
        public Pawn pawn;
        public void RenderPawnAt(Vector3 drawLoc) => Graphics.Drawn.Add($"pawn {pawn.LabelShort} at {drawLoc}");
    }

    public class FloatMenuOption
    {
        public string Label;
        public Action action;
        public FloatMenuOption(string label, Action action) { Label = label; this.action = action; }
    }

    public abstract class Gizmo { }

    public class Command_Toggle : Gizmo
    {
        public string defaultLabel, defaultDesc;
        public Texture2D icon;
        public Action toggleAction;
        public Func<bool> isActive;
    }

    public static class MeshPool { public static readonly Mesh plane10 = new Mesh { name = "plane10" }; }
    public static class ShaderDatabase { public static readonly Shader SolidColorBehind = new Shader(); }

    public static class SolidColorMaterials
    {
        public static Material NewSolidColorMaterial(Color color, Shader shader) => new Material { name = "SolidColor", color = color };
    }

    public static class ParseHelper
    {
        public static object FromString(string text, Type type)
        {
            if (type == typeof(Type)) return LoadedModManager.TypeNamed(text);
            if (type.IsEnum) return Enum.Parse(type, text);
            if (type == typeof(Vector2) || type == typeof(IntVec3))
            {
                float[] n = text.Trim('(', ')', ' ').Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                return type == typeof(Vector2) ? (object)new Vector2(n[0], n[1]) : new IntVec3((int)n[0], (int)n[1], (int)n[2]);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Saves and loads one IExposable as an XML file, one element per Scribe_Values.Look.</summary>
    public static class Scribe
    {
        internal static XElement node;
        internal static bool saving;

        public static void SaveToFile(IExposable target, string path)
        {
            node = new XElement("saved");
            saving = true;
            target.ExposeData();
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            node.Save(path);
            node = null;
            saving = false;
        }

        public static void LoadFromFile(IExposable target, string path)
        {
            node = XElement.Load(path);
            target.ExposeData();
            node = null;
        }
    }

    public static class Scribe_Values
    {
        /// <summary>A value missing from the file loads as defaultValue.</summary>
        public static void Look<T>(ref T value, string label, T defaultValue = default)
        {
            if (Scribe.node == null) return;
            if (Scribe.saving)
            {
                // Writes every value, even one equal to defaultValue, which the game leaves out
                // unless forceSave is set.
                Scribe.node.Add(new XElement(label, Convert.ToString(value, CultureInfo.InvariantCulture)));
                return;
            }
            XElement element = Scribe.node.Element(label);
            value = element == null ? defaultValue : (T)ParseHelper.FromString(element.Value, typeof(T));
        }
    }

    public class ModContentPack { public string RootDir, PackageId; }

    public static class GenFilePaths { public static string ConfigFolderPath = Path.Combine(Path.GetTempPath(), "MendingPotConfig"); }

    public abstract class Mod
    {
        public ModContentPack Content;
        ModSettings settings;

        public Mod(ModContentPack content) { Content = content; }

        /// <summary>Read on first call from Mod_{packageId}_{class}.xml in the config folder.</summary>
        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (settings == null)
            {
                settings = new T { path = Path.Combine(GenFilePaths.ConfigFolderPath, $"Mod_{Content.PackageId}_{GetType().Name}.xml") };
                if (File.Exists(settings.path)) Scribe.LoadFromFile(settings, settings.path);
            }
            return (T)settings;
        }

        public virtual string SettingsCategory() => "";
        public virtual void DoSettingsWindowContents(Rect inRect) { }
    }

    public abstract class ModSettings : IExposable
    {
        internal string path;
        public virtual void ExposeData() { }
        public void Write() => Scribe.SaveToFile(this, path);
    }

    /// <summary>Shown records what the window shows; the n-th slider of a drawing returns the n-th of
    /// GivenSliderValues held within its range, or keeps its value when none was given.</summary>
    public class Listing_Standard
    {
        public static List<string> Shown = new List<string>();
        public static List<float> GivenSliderValues = new List<float>();
        int sliders;

        public void Begin(Rect rect) => Shown.Clear();
        public void Label(string label) => Shown.Add(label);
        public void Gap(float gapHeight = 12f) { }
        public void End() => GivenSliderValues.Clear();

        public float Slider(float value, float min, float max)
        {
            if (sliders < GivenSliderValues.Count) value = Math.Max(min, Math.Min(max, GivenSliderValues[sliders]));
            sliders++;
            Shown.Add($"[slider {min}-{max}: {value}]");
            return value;
        }
    }

    /// <summary>The host's loading of a mod folder: its assemblies, Keyed translations and Defs, then its Mod class.</summary>
    public static class LoadedModManager
    {
        public static List<ModContentPack> RunningMods = new List<ModContentPack>();
        static readonly List<Assembly> assemblies = new List<Assembly> { typeof(Thing).Assembly };

        public static Mod LoadMod(string rootDir)
        {
            var content = new ModContentPack { RootDir = rootDir, PackageId = XElement.Load(Path.Combine(rootDir, "About", "About.xml")).Element("packageId").Value };
            RunningMods.Add(content);
            var modAssemblies = new List<Assembly>();
            foreach (string file in Directory.GetFiles(Path.Combine(rootDir, "Assemblies"), "*.dll"))
            {
                // An assembly that the host already has is used as it is.
                AssemblyName name = AssemblyName.GetAssemblyName(file);
                Assembly assembly;
                try { assembly = Assembly.Load(name); }
                catch (FileNotFoundException) { assembly = Assembly.LoadFrom(file); }
                modAssemblies.Add(assembly);
            }
            assemblies.AddRange(modAssemblies);
            foreach (string file in Directory.GetFiles(Path.Combine(rootDir, "Languages", "English", "Keyed"), "*.xml"))
                foreach (XElement entry in XElement.Load(file).Elements())
                    Translator.Keyed[entry.Name.LocalName] = entry.Value;
            foreach (string file in Directory.GetFiles(Path.Combine(rootDir, "Defs"), "*.xml", SearchOption.AllDirectories))
                foreach (XElement element in XElement.Load(file).Elements())
                {
                    Type defType = TypeNamed(element.Name.LocalName);
                    if (defType == null) continue;
                    var defs = (IList)typeof(DefDatabase<>).MakeGenericType(defType).GetField("AllDefsListForReading").GetValue(null);
                    // Adds each element as a def as it stands: ParentName inheritance and the
                    // Abstract attribute are not applied, unlike the game's def loading.
                    defs.Add(FromXml(element, defType));
                }
            // Makes only the first non-abstract Mod subclass, whereas the game makes an instance
            // of every Mod subclass in the mod's assemblies.
            Type modClass = modAssemblies.SelectMany(a => a.GetTypes()).First(t => t.IsSubclassOf(typeof(Mod)) && !t.IsAbstract);
            return (Mod)Activator.CreateInstance(modClass, content);
        }

        /// <summary>By full or short name, in the stand-in and the loaded mods' assemblies.</summary>
        public static Type TypeNamed(string name) =>
            assemblies.SelectMany(a => a.GetTypes()).FirstOrDefault(t => t.FullName == name || t.Name == name);

        /// <summary>Fills the fields that the type holds from child elements and skips the rest; a
        /// Class attribute names a subclass.</summary>
        static object FromXml(XElement element, Type type)
        {
            XAttribute cls = element.Attribute("Class");
            if (cls != null) type = TypeNamed(cls.Value);
            if (!element.HasElements && (type.IsValueType || type == typeof(string) || type == typeof(Type)))
                return ParseHelper.FromString(element.Value, type);
            object obj = Activator.CreateInstance(type);
            if (obj is IList list)
            {
                foreach (XElement item in element.Elements()) list.Add(FromXml(item, type.GetGenericArguments()[0]));
                return list;
            }
            foreach (XElement child in element.Elements())
            {
                FieldInfo field = type.GetField(child.Name.LocalName);
                if (field != null) field.SetValue(obj, FromXml(child, field.FieldType));
            }
            return obj;
        }
    }
}

namespace Verse.Sound
{
    /// <summary>src/ imports this namespace and calls nothing in it.</summary>
    public static class SoundStarter { }
}
