/*
 * Gives static access to UserSearchWord rows, forwarding each synchronous call to
 * LanritroDatabase.Current and each Task-returning call to LanritroDatabaseAsync.Current, and
 * returning their results as they are. Current lazily creates one shared instance on first read,
 * while the protected constructor and field let a derived class supply its own instance instead.
 */
using System;
using SQLite;
using EltaTo.DataLayer;
using System.Collections.Generic;
using EltaTo.Models;
using System.Threading.Tasks;
using EltaTo.DataAccessLayer;

namespace EltaTo.DataAccessLayer
{
    // CREATED LIKE THIS FOR ALTERNATIVE INHERITANCE
    public class UserSearchWordRepository
    {
        /// <summary>
        /// Protected so a derived class can assign its own instance before Current is first read;
        /// Current only creates a new one while this is still null.
        /// </summary>
        protected static UserSearchWordRepository _repository;
        public static UserSearchWordRepository Current
        {
            get
            {
                if (_repository == null)
                {
                    _repository = new UserSearchWordRepository();
                }

                return _repository;
            }
        }

        protected UserSearchWordRepository()
        {
        }

        /// <summary>
        /// Hands back the database's query object for UserSearchWord so callers can add their own
        /// filters and ordering.
        /// </summary>
        public static TableQuery<UserSearchWord> AsQueryable()
        {
            return LanritroDatabase.Current.AsQueryable<UserSearchWord>();
        }

        public static UserSearchWord Get(int id)
        {
            return LanritroDatabase.Current.GetItem<UserSearchWord>(id);
        }

        public static IEnumerable<UserSearchWord> Get()
        {
            return LanritroDatabase.Current.GetItems<UserSearchWord>();
        }

        public static int Save(UserSearchWord item)
        {
            return LanritroDatabase.Current.SaveItem<UserSearchWord>(item);
        }

        public static int Delete(int id)
        {
            return LanritroDatabase.Current.DeleteItem<UserSearchWord>(id);
        }

        /// <summary>
        /// Removes every UserSearchWord row through the synchronous database, unlike Delete(int),
        /// which targets a single id.
        /// </summary>
        public static int DeleteAll()
        {
            return LanritroDatabase.Current.Delete<UserSearchWord>();
        }

        /// <summary>
        /// The async members go through LanritroDatabaseAsync.Current, while the sync members above use
        /// LanritroDatabase.Current.
        /// </summary>
        public static AsyncTableQuery<UserSearchWord> AsAsyncQueryable()
        {
            return LanritroDatabaseAsync.Current.AsQueryable<UserSearchWord>();
        }

        /// <summary>
        /// Awaits the async database lookup and passes its result through unchanged.
        /// </summary>
        public static async Task<UserSearchWord> GetAsync(int id)
        {
            return await LanritroDatabaseAsync.Current.GetItem<UserSearchWord>(id);
        }

        public static async Task<IEnumerable<UserSearchWord>> GetAsync()
        {
            return await LanritroDatabaseAsync.Current.GetItems<UserSearchWord>();
        }

        public static async Task<int> SaveAsync(UserSearchWord item)
        {
            return await LanritroDatabaseAsync.Current.SaveItem<UserSearchWord>(item);
        }

        public static async Task<int> DeleteAsync(int id)
        {
            return await LanritroDatabaseAsync.Current.DeleteItem<UserSearchWord>(id);
        }

        /// <summary>
        /// Async counterpart of DeleteAll: removes every UserSearchWord row, not a single id.
        /// </summary>
        public static async Task<int> DeleteAllAsync()
        {
            return await LanritroDatabaseAsync.Current.Delete<UserSearchWord>();
        }
    }
}
