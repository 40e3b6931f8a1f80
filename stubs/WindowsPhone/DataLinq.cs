// Stand-in for System.Data.Linq, the phone's local database (LINQ to SQL over SQL CE), with the
// members that the app calls. A database is one file of the app's isolated storage ("Data
// Source=isostore:/Main.sdf"); contexts on one file in one process share its rows, and a change
// that another process wrote to the file is merged in before the next query or submit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using PhoneStandIn;

namespace System.Data.Linq.Mapping
{
    public enum AutoSync
    {
        Default,
        Always,
        Never,
        OnInsert,
        OnUpdate
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TableAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ColumnAttribute : Attribute
    {
        public bool IsPrimaryKey { get; set; }

        public bool IsDbGenerated { get; set; }

        public AutoSync AutoSync { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class AssociationAttribute : Attribute
    {
        public string Storage { get; set; }

        public string ThisKey { get; set; }

        public string OtherKey { get; set; }
    }
}

namespace System.Data.Linq
{
    public class DataContext : IDisposable
    {
        private readonly List<object> _inserts = new List<object>();
        private readonly List<object> _deletes = new List<object>();

        public DataContext(string connectionString)
        {
            // Everything after the first '=' becomes the file name, unlike the real DataContext,
            // which reads the connection string key by key, so a string with more keys than Data
            // Source is not split here.
            var fileName = connectionString.Substring(connectionString.IndexOf('=') + 1).Trim().Replace("isostore:/", string.Empty);
            Database = LocalDatabase.Open(PhoneStorage.IsolatedStorePath(fileName));
            foreach (var field in GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
                .Where(x => x.FieldType.IsGenericType && x.FieldType.GetGenericTypeDefinition() == typeof(Table<>)))
            {
                field.SetValue(this, Activator.CreateInstance(field.FieldType, BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { this }, null));
            }
        }

        internal LocalDatabase Database { get; private set; }

        public bool DatabaseExists()
        {
            return Database.Exists();
        }

        public void CreateDatabase()
        {
            Database.Create();
        }

        /// <summary>
        /// Applies the deletes, then the inserts, then the rows added to a row's EntitySet. What
        /// fails is left pending.
        /// </summary>
        public void SubmitChanges()
        {
            lock (_inserts)
            {
                Database.Submit(_inserts, _deletes);
                _inserts.Clear();
                _deletes.Clear();
            }
        }

        internal void QueueChanges(IEnumerable<object> inserts, IEnumerable<object> deletes)
        {
            var insertList = inserts.ToList();
            var deleteList = deletes.ToList();
            lock (_inserts)
            {
                _inserts.AddRange(insertList);
                _deletes.AddRange(deleteList);
            }
        }

        /// <summary>
        /// Nothing is released here, unlike the real DataContext, whose Dispose releases its
        /// connection.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The current rows of one table; a query over it reads the rows again each time it runs.
    /// </summary>
    public sealed class Table<TEntity> : IQueryable<TEntity>
        where TEntity : class
    {
        private readonly DataContext _context;
        private readonly IQueryable<TEntity> _rows;

        internal Table(DataContext context)
        {
            _context = context;
            context.Database.Register(typeof(TEntity));
            // Queries over the table run as LINQ to Objects over the current rows in memory,
            // unlike the real Table, whose queries are translated to SQL and run by the database.
            _rows = new EnumerableQuery<TEntity>(new CurrentRows(context.Database));
        }

        public void InsertAllOnSubmit<TSubEntity>(IEnumerable<TSubEntity> entities)
            where TSubEntity : TEntity
        {
            _context.QueueChanges(entities.Cast<object>(), new object[0]);
        }

        public void DeleteAllOnSubmit<TSubEntity>(IEnumerable<TSubEntity> entities)
            where TSubEntity : TEntity
        {
            _context.QueueChanges(new object[0], entities.Cast<object>());
        }

        public Type ElementType
        {
            get { return typeof(TEntity); }
        }

        public Expression Expression
        {
            get { return _rows.Expression; }
        }

        public IQueryProvider Provider
        {
            get { return _rows.Provider; }
        }

        public IEnumerator<TEntity> GetEnumerator()
        {
            return _rows.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private sealed class CurrentRows : IEnumerable<TEntity>
        {
            private readonly LocalDatabase _database;

            public CurrentRows(LocalDatabase database)
            {
                _database = database;
            }

            public IEnumerator<TEntity> GetEnumerator()
            {
                return _database.Rows(typeof(TEntity)).Cast<TEntity>().GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }
    }

    internal interface IEntitySet
    {
        IList<object> Added { get; }

        void Load(IEnumerable<object> entities);
    }

    /// <summary>
    /// The rows of a one-to-many association; those added since the rows were loaded are
    /// inserted by the next SubmitChanges.
    /// </summary>
    public sealed class EntitySet<TEntity> : IEnumerable<TEntity>, IEntitySet
        where TEntity : class
    {
        private readonly object _lock = new object();
        private List<TEntity> _entities = new List<TEntity>();
        private List<TEntity> _added = new List<TEntity>();

        public int Count
        {
            get { lock (_lock) return _entities.Count; }
        }

        public void AddRange(IEnumerable<TEntity> entities)
        {
            var list = entities.ToList();
            lock (_lock)
            {
                _entities.AddRange(list);
                _added.AddRange(list);
            }
        }

        public void Assign(IEnumerable<TEntity> entities)
        {
            var list = entities.ToList();
            lock (_lock)
            {
                _entities = new List<TEntity>(list);
                _added = new List<TEntity>(list);
            }
        }

        IList<object> IEntitySet.Added
        {
            get { lock (_lock) return _added.Cast<object>().ToList(); }
        }

        void IEntitySet.Load(IEnumerable<object> entities)
        {
            lock (_lock)
            {
                _entities = entities.Cast<TEntity>().ToList();
                _added = new List<TEntity>();
            }
        }

        public IEnumerator<TEntity> GetEnumerator()
        {
            lock (_lock)
                return _entities.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// The row at the one end of an association.
    /// </summary>
    public struct EntityRef<TEntity>
        where TEntity : class
    {
        private TEntity _entity;

        public TEntity Entity
        {
            get { return _entity; }
            set { _entity = value; }
        }
    }
}
