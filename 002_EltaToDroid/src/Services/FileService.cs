/*
 * Implements the shared file interface with System.IO. Reads return null when the file is missing
 * or cannot be read. Saves and deletes return false after reporting the exception to analytics.
 * Initialize registers a factory for new instances.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Android.Content;
using EltaTo.Interfaces;
using EltaTo.Managers;

namespace EltaTo.Droid.Services
{
	public class FileService : IFileService
	{
		private static FileService _service;

		protected FileService() { }

		public static FileService Current => _service ?? (_service = new FileService());

		public void Initialize() 
		{
			FileFactory.Create = () => { return new FileService(); };
		}

		/// <summary>
		/// Delete the specified fileName.
		/// </summary>
		/// <param name="fileName">File name.</param>
		public bool Delete(string fileName)
		{
			try
			{
				// A missing file is treated as already deleted and returns true.
				if(File.Exists(fileName))
				{
					File.Delete(fileName);
				}
			}
			catch (Exception exc)
			{
                AnalyticsManager.TrackAppException(exc, false);
				return false;
			}
			return true;
		}

		public bool DeleteDirectory(string directoryName)
		{
			try
			{
				if (Directory.Exists(directoryName))
				{
					// This non-recursive delete throws for a directory that still has contents;
					// the exception is reported and the method returns false.
					Directory.Delete(directoryName);
				}
			}
			catch (Exception exc)
			{
                AnalyticsManager.TrackAppException(exc, false);
				return false;
			}
			return true;
		}

		public string GetTempFilePath(string fileName)
		{
			return Path.Combine(Path.GetTempPath(), fileName);
		}

		public string Get(string path)
		{
			try
			{
				if (File.Exists(path))
				{
					return File.ReadAllText(path);
				}
			}
			catch (Exception) { }

			// Null means the file is missing or unreadable; read failures are not reported to
			// analytics.
			return null;
		}

		public async Task<string> GetAsync(string path)
		{
			try
			{
				if (File.Exists(path))
				{
				    // FileShare.ReadWrite lets the read go ahead while another handle has the file
				    // open for writing, and the final true requests asynchronous I/O.
				    using (var sourceStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096, true))
				    {
				        using (var sReader = new StreamReader(sourceStream))
				        {				            
				            return await sReader.ReadToEndAsync();
				        }
				    }					
				}
			}
			catch (Exception) { }

			return null;
		}

		public bool Save(string content, string path)
		{
			try
			{				
				File.WriteAllText(path, content);
			}
			catch (Exception exc)
			{
                AnalyticsManager.TrackAppException(exc, false);
				return false;
			}
			return true;
		}

		public async Task<bool> SaveAsync(string content, string path)
		{
			try
			{
                // FileMode.Create replaces any existing file, so content is never appended.
                using (var sourceStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite, 4096, true))
                {
                    using (var swriter = new StreamWriter(sourceStream))
                    {
                        await swriter.WriteAsync(content).ConfigureAwait(false);
                        // Flushing before the writer is disposed makes write errors surface inside
                        // the try, where they are reported.
                        await swriter.FlushAsync().ConfigureAwait(false);
                    }
                }
			}
			catch (Exception exc)
			{
                AnalyticsManager.TrackAppException(exc, false);
				return false;
			}

			return true;
		}

		private async Task<string> ReadTextAsync(string filePath)
		{
            using (var sourceStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true)) 
            {
				var sb = new StringBuilder();
	 			byte[] buffer = new byte[0x1000];
                int numRead;
                while ((numRead = await sourceStream.ReadAsync(buffer, 0, buffer.Length)) != 0)
                {
                    // Each chunk of up to 4096 bytes is decoded as UTF-16 on its own and appended.
                    string text = Encoding.Unicode.GetString(buffer, 0, numRead);
                    sb.Append(text);
                }				
                return sb.ToString();
            }
		}
    }
}
