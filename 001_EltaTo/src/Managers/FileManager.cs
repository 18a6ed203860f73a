/*
 * Keeps one app-wide IFileService for caching files on the device. It is built on the first read
 * of Current by the delegate in FileFactory.Create. That delegate must be assigned before the
 * first read, or Service stays null for the rest of the process.
 */
using EltaTo.Interfaces;
using System;

namespace EltaTo.Managers
{
	/// <summary>
	/// File service to support caching files on the device.
	/// </summary>
    public class FileManager
    {
        private static readonly Lazy<FileManager> _instance = new Lazy<FileManager>(() => new FileManager());
        public static FileManager Current => _instance.Value;
        public readonly IFileService Service;

        private FileManager()
        {
            if (FileFactory.Create != null)
            {
                Service = FileFactory.Create();
            }
        }
    }

    public static class FileFactory
    {
        public static Func<IFileService> Create { get; set; }
    }
}
