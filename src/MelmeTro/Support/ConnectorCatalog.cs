using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace MelmeTro.Support
{
    /// <summary>
    /// Where the engine finds operations and formatters.
    /// </summary>
    public abstract class CacheSource
    {
    }

    /// <summary>
    /// An operation or formatter as the catalog lists it: FullName, alias ShortName, info
    /// InfoXml, Library and, for a formatter, its Kind (Attribute, Item, Feed).
    /// </summary>
    public class OperationEntry
    {
        public string FullName;
        public string ShortName;
        public string InfoXml;
        public string Library;
        public string Kind;
    }

    /// <summary>
    /// A name found by the catalog: the ImplementationType, or the ScriptPath with its
    /// OperationName.
    /// </summary>
    public class OperationMatch
    {
        public Type ImplementationType;
        public string ScriptPath;
        public string OperationName;
    }

    /// <summary>
    /// The description of a connector library, from its assembly attributes; ModulePrefixes holds
    /// its module prefixes (namespaces of its operations).
    /// </summary>
    public class ConnectorInfo
    {
        public string Company = "", Configuration = "", Copyright = "", Description = "", Product = "", Title = "", Version = "", Platforms = "", Library = "", AssemblyPath = "", Keywords = "", Url = "";
        public ModuleMap ModulePrefixes = new ModuleMap();

        public sealed class ModuleMap : SortedList
        {
        }
    }

    /// <summary>
    /// One assembly of the catalog and the operations (kind 1) and formatters (kind 2, attribute
    /// formatters) it holds. No interface marks item (3) or feed (4) formatters, so those kinds are
    /// empty.
    /// </summary>
    public class ConnectorAssembly
    {
        private Assembly assembly;

        public ConnectorAssembly(Assembly assembly)
        {
            this.assembly = assembly;
        }

        public Assembly GetAssembly() { return assembly; }

        private string Attribute<T>(Func<T, string> value) where T : Attribute
        {
            T a = (T)System.Attribute.GetCustomAttribute(assembly, typeof(T));
            return a == null ? "" : value(a) ?? "";
        }

        public ConnectorInfo GetConnectorInfo()
        {
            ConnectorInfo info = new ConnectorInfo();
            info.Company = Attribute<AssemblyCompanyAttribute>(a => a.Company);
            info.Configuration = Attribute<AssemblyConfigurationAttribute>(a => a.Configuration);
            info.Copyright = Attribute<AssemblyCopyrightAttribute>(a => a.Copyright);
            info.Description = Attribute<AssemblyDescriptionAttribute>(a => a.Description);
            info.Product = Attribute<AssemblyProductAttribute>(a => a.Product);
            info.Title = Attribute<AssemblyTitleAttribute>(a => a.Title);
            info.Version = assembly.GetName().Version.ToString();
            info.Platforms = ".NET";
            info.Library = info.AssemblyPath = assembly.Location;
            return info;
        }

        internal IEnumerable<TypeEntry> GetTypeEntries(int kind)
        {
            Type contract = kind == 1 ? typeof(MIRORELOperation) : kind == 2 ? typeof(MIRORELFormatter) : null;
            if (contract == null)
                yield break;
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types;
            }
            foreach (Type t in types)
            {
                if (t == null || !t.IsPublic || t.IsAbstract || !contract.IsAssignableFrom(t) || t.GetConstructor(Type.EmptyTypes) == null)
                    continue;
                TypeEntry entry = new TypeEntry();
                entry.Name = t.FullName;
                entry.ShortNameLength = kind == 1 ? 1 : 2;
                entry.Description = InfoHelper.GetShortName(t.FullName, entry.ShortNameLength);
                entry.TypeName = t.AssemblyQualifiedName;
                entry.ImplementationType = t;
                yield return entry;
            }
        }
    }

    /// <summary>
    /// The assemblies of the bin folder and always this library's own.
    /// </summary>
    public class ConnectorCatalog : CacheSource
    {
        private string dir;
        private IErrorSink sink;
        private List<ConnectorAssembly> assemblies;

        public ConnectorCatalog(string dir, IErrorSink sink)
        {
            this.dir = dir;
            this.sink = sink;
        }

        public IEnumerable<ConnectorAssembly> GetAssemblies()
        {
            if (assemblies != null)
                return assemblies;
            List<Assembly> found = new List<Assembly>();
            found.Add(typeof(ConnectorCatalog).Assembly);
            if (dir != null && Directory.Exists(dir))
                foreach (string file in Directory.GetFiles(dir, "*.dll"))
                {
                    try
                    {
                        Assembly a = Assembly.LoadFrom(file);
                        if (!found.Contains(a))
                            found.Add(a);
                    }
                    catch (Exception e)
                    {
                        if (sink != null)
                            sink.Log("error", "Failed to load the assembly " + file + ". " + e.Message);
                    }
                }
            assemblies = found.ConvertAll(a => new ConnectorAssembly(a));
            return assemblies;
        }

        public ConnectorAssembly LoadAssembly(string path)
        {
            return new ConnectorAssembly(Assembly.LoadFrom(path));
        }

        /// <summary>
        /// The type of kind (1 operation, 2 formatter) whose alias or full name is name, ignoring
        /// case; null when there is none.
        /// </summary>
        public OperationMatch FindType(string name, int kind)
        {
            foreach (ConnectorAssembly a in GetAssemblies())
                foreach (TypeEntry t in a.GetTypeEntries(kind))
                    if (StringUtil.EqualsIgnoreCase(t.Description, name) || StringUtil.EqualsIgnoreCase(t.Name, name))
                    {
                        OperationMatch match = new OperationMatch();
                        match.ImplementationType = t.ImplementationType;
                        return match;
                    }
            return null;
        }
    }

    /// <summary>
    /// Info fragments and aliases. An operation's alias is its module's prefix plus its class name
    /// (MelmeTro.FeedOps.Search is feedSearch); a formatter's is its class name.
    /// </summary>
    public static class InfoHelper
    {
        public static readonly string NamespaceInfo = "<ns prefix='mirorel' name='" + ProfileNames.InfoNamespace + "'/>";
        public static readonly string NamespaceInfoAlias = NamespaceInfo;

        /// <summary>
        /// The namespace fragment of ListFeeds' outputs, which have none.
        /// </summary>
        public static readonly string ListFeedsNamespaceInfo = "";

        private static readonly string[,] Modules = { { "BeldeVio", "mirorel" }, { "FeedOps", "feed" }, { "ExcelOps", "excel" }, { "AdoOps", "ado" }, { "Support", "support" } };

        public static string GetShortName(string fullName, int kind)
        {
            int dot = fullName.LastIndexOf('.');
            string name = fullName.Substring(dot + 1);
            if (kind != 1 || dot < 0)
                return name;
            string module = fullName.Substring(0, dot);
            module = module.Substring(module.LastIndexOf('.') + 1);
            for (int i = 0; i < Modules.GetLength(0); i++)
                if (Modules[i, 0] == module)
                    return Modules[i, 1] + name;
            module = module.ToLower();
            return (module.EndsWith("ops") ? module.Substring(0, module.Length - 3) : module) + name;
        }

        /// <summary>
        /// The module-qualified class name of an alias (mirorelListOperations is
        /// BeldeVio.ListOperations), or null.
        /// </summary>
        public static string ResolveAlias(string alias)
        {
            for (int i = 0; alias != null && i < Modules.GetLength(0); i++)
                if (alias.StartsWith(Modules[i, 1], StringComparison.OrdinalIgnoreCase) && alias.Length > Modules[i, 1].Length)
                    return Modules[i, 0] + "." + alias.Substring(Modules[i, 1].Length);
            return null;
        }

        /// <summary>
        /// The descriptor as well-formed info XML.
        /// </summary>
        public static string ToInfoXml(OperationDescriptor d)
        {
            TextBuffer s = new TextBuffer();
            s.Append("<mirorel:info title=\"" + FeedHelper.EscapeXml(d.Title) + "\" desc=\"" + FeedHelper.EscapeXml(d.GetDescription()) + "\">");
            for (int i = 0; i < d.GetGroups().Count; i++)
                s.Append("<ns prefix=\"" + FeedHelper.EscapeXml((string)d.GetGroups()[i]) + "\" name=\"" + FeedHelper.EscapeXml((string)d.uris[i]) + "\"/>");
            foreach (ParamInfo p in d.Inputs)
                Write(s, "input", p);
            foreach (ParamInfo p in d.Outputs)
                Write(s, "output", p);
            s.Append("</mirorel:info>");
            return s.ToText();
        }

        private static void Write(TextBuffer s, string element, ParamInfo p)
        {
            s.Append("<" + element + " name=\"" + FeedHelper.EscapeXml(p.ParamName) + "\" desc=\"" + FeedHelper.EscapeXml(p.Description) + "\"");
            if (p.IsRequired)
                s.Append(" required=\"true\"");
            if (p.DefaultValue != null)
                s.Append(" default=\"" + FeedHelper.EscapeXml(p.DefaultValue) + "\"");
            if (p.Values.Count > 0)
                s.Append(" values=\"" + FeedHelper.EscapeXml(string.Join(", ", (string[])p.Values.ToArray(typeof(string)))) + "\"");
            if (p.Source != "")
                s.Append(" source=\"" + FeedHelper.EscapeXml(p.Source) + "\"");
            if (p.Type != null)
                s.Append(" xs:type=\"" + FeedHelper.EscapeXml(p.Type) + "\"");
            s.Append("/>");
        }
    }
}
