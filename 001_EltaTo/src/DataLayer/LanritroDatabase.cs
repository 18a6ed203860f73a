/*
 * Opens the one SQLite file twice, once through a synchronous and once through an async sqlite-net
 * connection, each held by a lazily made singleton. Both read the path from
 * Settings.Current.ContentManager, so that must be set before either Current is first read. The
 * synchronous class makes its tables in its constructor. The async one makes them in Initialize,
 * which each of its data methods awaits before touching a table. Both share the Tables list and
 * choose insert or update by whether Id is 0.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EltaTo.Interfaces;
using EltaTo.Managers;
using EltaTo.Models;
using SQLite;

namespace EltaTo.DataLayer
{
    /// <summary>
    /// The app's one SQLite file, Constants.APP_DATABASE_NAME in the content manager's local
    /// folder, with a table for each stored entity.
    /// </summary>
    public class LanritroDatabase
    {
        /// <summary>
        /// Lazy makes the single instance on the first read of Current, and with it the connection
        /// and the tables.
        /// </summary>
        private static readonly Lazy<LanritroDatabase> _instance = new Lazy<LanritroDatabase>(() => new LanritroDatabase());
        public static LanritroDatabase Current => _instance.Value;

        private readonly SQLiteConnection _connection;

        internal static string DatabasePath => Settings.Current.ContentManager.GetLocalFilePath(Constants.APP_DATABASE_NAME);

        /// <summary>
        /// Both classes use this list. An entity type stored in the file has to be listed here so
        /// that its table is made.
        /// </summary>
        internal static readonly Type[] Tables = { typeof(UserSearchWord), typeof(TransactionReceipt), typeof(ConfigurationArchive) };

        private LanritroDatabase()
        {
            _connection = new SQLiteConnection(DatabasePath);
            _connection.CreateTables(CreateFlags.None, Tables);
        }

        public TableQuery<T> AsQueryable<T>() where T : IBusinessEntity, new() => _connection.Table<T>();

        /// <summary>
        /// sqlite-net's Find looks the row up by primary key; when no row has the id the result is
        /// null.
        /// </summary>
        public T GetItem<T>(int id) where T : IBusinessEntity, new() => _connection.Find<T>(id);

        public IEnumerable<T> GetItems<T>() where T : IBusinessEntity, new() => _connection.Table<T>().ToList();

        /// <summary>
        /// A new item (Id 0) is inserted and gets its Id; a stored one is updated.
        /// </summary>
        public int SaveItem<T>(T item) where T : IBusinessEntity, new()
            => item.Id != 0 ? _connection.Update(item) : _connection.Insert(item);

        public int DeleteItem<T>(int id) where T : IBusinessEntity, new() => _connection.Delete<T>(id);

        /// <summary>
        /// Removes every row of T's table, not a single item, and returns how many rows went.
        /// </summary>
        public int Delete<T>() where T : IBusinessEntity, new() => _connection.DeleteAll<T>();
    }

    /// <summary>
    /// The same file through sqlite-net's async connection.
    /// </summary>
    public class LanritroDatabaseAsync
    {
        private static readonly Lazy<LanritroDatabaseAsync> _instance = new Lazy<LanritroDatabaseAsync>(() => new LanritroDatabaseAsync());
        public static LanritroDatabaseAsync Current => _instance.Value;

        private readonly SQLiteAsyncConnection _connection;
        /// <summary>
        /// Null until Initialize first runs. After that it holds the one table-creation task, so
        /// later calls await it instead of creating the tables again. A failed creation stays
        /// failed for the rest of the run, because the same task keeps being returned.
        /// </summary>
        private Task _tables;

        private LanritroDatabaseAsync()
        {
            _connection = new SQLiteAsyncConnection(LanritroDatabase.DatabasePath);
        }

        /// <summary>
        /// Makes the tables once; every later call returns the same task.
        /// </summary>
        public static Task Initialize()
        {
            // Locks on the static Lazy so that two first callers cannot both start creating the
            // tables.
            lock (_instance)
            {
                return Current._tables ?? (Current._tables = Current._connection.CreateTablesAsync(CreateFlags.None, LanritroDatabase.Tables));
            }
        }

        /// <summary>
        /// Does not await Initialize. The query only finds its table if Initialize, or one of the
        /// data methods below, has already run.
        /// </summary>
        public AsyncTableQuery<T> AsQueryable<T>() where T : IBusinessEntity, new() => _connection.Table<T>();

        public async Task<T> GetItem<T>(int id) where T : IBusinessEntity, new()
        {
            await Initialize().ConfigureAwait(false);
            return await _connection.FindAsync<T>(id).ConfigureAwait(false);
        }

        public async Task<List<T>> GetItems<T>() where T : IBusinessEntity, new()
        {
            await Initialize().ConfigureAwait(false);
            return await _connection.Table<T>().ToListAsync().ConfigureAwait(false);
        }

        public async Task<int> SaveItem<T>(T item) where T : IBusinessEntity, new()
        {
            await Initialize().ConfigureAwait(false);
            return item.Id != 0 ? await _connection.UpdateAsync(item).ConfigureAwait(false) : await _connection.InsertAsync(item).ConfigureAwait(false);
        }

        public async Task<int> DeleteItem<T>(int id) where T : IBusinessEntity, new()
        {
            await Initialize().ConfigureAwait(false);
            return await _connection.DeleteAsync<T>(id).ConfigureAwait(false);
        }

        public async Task<int> Delete<T>() where T : IBusinessEntity, new()
        {
            await Initialize().ConfigureAwait(false);
            return await _connection.DeleteAllAsync<T>().ConfigureAwait(false);
        }
    }
}
