using System.Threading.Tasks;
using EltaTo.DataAccessLayer;
using EltaTo.Interfaces;
using SQLite;

namespace EltaTo.Models
{
    /// <summary>
    /// A search the user picked, with the page it opened and how often it was picked.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class UserSearchWord : IBusinessEntity
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string Word { get; set; }

        public string Url { get; set; }

        public int Count { get; set; }

        public static int DeleteAll() => UserSearchWordRepository.DeleteAll();

        public static Task<int> DeleteAllAsync() => UserSearchWordRepository.DeleteAllAsync();
    }
}
