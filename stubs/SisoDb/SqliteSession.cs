// Stand-in for SisoDb (not served as a package): a document store kept in SQLite. A session of
// the store: every call opens its own connection and writes at once (no commit needed).

using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Microsoft.Data.Sqlite;

namespace SisoDb
{
    /// <summary>
    /// Serves the session calls from one SQLite table per document type, each row holding an Id and
    /// the document as JSON, with StructureSchema giving the table name, key and serialization.
    /// Every call opens its own connection through Connect, which also calls database.EnsureTable.
    /// Only Insert uses a transaction, so that the next Id (largest stored Id plus one when the
    /// item's Id is unset), the duplicate check and the insert run together. Load and DeleteByQuery
    /// read all rows in Id order and filter them in memory with compiled predicates. After Dispose,
    /// every call throws ObjectDisposedException.
    /// </summary>
    sealed class SqliteSession : ISession
    {
        readonly SqliteSisoDatabase database;
        bool disposed;

        internal SqliteSession(SqliteSisoDatabase database)
        {
            this.database = database;
        }

        public T GetById<T>(object id) where T : class
        {
            StructureSchema schema = Schema<T>();
            object key = schema.Key(id);
            if (key == null)
            {
                return null;
            }
            using (SqliteConnection connection = Connect(schema))
            {
                using (SqliteCommand command = SqliteSisoDatabase.Command(connection, null,
                    "SELECT Json FROM " + schema.QuotedName + " WHERE Id = $id"))
                {
                    command.Parameters.AddWithValue("$id", key);
                    object json = command.ExecuteScalar();
                    if (json == null || json is DBNull)
                    {
                        return null;
                    }
                    return (T)schema.Deserialize((string)json);
                }
            }
        }

        public bool Exists<T>(object id) where T : class
        {
            StructureSchema schema = Schema<T>();
            object key = schema.Key(id);
            if (key == null)
            {
                return false;
            }
            using (SqliteConnection connection = Connect(schema))
            {
                return Exists(connection, null, schema, key);
            }
        }

        public void Insert<T>(T item) where T : class
        {
            StructureSchema schema = Schema<T>();
            using (SqliteConnection connection = Connect(schema))
            {
                using (SqliteTransaction transaction = connection.BeginTransaction())
                {
                    if (schema.IsUnset(schema.GetId(item)))
                    {
                        using (SqliteCommand command = SqliteSisoDatabase.Command(connection, transaction,
                            "SELECT IFNULL(MAX(Id), 0) + 1 FROM " + schema.QuotedName))
                        {
                            schema.SetId(item, Convert.ToInt64(command.ExecuteScalar()));
                        }
                    }
                    object key = schema.Key(schema.GetId(item));
                    if (Exists(connection, transaction, schema, key))
                    {
                        throw new InvalidOperationException("Can't insert " + schema.Name + " " + key + ": a document with that Id already exists.");
                    }
                    if (schema.HasConcurrencyToken)
                    {
                        schema.SetToken(item, Guid.NewGuid());
                    }
                    using (SqliteCommand command = SqliteSisoDatabase.Command(connection, transaction,
                        "INSERT INTO " + schema.QuotedName + " (Id, Json) VALUES ($id, $json)"))
                    {
                        command.Parameters.AddWithValue("$id", key);
                        command.Parameters.AddWithValue("$json", schema.Serialize(item));
                        command.ExecuteNonQuery();
                    }
                    transaction.Commit();
                }
            }
        }

        public void Update<T>(T item) where T : class
        {
            StructureSchema schema = Schema<T>();
            object key = schema.Key(schema.GetId(item));
            using (SqliteConnection connection = Connect(schema))
            {
                if (schema.HasConcurrencyToken)
                {
                    schema.SetToken(item, Guid.NewGuid());
                }
                using (SqliteCommand command = SqliteSisoDatabase.Command(connection, null,
                    "UPDATE " + schema.QuotedName + " SET Json = $json WHERE Id = $id"))
                {
                    command.Parameters.AddWithValue("$id", key ?? DBNull.Value);
                    command.Parameters.AddWithValue("$json", schema.Serialize(item));
                    if (command.ExecuteNonQuery() == 0)
                    {
                        throw new InvalidOperationException("Can't update " + schema.Name + " " + key + ": there is no document with that Id.");
                    }
                }
            }
        }

        public void DeleteById<T>(object id) where T : class
        {
            StructureSchema schema = Schema<T>();
            object key = schema.Key(id);
            if (key == null)
            {
                return;
            }
            using (SqliteConnection connection = Connect(schema))
            {
                using (SqliteCommand command = SqliteSisoDatabase.Command(connection, null,
                    "DELETE FROM " + schema.QuotedName + " WHERE Id = $id"))
                {
                    command.Parameters.AddWithValue("$id", key);
                    command.ExecuteNonQuery();
                }
            }
        }

        public void DeleteByQuery<T>(Expression<Func<T, bool>> predicate) where T : class
        {
            StructureSchema schema = Schema<T>();
            foreach (T item in Load<T>(schema, new[] { predicate.Compile() }, false))
            {
                DeleteById<T>(schema.GetId(item));
            }
        }

        public void Clear<T>() where T : class
        {
            StructureSchema schema = Schema<T>();
            using (SqliteConnection connection = Connect(schema))
            {
                SqliteSisoDatabase.Execute(connection, null, "DELETE FROM " + schema.QuotedName);
            }
        }

        public ISisoQueryable<T> Query<T>() where T : class
        {
            return new SqliteQueryable<T>(this, Schema<T>(), new List<Func<T, bool>>());
        }

        public void Dispose()
        {
            disposed = true;
        }

        /// <summary>
        /// Every document of the queried type, in Id order, that meets all the conditions; stops
        /// after the first one when firstOnly is set.
        /// </summary>
        internal List<T> Load<T>(StructureSchema schema, IList<Func<T, bool>> conditions, bool firstOnly) where T : class
        {
            List<T> result = new List<T>();
            using (SqliteConnection connection = Connect(schema))
            {
                using (SqliteCommand command = SqliteSisoDatabase.Command(connection, null,
                    "SELECT Json FROM " + schema.QuotedName + " ORDER BY Id"))
                {
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            T item = (T)schema.Deserialize(reader.GetString(0));
                            bool keep = true;
                            foreach (Func<T, bool> condition in conditions)
                            {
                                if (!condition(item))
                                {
                                    keep = false;
                                    break;
                                }
                            }
                            if (keep)
                            {
                                result.Add(item);
                                if (firstOnly)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        StructureSchema Schema<T>()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("ISession", "The session was disposed.");
            }
            return StructureSchema.For(typeof(T));
        }

        SqliteConnection Connect(StructureSchema schema)
        {
            SqliteConnection connection = database.Open();
            try
            {
                database.EnsureTable(connection, schema);
                return connection;
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        static bool Exists(SqliteConnection connection, SqliteTransaction transaction, StructureSchema schema, object key)
        {
            using (SqliteCommand command = SqliteSisoDatabase.Command(connection, transaction,
                "SELECT COUNT(*) FROM " + schema.QuotedName + " WHERE Id = $id"))
            {
                command.Parameters.AddWithValue("$id", key);
                return Convert.ToInt64(command.ExecuteScalar()) > 0;
            }
        }
    }
}
