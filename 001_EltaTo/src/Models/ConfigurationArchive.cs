using System;
using System.Threading.Tasks;
using EltaTo.DataLayer;
using EltaTo.Interfaces;
using SQLite;

namespace EltaTo.Models
{
    /// <summary>
    /// A configuration adopted from the web, kept so later starts can use it offline.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class ConfigurationArchive : IBusinessEntity
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int ConfigVersion { get; set; }

        public DateTime DateCreated { get; set; }

        public string ConfigJson { get; set; }

        public Task<int> SaveAsync() => LanritroDatabaseAsync.Current.SaveItem(this);
    }
}
