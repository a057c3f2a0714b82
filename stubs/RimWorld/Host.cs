// Stands in for the game itself: it loads a mod folder, starts a game with a world and maps,
// ticks it, saves and loads it, and prints what a player would see.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using RimWorld;
using RimWorld.Planet;

namespace Verse
{
    public static class Host
    {
        public static readonly List<string> Lines = new List<string>();
        public static event Action<string> Shown;
        private static readonly Dictionary<string, string> lastChange = new Dictionary<string, string>();

        public static string DataFolder = Path.Combine(Directory.GetCurrentDirectory(), "HostData");
        public static readonly List<Type> AllTypes = typeof(Host).Assembly.GetTypes().ToList();
        public static readonly List<Mod> Mods = new List<Mod>();

        public static void Show(string line)
        {
            Lines.Add(line);
            Shown?.Invoke(line);
        }

        /// <summary>Shows a line only when it differs from the last one under the same key.</summary>
        public static void ShowChange(string key, string line)
        {
            if (lastChange.TryGetValue(key, out var last) && last == line) return;
            lastChange[key] = line;
            Show(line);
        }

        public static string SettingsFile(string packageId, string modType) =>
            Path.Combine(DataFolder, "Config", $"Mod_{packageId}_{modType}.xml");

        public static Type FindType(string name) =>
            AllTypes.FirstOrDefault(t => t.FullName == name) ?? AllTypes.FirstOrDefault(t => t.Name == name);

        /// <summary>Loads a mod folder as the game does: assemblies, mod class, defs, sounds, strings, [DefOf].</summary>
        public static Mod LoadMod(string rootDir)
        {
            var about = XElement.Load(Path.Combine(rootDir, "About", "About.xml"));
            var pack = new ModContentPack
            {
                RootDir = rootDir,
                Name = about.Element("name")?.Value,
                PackageId = about.Element("packageId")?.Value,
            };
            var assemblyDir = Path.Combine(rootDir, "Assemblies");
            if (Directory.Exists(assemblyDir))
                foreach (var dll in Directory.GetFiles(assemblyDir, "*.dll"))
                    AllTypes.AddRange(Assembly.Load(Path.GetFileNameWithoutExtension(dll)).GetTypes());
            foreach (var type in AllTypes.Where(t => t.IsSubclassOf(typeof(Mod)) && !t.IsAbstract).ToList())
                Mods.Add((Mod)Activator.CreateInstance(type, pack));

            VanillaDefs.Make();
            LoadDefs(Directory.GetFiles(Path.Combine(rootDir, "Defs"), "*.xml", SearchOption.AllDirectories));
            foreach (var sound in DefDatabase<SoundDef>.AllDefs)
                foreach (var clip in sound.subSounds.SelectMany(s => s.grains).OfType<AudioGrain_Clip>())
                    if (!Directory.Exists(Path.Combine(rootDir, "Sounds", Path.GetDirectoryName(clip.clipPath)))
                        || !Directory.GetFiles(Path.Combine(rootDir, "Sounds", Path.GetDirectoryName(clip.clipPath)), Path.GetFileName(clip.clipPath) + ".*").Any())
                        Log.Error($"Could not find audio clip {clip.clipPath} for {sound.defName}.");
            var keyed = Path.Combine(rootDir, "Languages", "English", "Keyed");
            if (Directory.Exists(keyed))
                foreach (var file in Directory.GetFiles(keyed, "*.xml"))
                    foreach (var entry in XElement.Load(file).Elements()) Translator.Keyed[entry.Name.LocalName] = entry.Value.Replace("\\n", "\n");
            DefOfHelper.BindDefOfs(AllTypes);
            return Mods.LastOrDefault();
        }

        /// <summary>Makes every def first, so that defs can name each other, then fills their fields.</summary>
        private static void LoadDefs(IEnumerable<string> files)
        {
            var made = new List<(Def def, XElement node)>();
            // Each XML element becomes its own def; the Name, ParentName and Abstract attributes
            // and the patch files that the game applies are not handled here.
            foreach (var node in files.SelectMany(f => XElement.Load(f).Elements()))
            {
                var type = FindType(node.Name.LocalName);
                if (type == null || !type.IsSubclassOf(typeof(Def)))
                {
                    Log.Error($"Could not find a def type named {node.Name.LocalName}.");
                    continue;
                }
                var def = (Def)Activator.CreateInstance(type);
                def.defName = node.Element("defName")?.Value;
                made.Add((def, node));
                GenDefDatabase.Add(def);
            }
            foreach (var (def, node) in made) Fill(def, node);
        }

        private static void Fill(object obj, XElement node)
        {
            foreach (var child in node.Elements())
            {
                var field = obj.GetType().GetField(child.Name.LocalName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (field == null) Log.Error($"XML error: {child.Name.LocalName} doesn't correspond to any field in type {obj.GetType().Name}.");
                else field.SetValue(obj, Read(field.FieldType, child));
            }
        }

        private static object Read(Type type, XElement node)
        {
            if (type == typeof(Type)) return FindType(node.Value) ?? Error($"Could not find a type named {node.Value}.");
            if (typeof(Def).IsAssignableFrom(type))
                return GenDefDatabase.GetDef(type, node.Value) ?? Error($"Could not find {type.Name} named {node.Value}.");
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var li in node.Elements("li")) list.Add(Read(type.GetGenericArguments()[0], li));
                return list;
            }
            if (type == typeof(string) || type.IsPrimitive || type.IsEnum) return Scribe.Parse(type, node.Value);
            var className = node.Attribute("Class")?.Value;
            var obj = Activator.CreateInstance(className == null ? type : FindType(className));
            Fill(obj, node);
            return obj;
        }

        private static object Error(string text)
        {
            Log.Error(text);
            return null;
        }

        /// <summary>A new game with the player's faction and a world with every world component.</summary>
        public static Game NewGame()
        {
            Find.WindowStack.Windows.Clear();
            Current.Game = new Game { World = new World() };
            Find.FactionManager.Add(new Faction { def = VanillaDefs.PlayerColony, Name = "Colony" });
            Current.Game.World.FillComponents();
            return Current.Game;
        }

        public static Map MakeMap(int width, int height)
        {
            var map = new Map(new IntVec3(width, 0, height)) { uniqueID = Current.Game.Maps.Count };
            Current.Game.Maps.Add(map);
            return map;
        }

        public static Pawn SpawnPawn(PawnKindDef kind, Faction faction, IntVec3 cell, Map map, string name = null)
        {
            var pawn = PawnGenerator.GeneratePawn(kind, faction);
            if (name != null) pawn.name = name;
            GenSpawn.Spawn(pawn, cell, map);
            return pawn;
        }

        public static void Tick(int ticks)
        {
            for (int i = 0; i < ticks; i++) Find.TickManager.DoSingleTick();
        }

        public static void SaveGame(string path) => Scribe.SaveToFile(path, "savegame", Current.Game);

        /// <summary>Loads a saved game into a new one, with no windows open.</summary>
        public static Game LoadGame(string path)
        {
            Find.WindowStack.Windows.Clear();
            Current.Game = new Game();
            Scribe.LoadFromFile(path, Current.Game);
            return Current.Game;
        }
    }
}
