// Stand-in for the game's loading of a mod: not the game. Reads the mod's Keyed strings, Defs XML
// and textures from its folder, fills the [DefOf] classes and runs every [StaticConstructorOnStartup]
// class, in the order the game does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public static class PlayDataLoader
    {
        public static string ModRootDir;
        public static readonly List<Assembly> RunningModAssemblies = new List<Assembly>();

        /// <summary>Loads the mod at modRootDir whose code is in modAssemblies, then starts it.</summary>
        public static void LoadAllPlayData(string modRootDir, params Assembly[] modAssemblies)
        {
            ModRootDir = modRootDir;
            RunningModAssemblies.AddRange(modAssemblies);
            LanguageDatabase.LoadKeyed(Path.Combine(modRootDir, "Languages", "English", "Keyed"));
            DirectXmlLoader.LoadDefs(Path.Combine(modRootDir, "Defs"));
            DefOfHelper.RebindAllDefOfs();
            // A type initializer that throws, such as a patch whose target is missing, stops the start.
            foreach (Type type in GenTypes.AllTypes.Where(t => t.IsDefined(typeof(StaticConstructorOnStartup), false)))
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
        }
    }

    public static class GenTypes
    {
        public static IEnumerable<Type> AllTypes
            => new[] { typeof(Def).Assembly }.Concat(PlayDataLoader.RunningModAssemblies).Distinct().SelectMany(a => a.GetTypes());

        /// <summary>A type by its full name, or by its plain name when that is unique.</summary>
        public static Type GetTypeInAnyAssembly(string name, Type assignableTo = null)
        {
            name = name.Trim();
            List<Type> found = AllTypes.Where(t => t.FullName == name || (t.Name == name && !t.IsNested)).ToList();
            if (assignableTo != null) found = found.Where(assignableTo.IsAssignableFrom).ToList();
            return found.FirstOrDefault(t => t.FullName == name) ?? found.FirstOrDefault();
        }
    }

    public static class LanguageDatabase
    {
        public static readonly Dictionary<string, string> Keyed = new Dictionary<string, string>();

        public static void LoadKeyed(string dir)
        {
            if (!Directory.Exists(dir)) return;
            foreach (string file in Directory.GetFiles(dir, "*.xml", SearchOption.AllDirectories))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(file);
                foreach (XmlElement entry in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
                    Keyed[entry.Name] = entry.InnerText;
            }
        }

        /// <summary>Fills {0}, {1}... by position and {label} by a named argument's label.</summary>
        public static string Format(string text, NamedArgument[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                text = text.Replace("{" + i + "}", args[i].ToString());
                if (args[i].label != null) text = text.Replace("{" + args[i].label + "}", args[i].ToString());
            }
            return text;
        }
    }

    /// <summary>Reads Defs XML: each element under Defs is a def of the class it is named after.</summary>
    public static class DirectXmlLoader
    {
        private const BindingFlags FieldFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        public static void LoadDefs(string dir)
        {
            var pending = new List<(Def def, XmlElement node)>();
            foreach (string file in Directory.GetFiles(dir, "*.xml", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(file);
                // Attributes other than Class are never read, so ParentName and Abstract have no
                // effect here. The game resolves that inheritance and does not register abstract
                // defs.
                foreach (XmlElement node in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
                {
                    Type defType = GenTypes.GetTypeInAnyAssembly(node.Name, typeof(Def))
                        ?? throw new InvalidOperationException($"{file}: no def class named {node.Name}");
                    Def def = (Def)Activator.CreateInstance(defType);
                    def.defName = node["defName"]?.InnerText;
                    pending.Add((def, node));
                    Register(def);
                }
            }

            // Fields are filled once every def exists, so a def may name one loaded after it.
            foreach ((Def def, XmlElement node) in pending)
                FillObject(def, node);
        }

        /// <summary>Adds the def to the database of its class and of each def class above it.</summary>
        public static void Register(Def def)
        {
            for (Type t = def.GetType(); typeof(Def).IsAssignableFrom(t); t = t.BaseType)
                typeof(DefDatabase<>).MakeGenericType(t).GetMethod("Add").Invoke(null, new object[] { def });
        }

        public static Def FindDef(Type type, string defName)
            => DefDatabase<Def>.AllDefsListForReading.FirstOrDefault(d => d.defName == defName && type.IsInstanceOfType(d));

        private static void FillObject(object obj, XmlElement node)
        {
            foreach (XmlElement child in node.ChildNodes.OfType<XmlElement>())
            {
                FieldInfo field = null;
                for (Type t = obj.GetType(); t != null && field == null; t = t.BaseType)
                    field = t.GetField(child.Name, FieldFlags | BindingFlags.DeclaredOnly);
                // An unknown field throws and stops loading here. The game logs an XML error and
                // carries on.
                if (field == null)
                    throw new InvalidOperationException($"XML error: {obj.GetType().Name} has no field {child.Name}");
                field.SetValue(obj, ObjectFromXml(child, field.FieldType));
            }
        }

        public static object ObjectFromXml(XmlElement node, Type type)
        {
            string className = node.GetAttribute("Class");
            if (!string.IsNullOrEmpty(className))
                type = GenTypes.GetTypeInAnyAssembly(className, type) ?? throw new InvalidOperationException($"XML error: no class {className}");
            string text = node.InnerText.Trim();
            if (typeof(Def).IsAssignableFrom(type))
                return FindDef(type, text) ?? throw new InvalidOperationException($"XML error: no {type.Name} named {text}");
            if (type == typeof(Type))
                return GenTypes.GetTypeInAnyAssembly(text) ?? throw new InvalidOperationException($"XML error: no class {text}");
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(type);
                foreach (XmlElement li in node.ChildNodes.OfType<XmlElement>())
                    list.Add(ObjectFromXml(li, type.GetGenericArguments()[0]));
                return list;
            }
            if (type == typeof(string) || type.IsPrimitive || type.IsEnum || !node.ChildNodes.OfType<XmlElement>().Any() && ParseHelper.CanParse(type))
                return ParseHelper.FromString(text, type);
            object obj = Activator.CreateInstance(type, nonPublic: true);
            FillObject(obj, node);
            return obj;
        }
    }

    public static class ParseHelper
    {
        private static readonly Type[] VectorTypes = { typeof(Vector2), typeof(Vector3), typeof(IntVec2), typeof(IntVec3), typeof(Color), typeof(FloatRange) };
        public static bool CanParse(Type type) => VectorTypes.Contains(type);

        public static object FromString(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text.Replace('|', ','), ignoreCase: true);
            if (type.IsPrimitive) return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            float[] n;
            if (type == typeof(FloatRange))
            {
                n = text.Split('~').Select(Float).ToArray();
                return new FloatRange(n[0], n.Length > 1 ? n[1] : n[0]);
            }
            n = text.Trim('(', ')', ' ').Split(',').Select(Float).ToArray();
            if (type == typeof(Vector2)) return new Vector2(n[0], n[1]);
            if (type == typeof(Vector3)) return new Vector3(n[0], n[1], n[2]);
            if (type == typeof(IntVec2)) return new IntVec2((int)n[0], (int)n[1]);
            if (type == typeof(IntVec3)) return new IntVec3((int)n[0], (int)n[1], (int)n[2]);
            if (type == typeof(Color)) return new Color(n[0], n[1], n[2], n.Length > 3 ? n[3] : 1f);
            throw new InvalidOperationException($"XML error: cannot read {type.Name} from '{text}'");
        }

        private static float Float(string s) => float.Parse(s.Trim(), CultureInfo.InvariantCulture);
    }
}
