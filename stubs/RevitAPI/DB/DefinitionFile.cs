// Stand-in for Revit's DefinitionFile, DefinitionGroups, DefinitionGroup, Definitions and ExternalDefinition (Revit
// cannot be had here): a shared-parameter text file, read when the application opens it; new groups and
// definitions are written back to the file, as Revit does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class DefinitionFile
    {
        internal DefinitionFile(string filename)
        {
            Filename = filename;
            Groups = new DefinitionGroups(this);
            Dictionary<string, DefinitionGroup> byId = new Dictionary<string, DefinitionGroup>();
            foreach (string[] f in File.ReadAllLines(filename).Select(l => l.Split('\t')))
            {
                if (f[0] == "GROUP" && f.Length >= 3) byId[f[1]] = Groups.Add(f[2]);
                else if (f[0] == "PARAM" && f.Length >= 7 && byId.TryGetValue(f[5], out DefinitionGroup g))
                {
                    Enum.TryParse(f[3], true, out ParameterType type);
                    g.Definitions.items.Add(new ExternalDefinition(f[2], type, new Guid(f[1]), g)
                    {
                        Visible = f[6] == "1",
                        Description = f.Length > 7 ? f[7] : "",
                        UserModifiable = f.Length <= 8 || f[8] == "1"
                    });
                }
            }
        }

        public string Filename { get; }
        public DefinitionGroups Groups { get; }

        internal int GroupNumber(DefinitionGroup g) => Groups.items.IndexOf(g) + 1;
        internal void Append(string line) => File.AppendAllText(Filename, line + Environment.NewLine);
    }

    public class DefinitionGroups : IEnumerable
    {
        private readonly DefinitionFile file;
        internal readonly List<DefinitionGroup> items = new List<DefinitionGroup>();

        internal DefinitionGroups(DefinitionFile file) { this.file = file; }

        public int Size => items.Count;
        public DefinitionGroup this[string name] => items.FirstOrDefault(g => g.Name == name);

        public DefinitionGroup Create(string name)
        {
            if (this[name] != null) throw new Autodesk.Revit.Exceptions.ArgumentException("A group of this name already exists.");
            DefinitionGroup g = Add(name);
            file.Append("GROUP\t" + file.GroupNumber(g) + "\t" + name);
            return g;
        }

        internal DefinitionGroup Add(string name)
        {
            DefinitionGroup g = new DefinitionGroup(file, name);
            items.Add(g);
            return g;
        }

        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class DefinitionGroup
    {
        internal DefinitionGroup(DefinitionFile file, string name)
        {
            Name = name;
            Definitions = new Definitions(file, this);
        }

        public string Name { get; }
        public Definitions Definitions { get; }
    }

    public class Definitions : IEnumerable
    {
        private readonly DefinitionFile file;
        private readonly DefinitionGroup group;
        internal readonly List<ExternalDefinition> items = new List<ExternalDefinition>();

        internal Definitions(DefinitionFile file, DefinitionGroup group) { this.file = file; this.group = group; }

        public int Size => items.Count;
        public Definition this[string name] => items.FirstOrDefault(d => d.Name == name);

        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            if (this[options.Name] != null) throw new Autodesk.Revit.Exceptions.ArgumentException("A definition of this name already exists in the group.");
            ExternalDefinition d = new ExternalDefinition(options.Name, options.Type, options.GUID == Guid.Empty ? Guid.NewGuid() : options.GUID, group)
            {
                Visible = options.Visible, UserModifiable = options.UserModifiable, Description = options.Description ?? ""
            };
            items.Add(d);
            file.Append(string.Join("\t", "PARAM", d.GUID.ToString(), d.Name, d.type.ToString().ToUpperInvariant(), "", file.GroupNumber(group).ToString(),
                d.Visible ? "1" : "0", d.Description, d.UserModifiable ? "1" : "0"));
            return d;
        }

        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    /// <summary>A parameter definition from a shared-parameter file.</summary>
    public class ExternalDefinition : Definition
    {
        /// <summary>
        /// Decides StorageType below: every type but Integer, YesNo and Text stores a double,
        /// unlike Revit, which stores URL values as strings and Material values as element ids.
        /// </summary>
        internal readonly ParameterType type;

        internal ExternalDefinition(string name, ParameterType type, Guid guid, DefinitionGroup group) : base(name)
        {
            this.type = type;
            GUID = guid;
            OwnerGroup = group;
        }

        public Guid GUID { get; }
        public DefinitionGroup OwnerGroup { get; }
        public bool Visible { get; internal set; } = true;
        public bool UserModifiable { get; internal set; } = true;
        public string Description { get; internal set; } = "";

        /// <summary>How an element stores the parameter's value.</summary>
        internal StorageType StorageType =>
            type == ParameterType.Integer || type == ParameterType.YesNo ? StorageType.Integer : type == ParameterType.Text ? StorageType.String : StorageType.Double;
    }
}
