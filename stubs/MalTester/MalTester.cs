// Stand-in for the measurement host program, which cannot be had here: it loads the plug-in
// through its description (*.mal.xml), builds the node tree and binds the plug-in's extensions
// as DESIGN.md ("Host stand-in") lays down.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using IPETRONIK.IPEmotion.Acquisition.MalApi;
using IPETRONIK.IPEmotion.Acquisition.MalTestApi;
using IPETRONIK.Shared.Types;

namespace IPETRONIK.IPEmotion.Acquisition.MalTester
{
    /// <summary>The host: loads a plug-in and holds its configuration.</summary>
    public class MalTester
    {
        Description description;

        public MalConfiguration MalConfiguration { get; private set; }

        /// <summary>Loads the plug-in whose description in the folder has the id; false if none has.</summary>
        public bool LoadMal(string directory, string id)
        {
            foreach (string file in Directory.GetFiles(directory, "*.mal.xml"))
            {
                XElement root = XDocument.Load(file).Root;
                if (string.Equals((string)root.Attribute("Id"), id, StringComparison.OrdinalIgnoreCase))
                {
                    description = new Description(root, Path.GetDirectoryName(Path.GetFullPath(file)));
                    MalConfiguration = (MalConfiguration)description.Build(Description.Root, true, null);
                    return true;
                }
            }
            return false;
        }

        /// <summary>Loads a saved configuration (nested Node elements), which becomes the current one.</summary>
        public IMalTestNode LoadConfiguration(string file)
        {
            MalConfiguration = (MalConfiguration)Load(XDocument.Load(file).Root, null);
            InitAfterLoad(MalConfiguration);
            return MalConfiguration;
        }

        MalTestNode Load(XElement e, MalTestNode parent)
        {
            string type = (string)e.Attribute("Type");
            MalTestNode n = description.Build(type, false, parent) ?? throw new InvalidDataException("Unknown node type: " + type);
            n.Name = (string)e.Attribute("Name") ?? n.Name;
            foreach (XElement p in e.Elements("Parameter"))
            {
                string name = (string)p.Attribute("Name");
                n.Parameters[name] = Description.Value(n.Parameters.TryGetValue(name, out object d) && d is int, p.Value);
            }
            foreach (XElement c in e.Elements("Node"))
                n.ChildMalNodeList.Add(Load(c, n));
            return n;
        }

        static void InitAfterLoad(MalTestNode n)
        {
            n.ext?.InitAfterLoad();
            foreach (MalTestNode c in n.ChildMalNodeList)
                InitAfterLoad(c);
        }
    }

    /// <summary>The plug-in description: node types, assembly and configuration extension.</summary>
    class Description : IMalDescription
    {
        internal const string Root = "MalConfiguration";
        readonly Dictionary<string, XElement> types;
        readonly Assembly assembly;
        readonly string configurationExtension;

        public string ApplicationDataDirectory { get; }

        internal Description(XElement root, string directory)
        {
            ApplicationDataDirectory = directory;
            configurationExtension = (string)root.Attribute("Configuration");
            types = root.Descendants("Type").ToDictionary(t => (string)t.Attribute("Name"));
            string name = (string)root.Attribute("Assembly");
            try { assembly = Assembly.Load(name); }
            catch (FileNotFoundException) { assembly = Assembly.LoadFrom(Path.Combine(directory, name + ".dll")); }
        }

        internal static object Value(bool int32, string text) =>
            int32 ? int.Parse(text, CultureInfo.InvariantCulture) : (object)(text ?? "");

