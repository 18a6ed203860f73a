/*
 * Gives callers an async sqlite-net query over the archived configurations' table, through the
 * shared async connection.
 */
using EltaTo.DataLayer;
using EltaTo.Models;
using SQLite;

namespace EltaTo.DataAccessLayer
{
    public static class ConfigurationArchiveRepository
    {
        public static AsyncTableQuery<ConfigurationArchive> AsAsyncQueryable()
        {
            return LanritroDatabaseAsync.Current.AsQueryable<ConfigurationArchive>();
        }
    }
}
