// Stand-in for the ACT! SDK, written from the project's calls: the framework object, its log-on, preferences and schema metadata.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using Act.Framework.Activities;
using Act.Framework.Companies;
using Act.Framework.ComponentModel;
using Act.Framework.Contacts;
using Act.Framework.CustomEntities;
using Act.Framework.Database;
using Act.Framework.Groups;
using Act.Framework.Histories;
using Act.Framework.Lookups;
using Act.Framework.MetaData;
using Act.Framework.Notes;
using Act.Framework.Opportunities;
using Act.Framework.PickLists;
using Act.Framework.Products;
using Act.Framework.Roles;
using Act.Framework.SupplementalFiles;
using Act.Framework.Users;
using Act.Shared.Windows.Forms;

namespace Act.Framework
{
    public class ActFramework : IDisposable
    {
        ActDb db;

        public Preferences Preferences { get; } = new Preferences();
        public bool IsLoggedOn => db != null;
        public ActDatabase ActDatabase => new ActDatabase { SchemaVersion = db.SchemaVersion };
        public SchemaMetaData SchemaMetaData => new SchemaMetaData(db);

        // The managers, which callers also reach by property name through reflection.
        public ContactManager Contacts => new ContactManager { Db = db };
        public CompanyManager Companies => new CompanyManager { Db = db };
        public GroupManager Groups => new GroupManager { Db = db };
        public OpportunityManager Opportunities => new OpportunityManager { Db = db };
        public ActivityManager Activities => new ActivityManager { Db = db };
        public HistoryManager Histories => new HistoryManager { Db = db };
        public NoteManager Notes => new NoteManager { Db = db };
        public ProductManager Products => new ProductManager { Db = db };
        public UserManager Users => new UserManager { Db = db };
        public RoleManager Roles => new RoleManager { Db = db };
        public LookupManager Lookups => new LookupManager { Db = db };
        public PickListManager PickLists => new PickListManager { Db = db };
        public CustomEntityManager CustomEntities => new CustomEntityManager { Db = db };
        public SupplementalFileManager SupplementalFileManager => new SupplementalFileManager { Db = db };
        public StageManager StageManager => new StageManager { Db = db };

        /// <summary>
        /// Opens the database file as the user; an unknown user, a wrong password or an inactive user is refused.
        /// </summary>
        public void LogOn(string database, string user, string password)
        {
            var d = new ActDb(Path.GetFullPath(database));
            User u = d.Table(ActDb.TUser).Cast<User>().FirstOrDefault(x => string.Equals(x.UserLogOn, user, StringComparison.OrdinalIgnoreCase));
            if (u == null || (u.G<string>("PASSWORD") ?? "") != (password ?? "") || u.Status != Status.Active)
                throw new UnauthorizedAccessException("The user name or password is not valid for this database.");
            d.CurrentUser = u;
            db = d;
            Preferences.Remember(d.Path);
        }

        public void LogOff()
        {
            if (db != null && db.Dirty) db.Save();
            db = null;
        }

        public void Dispose()
        {
            LogOff();
        }
    }

    /// <summary>The user's preferences: the databases most recently logged on to, in a file of the user's profile.</summary>
    public class Preferences
    {
        static readonly string MruFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Act.Framework", "mru.txt");

        public MostRecentlyUsed GetMRU()
        {
            var mru = new MostRecentlyUsed();
            if (File.Exists(MruFile)) mru.StringCollection.AddRange(File.ReadAllLines(MruFile));
            return mru;
        }

        internal void Remember(string database)
        {
            List<string> l = GetMRU().StringCollection.Cast<string>().Where(s => s != database).Take(9).ToList();
            l.Insert(0, database);
            Directory.CreateDirectory(Path.GetDirectoryName(MruFile));
            File.WriteAllLines(MruFile, l);
        }
    }
}

namespace Act.Framework.Database
{
    public class ActDatabase
    {
        public string SchemaVersion { get; internal set; }
    }
}

namespace Act.Shared.Windows.Forms
{
    public class MostRecentlyUsed
    {
        public StringCollection StringCollection { get; } = new StringCollection();
    }
}

namespace Act.Framework.MetaData
{
    public class SchemaMetaData
    {
        internal SchemaMetaData(ActDb db)
        {
            foreach (var t in db.Fields) TableByName[t.Key] = new Table(t.Key, t.Value);
        }

        public Hashtable TableByName { get; } = new Hashtable(StringComparer.OrdinalIgnoreCase);
    }

    public class Table
    {
        internal Table(string name, IEnumerable<DBFieldDescriptor> fields)
        {
            Name = name;
            foreach (DBFieldDescriptor f in fields)
                ColumnByName[f.ColumnName] = new Column { Name = f.ColumnName, Length = f.Length, IsNullable = !f.Required, IsAllowBlank = !f.Required };
        }

        public string Name { get; }
        public Hashtable ColumnByName { get; } = new Hashtable(StringComparer.OrdinalIgnoreCase);
    }

    public class Column
    {
        public string Name { get; internal set; }
        public int Length { get; internal set; }
        public bool IsNullable { get; internal set; }
        public bool IsAllowBlank { get; internal set; }
    }
}
