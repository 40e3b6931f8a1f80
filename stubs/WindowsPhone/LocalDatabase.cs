// Part of the System.Data.Linq stand-in: the rows of one database file, shared by the contexts
// that one process opens on it, kept in the file as XML (one element a row, one attribute a
// column) and merged by primary key with what another process wrote there.
using System;
using System.Collections.Generic;
using System.Data.Linq.Mapping;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;

namespace System.Data.Linq
{
    internal sealed class LocalDatabase
    {
        private static readonly Dictionary<string, LocalDatabase> _open = new Dictionary<string, LocalDatabase>();

        private readonly object _lock = new object();
        private readonly string _path;
        private Dictionary<Type, List<object>> _tables = new Dictionary<Type, List<object>>();
        private DateTime _readAt;

        private LocalDatabase(string path)
        {
            _path = path;
        }

        public static LocalDatabase Open(string path)
        {
            lock (_open)
            {
                LocalDatabase database;
                if (!_open.TryGetValue(path, out database))
                    _open[path] = database = new LocalDatabase(path);
                return database;
            }
        }

        public bool Exists()
        {
            return File.Exists(_path);
        }

        public void Create()
        {
            lock (_lock)
                Write();
        }

        public void Register(Type type)
        {
            lock (_lock)
            {
                if (_tables.ContainsKey(type))
                    return;
                _tables[type] = new List<object>();
                _readAt = DateTime.MinValue;
            }
        }

        public IList<object> Rows(Type type)
        {
            lock (_lock)
            {
                Read();
                return _tables[type].ToList();
            }
        }

        public void Submit(IList<object> inserts, IList<object> deletes)
        {
            lock (_lock)
            {
                Read();
                var tables = _tables.ToDictionary(x => x.Key, x => x.Value.Where(row => !deletes.Contains(row)).ToList());
                foreach (var row in inserts)
                    AddRow(tables, row);
                foreach (var table in tables.ToList())
                {
                    foreach (var association in Associations(table.Key).Where(x => x.Key.PropertyType.IsGenericType))
                    {
                        var otherKey = association.Key.PropertyType.GetGenericArguments()[0].GetProperty(association.Value.OtherKey);
                        var thisKey = table.Key.GetProperty(association.Value.ThisKey);
                        foreach (var row in table.Value)
                        {
                            var set = (IEntitySet)association.Key.GetValue(row);
                            foreach (var child in set.Added)
                            {
                                otherKey.SetValue(child, thisKey.GetValue(row));
                                AddRow(tables, child);
                            }
                        }
                    }
                }
                foreach (var table in tables)
                {
                    var key = Key(table.Key);
                    // A duplicate key gives a plain InvalidOperationException here, only at
                    // submit; LINQ to SQL's DuplicateKeyException derives from that type, so code
                    // that catches InvalidOperationException sees both.
                    if (table.Value.GroupBy(x => key.GetValue(x)).Any(x => x.Count() > 1))
                        throw new InvalidOperationException("Cannot add an entity with a key that is already in use.");
                }
                _tables = tables;
                Associate();
                Write();
            }
        }

        private static void AddRow(Dictionary<Type, List<object>> tables, object row)
        {
            var table = tables[row.GetType()];
            if (!table.Contains(row))
                table.Add(row);
        }

        /// <summary>
        /// Merges what the file holds, when it was written since it was last read: a row keeps
        /// its object and takes the file's column values.
        /// </summary>
        private void Read()
        {
            var writtenAt = File.GetLastWriteTimeUtc(_path);
            if (!File.Exists(_path) || writtenAt == _readAt)
                return;
            _readAt = writtenAt;
            var file = XElement.Load(_path);
            foreach (var type in _tables.Keys.ToList())
            {
                var key = Key(type);
                var rows = _tables[type].ToDictionary(x => key.GetValue(x));
                var merged = new List<object>();
                foreach (var element in file.Elements(type.Name).Elements("Row"))
                {
                    object row;
                    if (!rows.TryGetValue(ReadValue(element.Attribute(key.Name), key.PropertyType), out row))
                        row = Activator.CreateInstance(type);
                    foreach (var column in Columns(type))
                        column.SetValue(row, ReadValue(element.Attribute(column.Name), column.PropertyType));
                    merged.Add(row);
                }
                _tables[type] = merged;
            }
            Associate();
        }

        private void Write()
        {
            var file = new XElement("Database", _tables.Select(table => new XElement(table.Key.Name, table.Value.Select(row =>
                new XElement("Row", Columns(table.Key).Where(x => x.GetValue(row) != null).Select(x => new XAttribute(x.Name, x.GetValue(row))))))));
            var temporaryPath = _path + ".tmp";
            file.Save(temporaryPath);
            File.Move(temporaryPath, _path, true);
            _readAt = File.GetLastWriteTimeUtc(_path);
        }

        private static object ReadValue(XAttribute attribute, Type type)
        {
            var valueType = Nullable.GetUnderlyingType(type) ?? type;
            if (attribute == null)
                return type.IsValueType && valueType == type ? Activator.CreateInstance(type) : null;
            if (valueType == typeof(DateTime))
                return XmlConvert.ToDateTime(attribute.Value, XmlDateTimeSerializationMode.RoundtripKind);
            return Convert.ChangeType(attribute.Value, valueType, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Points each association at the rows that its keys name; a reference that is already
        /// set is kept, as a loaded one is.
        /// </summary>
        private void Associate()
        {
            foreach (var table in _tables)
            {
                foreach (var association in Associations(table.Key))
                {
                    var property = association.Key;
                    var otherType = property.PropertyType.IsGenericType ? property.PropertyType.GetGenericArguments()[0] : property.PropertyType;
                    List<object> others;
                    if (!_tables.TryGetValue(otherType, out others))
                        continue;
                    var otherKey = otherType.GetProperty(association.Value.OtherKey);
                    var thisKey = table.Key.GetProperty(association.Value.ThisKey);
                    var byKey = others.ToLookup(x => otherKey.GetValue(x));
                    foreach (var row in table.Value)
                    {
                        var matches = byKey[thisKey.GetValue(row)];
                        if (property.PropertyType.IsGenericType)
                            ((IEntitySet)property.GetValue(row)).Load(matches);
                        else if (property.GetValue(row) == null)
                            property.SetValue(row, matches.FirstOrDefault());
                    }
                }
            }
        }

        private static IEnumerable<PropertyInfo> Columns(Type type)
        {
            return type.GetProperties().Where(x => x.GetCustomAttribute<ColumnAttribute>() != null);
        }

        private static PropertyInfo Key(Type type)
        {
            return Columns(type).First(x => x.GetCustomAttribute<ColumnAttribute>().IsPrimaryKey);
        }

        private static IEnumerable<KeyValuePair<PropertyInfo, AssociationAttribute>> Associations(Type type)
        {
            return type.GetProperties()
                .Where(x => x.GetCustomAttribute<AssociationAttribute>() != null)
                .Select(x => new KeyValuePair<PropertyInfo, AssociationAttribute>(x, x.GetCustomAttribute<AssociationAttribute>()));
        }
    }
}
