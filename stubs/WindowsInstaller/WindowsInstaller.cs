// Stand-in for WiX DTF's Microsoft.Deployment.WindowsInstaller, a layer over Windows' msi.dll, which no
// machine here has. Only the members that BrandingCustomAction and the msiexec stand-in call; it reads
// a real .msi package through Debian's msitools (msiinfo export and msiinfo extract).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Deployment.WindowsInstaller
{
    public enum ActionResult { Success, Failure }

    public enum InstallState { Absent, Local }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute { }

    public class CustomActionData : Dictionary<string, string>
    {
        public override string ToString()
        {
            return string.Join(";", this.Select(kvp => kvp.Key + "=" + kvp.Value));
        }
    }

    public class Session
    {
        private readonly Dictionary<string, string> properties;

        public Session(string package, IDictionary<string, string> properties, CustomActionData customActionData = null)
        {
            Database = new Database(Path.GetFullPath(package));
            this.properties = Database.Export("Property").ToDictionary(row => row["Property"], row => row["Value"]);
            foreach (var property in properties)
            {
                this.properties[property.Key] = property.Value;
            }
            this.properties["OriginalDatabase"] = Database.FilePath;
            Components = new ComponentInfoCollection(Database.Export("Component").Select(row => new ComponentInfo(row["Component"])));
            CustomActionData = customActionData ?? new CustomActionData();
        }

        public Database Database { get; }
        public ComponentInfoCollection Components { get; }
        public CustomActionData CustomActionData { get; }

        // The deferred custom actions that DoAction scheduled, with their data, in order.
        public List<KeyValuePair<string, CustomActionData>> DeferredActions { get; } = new List<KeyValuePair<string, CustomActionData>>();

        public string this[string property]
        {
            get { return properties.TryGetValue(property, out string value) ? value : ""; }
            set
            {
                Log(string.Format("PROPERTY CHANGE: {0} = '{1}'", property, value));
                properties[property] = value;
            }
        }

        public void Log(string msg)
        {
            // Writes to the console, unlike DTF, which sends the message to the installer's log.
            Console.WriteLine(msg);
        }

        public void DoAction(string action, CustomActionData data)
        {
            DeferredActions.Add(new KeyValuePair<string, CustomActionData>(action, data));
        }

        public void SetTargetPath(string directory, string path)
        {
            // Only sets the property, with no check of the path. DTF calls MsiSetTargetPath and
            // throws when the installer refuses the path.
            this[directory] = path;
        }
    }

    public class ComponentInfo
    {
        internal ComponentInfo(string name)
        {
            Name = name;
        }

        public string Name { get; }
        /// <summary>
        /// Always Absent here, whereas DTF reports the component's actual installed state.
        /// </summary>
        public InstallState CurrentState { get { return InstallState.Absent; } }
        public InstallState RequestState { get; set; }
    }

    public class ComponentInfoCollection : IEnumerable<ComponentInfo>
    {
        private readonly List<ComponentInfo> components;

        internal ComponentInfoCollection(IEnumerable<ComponentInfo> components)
        {
            this.components = components.ToList();
        }

        public ComponentInfo this[string component]
        {
            get { return components.First(c => c.Name == component); }
        }

        public IEnumerator<ComponentInfo> GetEnumerator() { return components.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class Database
    {
        internal Database(string filePath)
        {
            FilePath = filePath;
        }

        public string FilePath { get; }
        public TableCollection Tables { get; } = new TableCollection();

        public View OpenView(string sql)
        {
            // Keeps only the table name after FROM, so a WHERE clause or a column list is ignored.
            // DTF runs the whole query.
            return new View(this, Regex.Match(sql, @"FROM\s+`?(\w+)`?", RegexOptions.IgnoreCase).Groups[1].Value);
        }

        // The rows of a table, read from the IDT text that `msiinfo export` prints: a line of column
        // names, one of types, one of the table and its keys, then a tab-separated row a line.
        internal List<Dictionary<string, string>> Export(string table)
        {
            var output = new MemoryStream();
            Tool.Run("msiinfo", output, "export", FilePath, table);
            string[] lines = Encoding.UTF8.GetString(output.ToArray()).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            string[] columns = lines[0].Split('\t');
            return lines.Skip(3).Select(line => line.Split('\t'))
                .Select(cells => columns.Select((column, i) => new { column, cell = i < cells.Length ? cells[i] : "" }).ToDictionary(c => c.column, c => c.cell))
                .ToList();
        }
    }

    public class TableCollection
    {
        public TableInfo this[string table]
        {
            get { return new TableInfo(table); }
        }
    }

    public class TableInfo
    {
        internal TableInfo(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public string SqlSelectString { get { return "SELECT * FROM `" + Name + "`"; } }
    }

    public class View : IEnumerable<Record>, IDisposable
    {
        private readonly Database database;
        private readonly string table;
        private Queue<Record> records = new Queue<Record>();

        internal View(Database database, string table)
        {
            this.database = database;
            this.table = table;
        }

        public void Execute()
        {
            records = new Queue<Record>(database.Export(table).Select(cells => new Record(database, cells)));
        }

        public Record Fetch()
        {
            return records.Count > 0 ? records.Dequeue() : null;
        }

        public IEnumerator<Record> GetEnumerator()
        {
            Record record;
            while ((record = Fetch()) != null)
            {
                yield return record;
            }
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public void Close() { }
        public void Dispose() { }
    }

    public class Record : IDisposable
    {
        private readonly Database database;
        private readonly Dictionary<string, string> cells;

        internal Record(Database database, Dictionary<string, string> cells)
        {
            this.database = database;
            this.cells = cells;
        }

        public object this[string column]
        {
            get { return cells[column]; }
        }

        // A stream cell names its stream, such as Binary.MsiDb.exe.
        public void GetStream(string column, string path)
        {
            using (FileStream file = File.Create(path))
            {
                Tool.Run("msiinfo", file, "extract", database.FilePath, cells[column]);
            }
        }

        public void Close() { }
        public void Dispose() { }
    }
}
