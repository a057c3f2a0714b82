// Stands in for the game's API: saving and loading as XML. Loading runs three passes: LoadingVars
// makes the objects, ResolvingCrossRefs sets references by load id, PostLoadInit finishes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Verse
{
    public enum LoadSaveMode { Inactive, Saving, LoadingVars, ResolvingCrossRefs, PostLoadInit }

    public enum LookMode { Undefined, Value, Deep, Reference, Def }

    public interface IExposable { void ExposeData(); }

    public interface ILoadReferenceable { string GetUniqueLoadID(); }

    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        internal static XElement curNode;
        private static readonly List<(IExposable obj, XElement node)> loaded = new List<(IExposable, XElement)>();
        private static readonly Dictionary<string, ILoadReferenceable> byId = new Dictionary<string, ILoadReferenceable>();

        public static void SaveToFile(string path, string rootName, IExposable obj)
        {
            var root = new XElement(rootName);
            mode = LoadSaveMode.Saving;
            try { Expose(obj, root); }
            finally { mode = LoadSaveMode.Inactive; }
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            root.Save(path);
        }

        public static void LoadFromFile(string path, IExposable obj)
        {
            loaded.Clear();
            byId.Clear();
            try
            {
                mode = LoadSaveMode.LoadingVars;
                Load(obj, XElement.Load(path));
                foreach (var pass in new[] { LoadSaveMode.ResolvingCrossRefs, LoadSaveMode.PostLoadInit })
                {
                    mode = pass;
                    foreach (var (each, node) in loaded.ToList()) Expose(each, node);
                }
            }
            finally { mode = LoadSaveMode.Inactive; loaded.Clear(); byId.Clear(); }
        }

        internal static void Expose(IExposable obj, XElement node)
        {
            var parent = curNode;
            curNode = node;
            try { obj.ExposeData(); }
            finally { curNode = parent; }
        }

        /// <summary>Reads an object in LoadingVars and keeps it, after its children, for the later passes.</summary>
        internal static void Load(IExposable obj, XElement node)
        {
            Expose(obj, node);
            loaded.Add((obj, node));
            if (obj is ILoadReferenceable referenceable) byId[referenceable.GetUniqueLoadID()] = referenceable;
        }

        internal static T MakeDeep<T>(XElement node, object[] ctorArgs)
        {
            string className = node.Attribute("Class")?.Value;
            var type = className == null ? typeof(T) : Host.FindType(className);
            var obj = (T)Activator.CreateInstance(type, ctorArgs);
            Load((IExposable)obj, node);
            return obj;
        }

        internal static XElement WriteDeep(string name, IExposable obj)
        {
            // The Class attribute is written for every object here, as the type's full name. The
            // game writes it only when the object's type differs from the declared type.
            var node = new XElement(name, new XAttribute("Class", obj.GetType().FullName));
            Expose(obj, node);
            return node;
        }

        internal static T Resolve<T>(string id) =>
            id != null && byId.TryGetValue(id, out var found) ? (T)found : default;

        internal static string Format(object value) => value switch
        {
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        internal static object Parse(Type type, string text) =>
            type == typeof(string) ? text
            : type.IsEnum ? Enum.Parse(type, text)
            : type == typeof(IntVec3) ? IntVec3.FromString(text)
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);

        internal static XElement Child(string label) => curNode.Element(label);
    }

    public static class Scribe_Values
    {
        /// <summary>A value equal to its default is not written, and a missing one loads as the default.</summary>
        public static void Look<T>(ref T value, string label, T defaultValue = default)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (!EqualityComparer<T>.Default.Equals(value, defaultValue))
                    Scribe.curNode.Add(new XElement(label, Scribe.Format(value)));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                var node = Scribe.Child(label);
                value = node == null ? defaultValue : (T)Scribe.Parse(typeof(T), node.Value);
            }
        }
    }

    public static class Scribe_Defs
    {
        public static void Look<T>(ref T value, string label) where T : Def
        {
            if (Scribe.mode == LoadSaveMode.Saving && value != null)
                Scribe.curNode.Add(new XElement(label, value.defName));
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                var node = Scribe.Child(label);
                value = node == null ? null : (T)GenDefDatabase.GetDef(typeof(T), node.Value);
            }
        }
    }

    public static class Scribe_Deep
    {
        public static void Look<T>(ref T target, string label, params object[] ctorArgs)
        {
            if (Scribe.mode == LoadSaveMode.Saving && target != null)
                Scribe.curNode.Add(Scribe.WriteDeep(label, (IExposable)target));
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                var node = Scribe.Child(label);
                target = node == null ? default : Scribe.MakeDeep<T>(node, ctorArgs);
            }
        }
    }

    public static class Scribe_References
    {
        public static void Look<T>(ref T refee, string label) where T : ILoadReferenceable
        {
            if (Scribe.mode == LoadSaveMode.Saving && refee != null)
                Scribe.curNode.Add(new XElement(label, refee.GetUniqueLoadID()));
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
                refee = Scribe.Resolve<T>(Scribe.Child(label)?.Value);
        }
    }

    public static class Scribe_Collections
    {
        /// <summary>A null list is not written, and a missing one loads as null.</summary>
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode, params object[] ctorArgs)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (list == null) return;
                var node = new XElement(label);
                foreach (var item in list)
                    node.Add(item == null ? new XElement("li", new XAttribute("IsNull", "True"))
                        : lookMode == LookMode.Deep ? Scribe.WriteDeep("li", (IExposable)item)
                        : lookMode == LookMode.Reference ? new XElement("li", ((ILoadReferenceable)item).GetUniqueLoadID())
                        : new XElement("li", Scribe.Format(item)));
                Scribe.curNode.Add(node);
                return;
            }
            var saved = Scribe.curNode?.Element(label);
            var items = saved?.Elements("li").Select(li => li.Attribute("IsNull") != null ? null : li);
            if (Scribe.mode == LoadSaveMode.LoadingVars && lookMode != LookMode.Reference)
                list = items?.Select(li => li == null ? default
                    : lookMode == LookMode.Deep ? Scribe.MakeDeep<T>(li, ctorArgs)
                    : (T)Scribe.Parse(typeof(T), li.Value)).ToList();
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs && lookMode == LookMode.Reference)
                list = items?.Select(li => Scribe.Resolve<T>(li?.Value)).ToList();
        }
    }
}
