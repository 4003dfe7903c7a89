// Stand-in for AMO (Microsoft.AnalysisServices) and ADOMD.NET (Microsoft.AnalysisServices.AdomdClient):
// no Analysis Services server can be had here. The server is a folder, named by Data Source, that
// holds each database as its ASSL Database element in <DatabaseID>.xml. Each object reads and writes
// its own element; Update saves the database to the folder. Only the members the program calls are here.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

namespace Microsoft.AnalysisServices
{
    public enum DropOptions { IgnoreFailures = 2 }

    public class ModelComponent
    {
        internal const string Ns = "http://schemas.microsoft.com/analysisservices/2003/engine";
        internal XmlElement Element;
        internal Database Db;

        internal string Get(string name)
        {
            XmlElement child = Element[name, Ns];
            return child == null ? null : child.InnerText;
        }

        internal void Set(string name, string value)
        {
            XmlElement child = Element[name, Ns];
            if (child == null && value == null) return;
            child = child ?? (XmlElement)Element.AppendChild(Element.OwnerDocument.CreateElement(name, Ns));
            child.InnerText = value;
        }

        internal AmoCollection<T> Children<T>(string container) where T : ModelComponent, new()
        {
            return new AmoCollection<T>(Element, container, Db);
        }

        internal PermissionCollection<T> Permissions<T>(string container) where T : Permission, new()
        {
            return new PermissionCollection<T>(Element, container, Db);
        }

        public string ID { get { return Get("ID"); } }
        public string Name { get { return Get("Name"); } }

        /// <summary>
        /// Update writes the whole database file, including changes made through any other object
        /// of the same database, whereas AMO's Update sends only this object's definition to the
        /// server.
        /// </summary>
        public void Update()
        {
            Db.Save();
        }

        // A copy that belongs to no collection.
        internal T Copy<T>() where T : ModelComponent, new()
        {
            return new T { Element = (XmlElement)Element.CloneNode(true) };
        }
    }

    /// <summary>The child elements of one container element, e.g. Database/Cubes.</summary>
    public class AmoCollection<T> : List<T> where T : ModelComponent, new()
    {
        readonly XmlElement owner;
        readonly string container;
        readonly Database db;

        internal AmoCollection(XmlElement owner, string container, Database db)
        {
            this.owner = owner;
            this.container = container;
            this.db = db;
            XmlElement items = owner[container, ModelComponent.Ns];
            if (items != null)
                foreach (XmlNode node in items.ChildNodes)
                    if (node is XmlElement) base.Add(new T { Element = (XmlElement)node, Db = db });
        }

        public int IndexOf(string id)
        {
            return FindIndex(item => item.ID == id);
        }

        public T Find(string id)
        {
            return Find(item => item.ID == id);
        }

        public T FindByName(string name)
        {
            return Find(item => item.Name == name);
        }

        // An object that is already in a collection, or whose ID is already in this one, is refused.
        // Else its element is copied in, and the object then stands for the copy.
        public new void Add(T item)
        {
            if (item.Element.ParentNode != null) throw new ArgumentException("The object is already in a collection.");
            if (item.ID != null && IndexOf(item.ID) >= 0) throw new ArgumentException("The ID '" + item.ID + "' is already in the collection.");
            XmlElement items = owner[container, ModelComponent.Ns]
                            ?? (XmlElement)owner.AppendChild(owner.OwnerDocument.CreateElement(container, ModelComponent.Ns));
            XmlElement copy = (XmlElement)items.AppendChild(owner.OwnerDocument.ImportNode(item.Element, true));
            item.Element = copy;
            item.Db = db;
            base.Add(item);
        }
    }

    public class PermissionCollection<T> : AmoCollection<T> where T : Permission, new()
    {
        internal PermissionCollection(XmlElement owner, string container, Database db) : base(owner, container, db) { }

        public T FindByRole(string roleId)
        {
            return Find(item => item.RoleID == roleId);
        }
    }

    public class CubeCollection : AmoCollection<Cube>
    {
        internal CubeCollection(XmlElement owner, Database db) : base(owner, "Cubes", db) { }
    }

    public class RoleMemberCollection : AmoCollection<RoleMember>
    {
        internal RoleMemberCollection(XmlElement owner, Database db) : base(owner, "Members", db) { }
    }

    public class Server
    {
        internal string Folder;

        public void Connect(string connectionString)
        {
            Folder = Open(connectionString);
        }

        // A Data Source that is no existing folder fails as an unreachable server does.
        internal static string Open(string connectionString)
        {
            string folder = Regex.Match(connectionString, @"(?i)(?:^|;)\s*Data Source\s*=\s*([^;]*)").Groups[1].Value.Trim();
            if (folder == "" || !Directory.Exists(folder))
                throw new InvalidOperationException("A connection cannot be made. Ensure that the server '" + folder + "' is running.");
            return folder;
        }

        public DatabaseCollection Databases
        {
            get { return new DatabaseCollection(this); }
        }

