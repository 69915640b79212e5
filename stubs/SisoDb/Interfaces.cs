// Stand-in for SisoDb (not served as a package): a document store kept in SQLite. These are the
// interfaces the callers use; SqliteSisoDatabase.cs holds the implementation.

using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace SisoDb
{
    /// <summary>
    /// A document store: each stored type has a table of (Id, Json) rows in one SQLite database.
    /// </summary>
    public interface ISisoDatabase
    {
        /// <summary>
        /// Maintenance operations (Reset).
        /// </summary>
        ISisoDbMaintenance Maintenance { get; }

        /// <summary>
        /// Opens a session. Every operation of the session is written at once; disposing it needs
        /// no commit.
        /// </summary>
        ISession BeginSession();

        /// <summary>
        /// Creates what the store needs in an existing (or new, empty) database file.
        /// </summary>
        void InitializeExisting();
    }

    public interface ISisoDbMaintenance
    {
        /// <summary>
        /// Empties the store: every document of every stored type is removed.
        /// </summary>
        void Reset();
    }

    /// <summary>
    /// Reads and writes documents. The id of a document is its public property Id (int or long).
    /// </summary>
    public interface ISession : IDisposable
    {
        /// <summary>
        /// The document of type T with this id, or null.
        /// </summary>
        T GetById<T>(object id) where T : class;

        bool Exists<T>(object id) where T : class;

        /// <summary>
        /// Stores a new document. An Id of 0 gets the next free number (max + 1), set on item. A
        /// Guid property ConcurrencyToken gets a new value.
        /// Throws InvalidOperationException when a document with that id already exists.
        /// </summary>
        void Insert<T>(T item) where T : class;

        /// <summary>
        /// Replaces the stored document that has item's id; ConcurrencyToken gets a new value.
        /// Throws InvalidOperationException when there is no such document.
        /// </summary>
        void Update<T>(T item) where T : class;

        /// <summary>
        /// Removes the document with this id; nothing happens when there is none.
        /// </summary>
        void DeleteById<T>(object id) where T : class;

        /// <summary>
        /// Removes every document of type T that matches predicate.
        /// </summary>
        void DeleteByQuery<T>(Expression<Func<T, bool>> predicate) where T : class;

        /// <summary>
        /// Removes every document of type T.
        /// </summary>
        void Clear<T>() where T : class;

        /// <summary>
        /// A query over the documents of type T, run by ToList or FirstOrDefault.
        /// </summary>
        ISisoQueryable<T> Query<T>() where T : class;
    }

    /// <summary>
    /// A query over one stored type. Where adds a condition (all must hold); nothing is read until
    /// ToList or FirstOrDefault, which return documents in id order.
    /// </summary>
    public interface ISisoQueryable<T> where T : class
    {
        ISisoQueryable<T> Where(Expression<Func<T, bool>> predicate);

        List<T> ToList();

        T FirstOrDefault();
    }
}
