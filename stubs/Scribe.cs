// Stand-in for the game's saving and loading (Scribe): not the game. Writes a game to XML and reads
// it back in the game's three passes: values and deep objects, then references, then post-load.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using UnityEngine;

namespace Verse
{
    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        internal static XmlDocument doc;
        internal static XmlElement curParent;
        private static readonly List<(IExposable obj, XmlElement node)> loaded = new List<(IExposable, XmlElement)>();
        private static readonly Dictionary<string, ILoadReferenceable> refs = new Dictionary<string, ILoadReferenceable>();

        public static void SaveToFile(string file, Action exposeRoot)
        {
            doc = new XmlDocument();
            curParent = (XmlElement)doc.AppendChild(doc.CreateElement("savegame"));
            mode = LoadSaveMode.Saving;
            try { exposeRoot(); doc.Save(file); }
            finally { mode = LoadSaveMode.Inactive; doc = null; curParent = null; }
        }

        public static void LoadFromFile(string file, Action exposeRoot)
        {
            doc = new XmlDocument();
            doc.Load(file);
            loaded.Clear();
            refs.Clear();
            try
            {
                mode = LoadSaveMode.LoadingVars;
                curParent = doc.DocumentElement;
                exposeRoot();
                foreach (LoadSaveMode pass in new[] { LoadSaveMode.ResolvingCrossRefs, LoadSaveMode.PostLoadInit })
                {
                    mode = pass;
                    foreach ((IExposable obj, XmlElement node) in loaded.ToList())
                    {
                        curParent = node;
                        obj.ExposeData();
                    }
                }
            }
            finally { mode = LoadSaveMode.Inactive; doc = null; curParent = null; loaded.Clear(); refs.Clear(); }
        }

        internal static XmlElement Child(string label) => curParent?[label];

        internal static XmlElement Write(XmlElement parent, string label, string text = null)
        {
            XmlElement el = (XmlElement)parent.AppendChild(doc.CreateElement(label));
            if (text != null) el.InnerText = text;
            return el;
        }

        internal static string Format(object value) => value switch
        {
            null => "null",
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            IFormattable x when value.GetType().IsPrimitive => x.ToString(null, CultureInfo.InvariantCulture),
            Vector2 v => $"({Format(v.x)}, {Format(v.y)})",
            Vector3 v => $"({Format(v.x)}, {Format(v.y)}, {Format(v.z)})",
            Color c => $"({Format(c.r)}, {Format(c.g)}, {Format(c.b)}, {Format(c.a)})",
            Rot4 r => r.AsInt.ToString(CultureInfo.InvariantCulture),
            SmashTools.Rot8 r => r.AsInt.ToString(CultureInfo.InvariantCulture),
            RimWorld.Planet.PlanetTile t => t.tileId.ToString(CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        internal static object Parse(string text, Type type)
        {
            if (type == typeof(Rot4)) return new Rot4(int.Parse(text, CultureInfo.InvariantCulture));
            if (type == typeof(SmashTools.Rot8)) return new SmashTools.Rot8(int.Parse(text, CultureInfo.InvariantCulture));
            if (type == typeof(RimWorld.Planet.PlanetTile)) return new RimWorld.Planet.PlanetTile(int.Parse(text, CultureInfo.InvariantCulture));
            return ParseHelper.FromString(text, type);
        }

        internal static void WriteDeep(XmlElement el, object obj, Type declared)
        {
            if (obj.GetType() != declared) el.SetAttribute("Class", obj.GetType().FullName);
            XmlElement prev = curParent;
            curParent = el;
            try { ((IExposable)obj).ExposeData(); }
            finally { curParent = prev; }
        }

        internal static object ReadDeep(XmlElement el, Type declared, object[] ctorArgs)
        {
            string className = el.GetAttribute("Class");
            Type type = string.IsNullOrEmpty(className) ? declared : GenTypes.GetTypeInAnyAssembly(className);
            object obj = ctorArgs != null && ctorArgs.Length > 0 ? Activator.CreateInstance(type, ctorArgs) : Activator.CreateInstance(type, nonPublic: true);
            XmlElement prev = curParent;
            curParent = el;
            try { ((IExposable)obj).ExposeData(); }
            finally { curParent = prev; }
            loaded.Add(((IExposable)obj, el));
            if (obj is ILoadReferenceable referenceable) refs[referenceable.GetUniqueLoadID()] = referenceable;
            return obj;
        }

        internal static object Resolve(string id) => id != null && refs.TryGetValue(id, out ILoadReferenceable found) ? found : null;

        internal static LookMode Infer(Type type, LookMode mode)
        {
            if (mode != LookMode.Undefined) return mode;
            if (typeof(Def).IsAssignableFrom(type)) return LookMode.Def;
            return typeof(IExposable).IsAssignableFrom(type) ? LookMode.Deep : LookMode.Value;
        }

        internal static void WriteItem(XmlElement li, object item, LookMode mode, Type declared)
        {
            switch (mode)
            {
                case LookMode.Deep: WriteDeep(li, item, declared); break;
                case LookMode.Reference: li.InnerText = ((ILoadReferenceable)item)?.GetUniqueLoadID() ?? "null"; break;
                case LookMode.Def: li.InnerText = ((Def)item)?.defName ?? "null"; break;
                default: li.InnerText = Format(item); break;
            }
        }

        internal static object ReadItem(XmlElement li, LookMode mode, Type declared, object[] ctorArgs) => mode switch
        {
            LookMode.Deep => ReadDeep(li, declared, ctorArgs),
            LookMode.Reference => Resolve(li.InnerText),
            LookMode.Def => DirectXmlLoader.FindDef(declared, li.InnerText),
            _ => Parse(li.InnerText, declared),
        };
    }

    public static class Scribe_Values
    {
        /// <summary>A missing value loads as defaultValue.</summary>
        public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
        {
            // Writes the value on every save, so forceSave is ignored, while the game skips a
            // value equal to defaultValue unless forceSave is set.
            if (Scribe.mode == LoadSaveMode.Saving)
                Scribe.Write(Scribe.curParent, label, Scribe.Format(value));
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlElement el = Scribe.Child(label);
                value = el == null || (el.InnerText == "null" && !typeof(T).IsValueType) ? defaultValue : (T)Scribe.Parse(el.InnerText, typeof(T));
            }
        }
    }