        public void Disconnect()
        {
            Folder = null;
        }
    }

    public class DatabaseCollection : List<Database>
    {
        internal DatabaseCollection(Server server)
        {
            foreach (string file in Directory.GetFiles(server.Folder, "*.xml"))
                Add(Database.Load(server.Folder, Path.GetFileNameWithoutExtension(file), server));
        }

        public int IndexOf(string id)
        {
            return FindIndex(item => item.ID == id);
        }

        public Database FindByName(string name)
        {
            return Find(item => item.Name == name);
        }
    }

    public class Database : ModelComponent
    {
        string file;

        internal static Database Load(string folder, string id, Server parent)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(folder, id + ".xml"));
            Database db = new Database { Element = doc.DocumentElement, Parent = parent, file = Path.Combine(folder, id + ".xml") };
            db.Db = db;
            return db;
        }

        internal void Save()
        {
            Element.OwnerDocument.Save(file);
        }

        public Server Parent { get; private set; }
        public AmoCollection<Role> Roles { get { return Children<Role>("Roles"); } }
        public PermissionCollection<DatabasePermission> DatabasePermissions { get { return Permissions<DatabasePermission>("DatabasePermissions"); } }
        public AmoCollection<DataSource> DataSources { get { return Children<DataSource>("DataSources"); } }
        /// <summary>
        /// Each read of a collection property builds a new collection over the current XML, so two
        /// reads give two different lists; in AMO the property returns the same collection object
        /// every time.
        /// </summary>
        public CubeCollection Cubes { get { return new CubeCollection(Element, this); } }
        public AmoCollection<Dimension> Dimensions { get { return Children<Dimension>("Dimensions"); } }
    }

    public class Role : ModelComponent
    {
        public Role() { }

        public Role(string name, string id)
        {
            Element = new XmlDocument().CreateElement("Role", Ns);
            Set("ID", id);
            Set("Name", name);
        }

        public string Description
        {
            get { return Get("Description"); }
            set { Set("Description", value); }
        }

        public RoleMemberCollection Members { get { return new RoleMemberCollection(Element, Db); } }
    }

    public class RoleMember : ModelComponent
    {
        public RoleMember Clone() { return Copy<RoleMember>(); }
    }

    public class Permission : ModelComponent
    {
        public string RoleID
        {
            get { return Get("RoleID"); }
            set { Set("RoleID", value); }
        }
    }

    public class DatabasePermission : Permission
    {
        public bool Administer { get { return Get("Administer") == "true"; } }
        public DatabasePermission Clone() { return Copy<DatabasePermission>(); }
    }

    public class DataSourcePermission : Permission
    {
        public DataSourcePermission Clone() { return Copy<DataSourcePermission>(); }
    }

    public class CubePermission : Permission
    {
        public CubePermission Clone() { return Copy<CubePermission>(); }
    }

    public class DimensionPermission : Permission
    {
        public DimensionPermission Clone() { return Copy<DimensionPermission>(); }
    }

    public class DataSource : ModelComponent
    {
        // The server keeps a data source's password to itself and hands back the rest.
        public string ConnectionString
        {
            get { return Regex.Replace(Get("ConnectionString") ?? "", @";?\s*Password\s*=[^;]*", "", RegexOptions.IgnoreCase); }
        }

        public PermissionCollection<DataSourcePermission> DataSourcePermissions { get { return Permissions<DataSourcePermission>("DataSourcePermissions"); } }
    }

    public class Cube : ModelComponent
    {
        public PermissionCollection<CubePermission> CubePermissions { get { return Permissions<CubePermission>("CubePermissions"); } }
        public AmoCollection<CubeDimension> Dimensions { get { return Children<CubeDimension>("Dimensions"); } }
        public AmoCollection<MeasureGroup> MeasureGroups { get { return Children<MeasureGroup>("MeasureGroups"); } }
    }

    public class CubeDimension : ModelComponent
    {
        public string DimensionID { get { return Get("DimensionID"); } }

        public Dimension Dimension
        {
            get { return Db.Dimensions.Find(item => item.ID == DimensionID); }
        }

        // The hierarchies of the database dimension that this cube dimension uses.
        public List<CubeHierarchy> Hierarchies
        {
            get { return Dimension.Hierarchies.ConvertAll(item => new CubeHierarchy { Hierarchy = item, Parent = this }); }
        }
    }

    public class CubeHierarchy
    {
        public Hierarchy Hierarchy { get; internal set; }
        public CubeDimension Parent { get; internal set; }
    }

    public class Dimension : ModelComponent
    {
        public PermissionCollection<DimensionPermission> DimensionPermissions { get { return Permissions<DimensionPermission>("DimensionPermissions"); } }
        public AmoCollection<Hierarchy> Hierarchies { get { return Children<Hierarchy>("Hierarchies"); } }

        // Its uses in the cubes go with it, so the definition stays whole.
        public void Drop(DropOptions options)
        {
            foreach (Cube cube in Db.Cubes)
                foreach (CubeDimension use in cube.Dimensions)
                    if (use.DimensionID == ID) use.Element.ParentNode.RemoveChild(use.Element);
            Element.ParentNode.RemoveChild(Element);
            Db.Save();
        }
    }

    public class Hierarchy : ModelComponent
    {
        public AmoCollection<Level> Levels { get { return Children<Level>("Levels"); } }
    }

    public class Level : ModelComponent
    {
        // Level / Levels / Hierarchy / Hierarchies / Dimension
        public DimensionAttribute SourceAttribute
        {
            get
            {
                XmlElement dimension = (XmlElement)Element.ParentNode.ParentNode.ParentNode.ParentNode;
                return new AmoCollection<DimensionAttribute>(dimension, "Attributes", Db).Find(item => item.ID == Get("SourceAttributeID"));
            }
        }
    }

    public class DimensionAttribute : ModelComponent
    {
        public DataItem NameColumn
        {
            get { return Element["NameColumn", Ns] == null ? null : new DataItem { Element = Element["NameColumn", Ns], Db = Db }; }
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public class DataItem : ModelComponent
    {
        public Binding Source
        {
            get
            {
                XmlElement source = Element["Source", Ns];
                Binding binding = source.GetAttribute("type", "http://www.w3.org/2001/XMLSchema-instance") == "ColumnBinding" ? new ColumnBinding() : new Binding();
                binding.Element = source;
                binding.Db = Db;
                return binding;
            }
        }
    }

    public class Binding : ModelComponent { }

    public class ColumnBinding : Binding
    {
        public string TableID { get { return Get("TableID"); } }
        public string ColumnID { get { return Get("ColumnID"); } }
    }

    public class MeasureGroup : ModelComponent
    {
        public AmoCollection<Measure> Measures { get { return Children<Measure>("Measures"); } }
    }

    public class Measure : ModelComponent { }
}

namespace Microsoft.AnalysisServices.AdomdClient
{
    using Microsoft.AnalysisServices;

    public class AdomdConnection
    {
        readonly string connectionString;
        internal string Folder;

        // Data Source names the server folder; the other keys are accepted and not used.
        public AdomdConnection(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public void Open()
        {
            Folder = Server.Open(connectionString);
            State = ConnectionState.Open;
        }

        public ConnectionState State { get; private set; }

        public void Close()
        {
            State = ConnectionState.Closed;
        }

        // Analysis Services 2008 R2.
        public string ServerVersion { get { return "10.50.6000.34"; } }
    }

    public class AdomdCommand
    {
        public AdomdCommand() { }

        public AdomdCommand(string commandText, AdomdConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
        }

        public AdomdConnection Connection { get; set; }
        public CommandType CommandType { get; set; }
        public string CommandText { get; set; }

        // Runs an XMLA Create (ObjectDefinition/Database), Delete (a database or one of its cubes)
        // or Process (of a database) against the server folder.
        public int ExecuteNonQuery()
        {
            XmlDocument command = new XmlDocument();
            command.LoadXml(CommandText);
            XmlElement root = command.DocumentElement;
            string folder = Connection.Folder;

            if (root.LocalName == "Create")
            {
                XmlDocument doc = new XmlDocument();
                doc.AppendChild(doc.ImportNode(root["ObjectDefinition", ModelComponent.Ns]["Database", ModelComponent.Ns], true));
                string created = doc.DocumentElement["ID", ModelComponent.Ns].InnerText;
                if (File.Exists(Path.Combine(folder, created + ".xml"))) throw new InvalidOperationException("The database '" + created + "' already exists.");
                doc.Save(Path.Combine(folder, created + ".xml"));
                return 1;
            }

            XmlElement target = root["Object", ModelComponent.Ns];
            string id = target["DatabaseID", ModelComponent.Ns].InnerText;
            string file = Path.Combine(folder, id + ".xml");
            string cubeId = target["CubeID", ModelComponent.Ns] == null ? null : target["CubeID", ModelComponent.Ns].InnerText;
            if (!File.Exists(file)) throw new InvalidOperationException("The database with the ID of '" + id + "' does not exist.");

            if (root.LocalName == "Delete" && cubeId == null)
            {
                File.Delete(file);
                return 1;
            }
            Database db = Database.Load(folder, id, null);
            if (root.LocalName == "Delete")
            {
                Cube cube = db.Cubes.Find(item => item.ID == cubeId);
                if (cube == null) throw new InvalidOperationException("The cube with the ID of '" + cubeId + "' does not exist.");
                cube.Element.ParentNode.RemoveChild(cube.Element);
            }
            else if (root.LocalName == "Process")
            {
                db.Set("State", "Processed");
                db.Set("LastProcessed", DateTime.Now.ToString("s"));
            }
            else throw new NotSupportedException(root.LocalName);
            db.Save();
            return 1;
        }
    }
}