        /// <summary>A node of the type with its parameters' defaults, its extension and, if asked, its fixed children; null for an unknown type.</summary>
        internal MalTestNode Build(string type, bool fixedChildren, MalTestNode parent)
        {
            XElement t = null;
            if (type != Root && (type == null || !types.TryGetValue(type, out t)))
                return null;
            string dataType = (string)t?.Attribute("DataType");
            MalTestNode n = t == null ? new MalConfiguration()
                : dataType == null ? new MalTestNode()
                : new MalTestChannel { DataType = (DataType)Enum.Parse(typeof(DataType), dataType), DataSize = (int)t.Attribute("DataSize") };
            n.TypeName = type;
            n.Name = (string)t?.Attribute("Label") ?? type;
            n.ParentMalNode = parent;
            n.desc = this;
            string extension = configurationExtension;
            if (t != null)
            {
                // A group element around types gives them its extension and parameters.
                foreach (XElement p in t.Parent.Elements("Parameter").Concat(t.Elements("Parameter")))
                    n.Parameters[(string)p.Attribute("Name")] = Value((string)p.Attribute("Type") == "Int32", (string)p.Attribute("Default"));
                extension = (string)t.AncestorsAndSelf().Attributes("Extension").FirstOrDefault();
            }
            if (extension != null)
            {
                n.ext = (IMalNodeExtension)Activator.CreateInstance(assembly.GetType(extension, true));
                n.ext.MalNode = n;
            }
            if (fixedChildren && t != null)
                foreach (string c in ((string)t.Attribute("Children") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    n.ChildMalNodeList.Add(Build(c.Trim(), true, n));
            return n;
        }
    }

    /// <summary>Node of the configuration tree: IMalNode for the plug-in, IMalTestNode for the tests.</summary>
    public class MalTestNode : IMalNode, IMalTestNode
    {
        internal Description desc;
        internal IMalNodeExtension ext;

        public string TypeName { get; internal set; }
        public string Name { get; set; }
        public string Comment { get; set; }
        public bool Active { get; set; } = true;
        public IMalNode ParentMalNode { get; internal set; }
        public List<IMalNode> ChildMalNodeList { get; } = new List<IMalNode>();
        public List<IMalTestNode> ChildTestMalNodeList => ChildMalNodeList.Cast<IMalTestNode>().ToList();
        internal Dictionary<string, object> Parameters { get; } = new Dictionary<string, object>();
        public object Extension => ext;
        public IMalDescription MalDescription => desc;

        /// <summary>The top node below the configuration.</summary>
        public IMalNode MalSystem
        {
            get
            {
                IMalNode n = this;
                while (n.ParentMalNode?.ParentMalNode != null)
                    n = n.ParentMalNode;
                return n;
            }
        }

        public List<IMalNode> GetChildListOfType(string typeName, bool recursive)
        {
            var list = new List<IMalNode>();
            foreach (IMalNode c in ChildMalNodeList)
            {
                if (c.TypeName == typeName)
                    list.Add(c);
                if (recursive)
                    list.AddRange(c.GetChildListOfType(typeName, true));
            }
            return list;
        }

        /// <summary>The plug-in creates a child: no InitAfterUserCreate.</summary>
        public IMalNode AddComponent(string typeName)
        {
            MalTestNode n = desc.Build(typeName, true, this);
            if (n != null)
                ChildMalNodeList.Add(n);
            return n;
        }

        /// <summary>A user creates a child: InitAfterUserCreate runs before it joins the children.</summary>
        public IMalTestNode AddSubSystem(string typeName, IMalTestChannel template)
        {
            MalTestNode n = desc.Build(typeName, true, this);
            if (n == null)
                return null;
            n.ext?.InitAfterUserCreate();
            ChildMalNodeList.Add(n);
            return n;
        }

        public void SetParameter(string name, object value) => Parameters[name] = value;

        public object GetParameter(string name) => Parameters.TryGetValue(name, out object v) ? v : null;

        public object GetParameterValue(string name) =>
            Parameters.TryGetValue(name, out object v) ? v : ext?.GetType().GetProperty(name)?.GetValue(ext);

        public void TraceInformation(string text) => Trace.WriteLine(text, TypeName);

        public void SetCurrentOperation(string text) => Trace.WriteLine(text, "Operation");
    }

    /// <summary>Node of a type with a DataType.</summary>
    class MalTestChannel : MalTestNode, IMalChannel, IMalTestChannel
    {
        public DataType DataType { get; internal set; }
        public int DataSize { get; internal set; }
    }

    /// <summary>The configuration root; its children are the systems.</summary>
    public class MalConfiguration : MalTestNode
    {
        public void DeleteSubSystem(IMalTestNode node)
        {
            if (!(node is MalTestNode n))
                return;
            n.ext?.CleanupBeforeUserDelete();
            n.ParentMalNode?.ChildMalNodeList.Remove(n);
        }
    }

    /// <summary>The host's selection list, handed to the plug-in's Select calls.</summary>
    public class MalSelection : IMalSelection
    {
        public string Name { get; set; }
        public int MaxCount { get; set; }
        public List<IMalSelectionNode> SelectionNodeList { get; set; }
    }
}
