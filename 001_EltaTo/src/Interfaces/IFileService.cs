using System.Threading.Tasks;

namespace EltaTo.Interfaces
{
    /// <summary>
    /// File service.
    /// </summary>
    public interface IFileService
    {
        /// <summary>
        /// Gets the temporal file path for the specified file.
        /// </summary>
        /// <returns>The temp file path.</returns>
        /// <param name="fileName">File name.</param>
        string GetTempFilePath(string fileName);

        /// <summary>
        /// Save specified content and path in a synchronous way.
        /// </summary>
        /// <param name="content">Content to save.</param>
        /// <param name="path">Path of the new file.</param>
        bool Save(string content, string path);

        /// <summary>
        /// Gets the file content in a synchronous way.
        /// </summary>
        /// <param name="path">Path of the file to read.</param>
        string Get(string path);

        /// <summary>
        /// Save specified content and path in an asynchronous way.
        /// </summary>
        /// <param name="content">Content to save.</param>
        /// <param name="path">Path of the new file.</param>
        Task<bool> SaveAsync(string content, string path);

        /// <summary>
        /// Gets the file content in an asynchronous way.
        /// </summary>
        /// <returns>The async file content.</returns>
        /// <param name="path">Path of the file to read.</param>
        Task<string> GetAsync(string path);
        /// <summary>
        /// Deletes a file.
        /// </summary>
        /// <param name="fileName">Name of the file to be deleted.</param>
        bool Delete(string fileName);
        /// <summary>
        /// Deletes a directory.
        /// </summary>
        /// <param name="directoryName">Name of the folder to be deleted.</param>
        bool DeleteDirectory(string directoryName);
    }
}