    public static class Scribe_Defs
    {
        public static void Look<T>(ref T value, string label) where T : Def
        {
            if (Scribe.mode == LoadSaveMode.Saving)
                Scribe.Write(Scribe.curParent, label, value?.defName ?? "null");
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
                value = Scribe.Child(label) is XmlElement el ? (T)DirectXmlLoader.FindDef(typeof(T), el.InnerText) : null;
        }
    }

    public static class Scribe_Deep
    {
        public static void Look<T>(ref T target, string label, params object[] ctorArgs)
        {
            // A null target writes no element, so it loads back as default, while the game writes
            // an element marked IsNull.
            if (Scribe.mode == LoadSaveMode.Saving && target != null)
                Scribe.WriteDeep(Scribe.Write(Scribe.curParent, label), target, typeof(T));
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
                target = Scribe.Child(label) is XmlElement el ? (T)Scribe.ReadDeep(el, typeof(T), ctorArgs) : default;
        }
    }

    public static class Scribe_References
    {
        public static void Look<T>(ref T refee, string label, bool saveDestroyedThings = false) where T : ILoadReferenceable
        {
            // saveDestroyedThings is ignored, so a destroyed thing's ID is written like any other,
            // while the game writes null for it unless that flag is set.
            if (Scribe.mode == LoadSaveMode.Saving)
                Scribe.Write(Scribe.curParent, label, refee?.GetUniqueLoadID() ?? "null");
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
                refee = Scribe.Child(label) is XmlElement el && Scribe.Resolve(el.InnerText) is T found ? found : default;
        }
    }

    public static class Scribe_Collections
    {
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode = LookMode.Undefined, params object[] ctorArgs)
        {
            lookMode = Scribe.Infer(typeof(T), lookMode);
            if (Scribe.mode == LoadSaveMode.Saving && list != null)
            {
                XmlElement el = Scribe.Write(Scribe.curParent, label);
                foreach (T item in list) Scribe.WriteItem(Scribe.Write(el, "li"), item, lookMode, typeof(T));
            }
            else if (Scribe.mode == (lookMode == LookMode.Reference ? LoadSaveMode.ResolvingCrossRefs : LoadSaveMode.LoadingVars))
            {
                list = Scribe.Child(label) is XmlElement el
                    ? el.ChildNodes.OfType<XmlElement>().Select(li => (T)Scribe.ReadItem(li, lookMode, typeof(T), ctorArgs)).ToList()
                    : null;
            }
        }

        public static void Look<K, V>(ref Dictionary<K, V> dict, string label, LookMode keyLookMode, LookMode valueLookMode)
        {
            keyLookMode = Scribe.Infer(typeof(K), keyLookMode);
            valueLookMode = Scribe.Infer(typeof(V), valueLookMode);
            if (Scribe.mode == LoadSaveMode.Saving && dict != null)
            {
                XmlElement el = Scribe.Write(Scribe.curParent, label);
                XmlElement keys = Scribe.Write(el, "keys"), values = Scribe.Write(el, "values");
                foreach (KeyValuePair<K, V> pair in dict)
                {
                    Scribe.WriteItem(Scribe.Write(keys, "li"), pair.Key, keyLookMode, typeof(K));
                    Scribe.WriteItem(Scribe.Write(values, "li"), pair.Value, valueLookMode, typeof(V));
                }
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                if (Scribe.Child(label) is not XmlElement el) { dict = null; return; }
                List<XmlElement> keys = el["keys"].ChildNodes.OfType<XmlElement>().ToList();
                List<XmlElement> values = el["values"].ChildNodes.OfType<XmlElement>().ToList();
                dict = new Dictionary<K, V>();
                for (int i = 0; i < keys.Count; i++)
                    dict[(K)Scribe.ReadItem(keys[i], keyLookMode, typeof(K), null)] = (V)Scribe.ReadItem(values[i], valueLookMode, typeof(V), null);
            }
        }
    }

    /// <summary>Saves the current game to a file, and loads one back as the current game.</summary>
    public static class GameDataSaveLoader
    {
        /// <summary>
        /// Takes a full file path and writes only the game element, while the game's SaveGame takes
        /// a save name, puts the file in the saves folder and writes a meta header first.
        /// </summary>
        public static void SaveGame(string file) => Scribe.SaveToFile(file, () =>
        {
            Game game = Current.Game;
            Scribe_Deep.Look(ref game, "game");
        });

        /// <summary>
        /// Returns the loaded game and leaves Current.Game as it was, whereas the game's LoadGame
        /// returns nothing and makes the loaded game current.
        /// </summary>
        public static Game LoadGame(string file)
        {
            Game game = null;
            Scribe.LoadFromFile(file, () => Scribe_Deep.Look(ref game, "game"));
            game.components.ForEach(c => c.LoadedGame());
            return game;
        }
    }
}
