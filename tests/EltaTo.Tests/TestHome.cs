using System;
using System.IO;
using System.Runtime.CompilerServices;
using EltaTo.Managers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EltaTo.Tests
{
    /// <summary>
    /// Gives the whole test run its own home folder, so the settings file and the database start
    /// empty and nothing of the machine's is touched.
    /// </summary>
    public static class TestHome
    {
        public static string Folder { get; private set; }

        [ModuleInitializer]
        public static void Init()
        {
            Folder = Path.Combine(Path.GetTempPath(), "eltato-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Directory.Delete(Folder, true); } catch (IOException) { } };
            Environment.SetEnvironmentVariable("HOME", Folder);
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.DoNotVerify));
            // The app's temp folder is its own cache, which clearing content empties.
            Directory.CreateDirectory(Path.Combine(Folder, "tmp"));
            Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(Folder, "tmp"));
            Settings.Current.ContentManager ??= new EltaTo.Droid.Managers.ContentManager();
        }
    }
}
