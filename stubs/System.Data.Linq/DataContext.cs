// Stand-in for LINQ to SQL (System.Data.Linq): the members the plug-in's storage calls, on ADO.NET. A Table<T> reads
// its rows from the connection and is queried in memory; loaded rows are tracked (one object a row within a
// context) and SubmitChanges writes inserts, deletes and the changes made to loaded rows.
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Linq.Mapping;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace System.Data.Linq
{
    public class DataContext : IDisposable
    {
        private readonly Dictionary<Type, ITable> tables = new Dictionary<Type, ITable>();

        public DataContext(IDbConnection connection)
        {
            Connection = (DbConnection)connection;
        }

        public DbConnection Connection { get; }

        public Table<T> GetTable<T>() where T : class
        {
            if (!tables.TryGetValue(typeof(T), out var table))
                tables.Add(typeof(T), table = new Table<T>(this));
            return (Table<T>)table;
        }

        public void SubmitChanges()
        {
            Run(() =>
            {
                using (var transaction = Connection.BeginTransaction())
                {
                    foreach (var table in tables.Values)
                        table.Submit(transaction);
                    transaction.Commit();
                }
                return 0;
            });
        }

        public IEnumerable<T> ExecuteQuery<T>(string query, params object[] parameters)
        {
            return Run(() =>
            {
                var result = new List<T>();
                using (var command = CreateCommand(query, parameters))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        result.Add((T)MetaColumn.FromDb(reader.GetValue(0), typeof(T)));
                }
                return result;
            });
        }

        public int ExecuteCommand(string command, params object[] parameters)
        {
            return Run(() =>
            {
                using (var dbCommand = CreateCommand(command, parameters))
                    return dbCommand.ExecuteNonQuery();
            });
        }

        /// <summary>Creates the tables of the context's Table&lt;T&gt; members.</summary>
        public void CreateDatabase()
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var types = GetType().GetFields(flags).Select(field => field.FieldType)
                .Concat(GetType().GetProperties(flags).Select(property => property.PropertyType))
                .Where(type => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Table<>))
                .Select(type => type.GetGenericArguments()[0])
                .Distinct();
            foreach (var type in types)
            {
                var meta = MetaTable.Get(type);
                // Column types come only from the member's type, INTEGER for int, long, bool and
                // enums and TEXT for the rest, and no column gets NOT NULL; the attribute's DbType
                // and CanBeNull are ignored here, where LINQ to SQL builds its table definitions
                // from DbType.
                var columns = meta.Columns.Select(column => $"[{column.Name}] {column.SqlType}")
                    .Concat(new[] { "PRIMARY KEY (" + string.Join(", ", meta.Columns.Where(c => c.IsPrimaryKey).Select(c => $"[{c.Name}]")) + ")" });
                ExecuteCommand($"CREATE TABLE [{meta.Name}] ({string.Join(", ", columns)})");
            }
        }

        /// <summary>Removes the database file, as for SQL Server Compact.</summary>
        public void DeleteDatabase()
        {
            Connection.Close();
            if (File.Exists(Connection.DataSource))
                File.Delete(Connection.DataSource);
        }

        public void Dispose()
        {
            Connection.Dispose();
        }

        internal DbCommand CreateCommand(string text, IEnumerable<object> parameters, DbTransaction transaction = null)
        {
            var command = Connection.CreateCommand();
            command.Transaction = transaction;
            var index = 0;
            foreach (var value in parameters)
            {
                var parameter = command.CreateParameter();
                parameter.ParameterName = "@p" + index;
                parameter.Value = MetaColumn.ToDb(value);
                command.Parameters.Add(parameter);
                text = text.Replace("{" + index++ + "}", parameter.ParameterName);
            }
            command.CommandText = text;
            return command;
        }

        internal T Run<T>(Func<T> action)
        {
            var opened = Connection.State != ConnectionState.Open;
            if (opened)
                Connection.Open();
            try
            {
                return action();
            }
            finally
            {
                if (opened)
                    Connection.Close();
            }
        }
    }

    internal interface ITable
    {
        void Submit(DbTransaction transaction);
    }

    public sealed class Table<T> : IQueryable<T>, ITable where T : class
    {
        private readonly DataContext context;
        private readonly MetaTable meta = MetaTable.Get(typeof(T));
        private readonly Dictionary<string, (T entity, object[] values)> loaded = new Dictionary<string, (T, object[])>();
        private readonly List<T> inserts = new List<T>();
        private readonly List<T> deletes = new List<T>();
        private readonly IQueryable<T> query;

        internal Table(DataContext context)
        {
            this.context = context;
            query = new EnumerableQuery<T>(Rows());
        }

        public Type ElementType => typeof(T);

        public Expression Expression => query.Expression;

        public IQueryProvider Provider => query.Provider;

        public void InsertOnSubmit(T entity) => inserts.Add(entity);

        public void DeleteAllOnSubmit<TSubEntity>(IEnumerable<TSubEntity> entities) where TSubEntity : T => deletes.AddRange(entities.Cast<T>().ToList());

        public IEnumerator<T> GetEnumerator() => Load().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        // The rows as a plain sequence: Mono's query rewriter loops on a constant that is itself a queryable.
        private IEnumerable<T> Rows()
        {
            foreach (var entity in Load())
                yield return entity;
        }

        private List<T> Load()
        {
            return context.Run(() =>
            {
                var result = new List<T>();
                using (var command = context.CreateCommand($"SELECT * FROM [{meta.Name}]", new object[0]))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var values = meta.Columns.Select(column => MetaColumn.FromDb(reader[column.Name], column.Type)).ToArray();
                        var key = Key(values);
                        if (!loaded.TryGetValue(key, out var row))
                        {
                            row = (Activator.CreateInstance<T>(), values);
                            for (var i = 0; i < values.Length; i++)
                                meta.Columns[i].SetValue(row.entity, values[i]);
                            loaded.Add(key, row);
                        }
                        result.Add(row.entity);
                    }
                }
                return result;
            });
        }

        private string Key(object[] values) =>
            string.Join("|", meta.Columns.Select((column, i) => column.IsPrimaryKey ? Convert.ToString(MetaColumn.ToDb(values[i]), CultureInfo.InvariantCulture) : null)
                .Where(value => value != null));

        void ITable.Submit(DbTransaction transaction)
        {
            foreach (var entity in deletes)
            {
                var values = meta.Values(entity);
                // Deletes and updates match the row by primary key alone, so no change conflict is
                // ever reported; LINQ to SQL by default also compares the original column values
                // and throws ChangeConflictException when no row matches.
                Execute(transaction, $"DELETE FROM [{meta.Name}] WHERE {meta.KeyCondition}", values);
                loaded.Remove(Key(values));
            }

            foreach (var row in loaded.Values.ToList())
            {
                var values = meta.Values(row.entity);
                if (!values.SequenceEqual(row.values))
                {
                    var set = meta.Columns.Where(c => !c.IsPrimaryKey).Select(c => $"[{c.Name}] = {{{Array.IndexOf(meta.Columns, c)}}}");
                    Execute(transaction, $"UPDATE [{meta.Name}] SET {string.Join(", ", set)} WHERE {meta.KeyCondition}", values);
                    loaded[Key(values)] = (row.entity, values);
                }
            }

            foreach (var entity in inserts)
            {
                var values = meta.Values(entity);
                // A generated column gets one more than the table's current maximum, worked out
                // inside the insert, where LINQ to SQL takes the identity value the database
                // assigns; either way the value is then read back into the entity.
                var columns = meta.Columns.Select((c, i) => c.IsDbGenerated ? $"(SELECT COALESCE(MAX([{c.Name}]), 0) + 1 FROM [{meta.Name}])" : "{" + i + "}");
                Execute(transaction, $"INSERT INTO [{meta.Name}] ({string.Join(", ", meta.Columns.Select(c => $"[{c.Name}]"))}) VALUES ({string.Join(", ", columns)})", values);
                using (var command = context.CreateCommand($"SELECT * FROM [{meta.Name}] WHERE rowid = last_insert_rowid()", new object[0], transaction))
                using (var reader = command.ExecuteReader())
                {
                    reader.Read();
                    foreach (var column in meta.Columns.Where(c => c.IsDbGenerated))
                        column.SetValue(entity, MetaColumn.FromDb(reader[column.Name], column.Type));
                }
                values = meta.Values(entity);
                loaded[Key(values)] = (entity, values);
            }

            inserts.Clear();
            deletes.Clear();
        }

        private void Execute(DbTransaction transaction, string text, object[] values)
        {
            using (var command = context.CreateCommand(text, values, transaction))
                command.ExecuteNonQuery();
        }
    }

    internal sealed class MetaTable
    {
        private static readonly Dictionary<Type, MetaTable> Tables = new Dictionary<Type, MetaTable>();

        public string Name;
        public MetaColumn[] Columns;
        public string KeyCondition;

        public static MetaTable Get(Type type)
        {
            lock (Tables)
            {
                if (!Tables.TryGetValue(type, out var table))
                {
                    var columns = type.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        .Where(member => member.GetCustomAttribute<ColumnAttribute>() != null)
                        .Select(member => new MetaColumn(member, member.GetCustomAttribute<ColumnAttribute>()))
                        .ToArray();
                    Tables.Add(type, table = new MetaTable
                    {
                        Name = type.GetCustomAttribute<TableAttribute>()?.Name ?? type.Name,
                        Columns = columns,
                        KeyCondition = string.Join(" AND ", columns.Where(c => c.IsPrimaryKey).Select(c => $"[{c.Name}] = {{{Array.IndexOf(columns, c)}}}"))
                    });
                }
                return table;
            }
        }

        public object[] Values(object entity) => Columns.Select(column => column.GetValue(entity)).ToArray();
    }

    internal sealed class MetaColumn
    {
        private readonly MemberInfo member;

        public MetaColumn(MemberInfo member, ColumnAttribute attribute)
        {
            this.member = member;
            Name = attribute.Name ?? member.Name;
            Type = member is PropertyInfo property ? property.PropertyType : ((FieldInfo)member).FieldType;
            IsPrimaryKey = attribute.IsPrimaryKey;
            IsDbGenerated = attribute.IsDbGenerated;
            var type = Nullable.GetUnderlyingType(Type) ?? Type;
            SqlType = type == typeof(int) || type == typeof(long) || type == typeof(bool) || type.IsEnum ? "INTEGER" : "TEXT";
        }

        public string Name { get; }
        public Type Type { get; }
        public bool IsPrimaryKey { get; }
        public bool IsDbGenerated { get; }
        public string SqlType { get; }

        public object GetValue(object entity) => member is PropertyInfo property ? property.GetValue(entity) : ((FieldInfo)member).GetValue(entity);

        public void SetValue(object entity, object value)
        {
            if (member is PropertyInfo property)
                property.SetValue(entity, value);
            else
                ((FieldInfo)member).SetValue(entity, value);
        }

        public static object ToDb(object value)
        {
            switch (value)
            {
                case null:
                    return DBNull.Value;
                case Guid guid:
                    return guid.ToString("D");
                case decimal number:
                    return number.ToString(CultureInfo.InvariantCulture);
                case DateTime dateTime:
                    return dateTime.ToString("o", CultureInfo.InvariantCulture);
                case bool flag:
                    return flag ? 1 : 0;
                case Enum _:
                    return Convert.ToInt32(value, CultureInfo.InvariantCulture);
                default:
                    return value;
            }
        }

        public static object FromDb(object value, Type type)
        {
            if (value == null || value is DBNull)
                return null;
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(Guid))
                return value is Guid guid ? guid : Guid.Parse(Convert.ToString(value, CultureInfo.InvariantCulture));
            if (type == typeof(DateTime))
                return DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (type == typeof(decimal))
                return decimal.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture);
            if (type.IsEnum)
                return Enum.ToObject(type, Convert.ToInt32(value, CultureInfo.InvariantCulture));
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}

namespace System.Data.Linq.Mapping
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TableAttribute : Attribute
    {
        public string Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class ColumnAttribute : Attribute
    {
        public string Name { get; set; }
        public string DbType { get; set; }
        public bool IsPrimaryKey { get; set; }
        public bool IsDbGenerated { get; set; }
        public bool CanBeNull { get; set; } = true;
    }
}
