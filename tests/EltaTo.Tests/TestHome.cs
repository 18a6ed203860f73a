using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using EltaTo.Interfaces;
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
            Environment.SetEnvironmentVariable("HOME", Folder);
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.DoNotVerify));
            Settings.Current.ContentManager ??= new FolderContentManager();
        }
    }

    /// <summary>Files in the test home; no cookies. Used until a test needs the app's own.</summary>
    class FolderContentManager : IContentManager
    {
        public string GetLocalFilePath(string filename) => Path.Combine(TestHome.Folder, filename);
        public string GetCookieValue(string key) => null;
        public List<Cookie> GetCookies() => new List<Cookie>();
        public void ClearContent() { }
        public void Logout() { }
        public bool IsAppSrcCookieSetForUrl() => false;
        public bool IsAppVersionCookieSetForUrl() => false;
        public void AddCookie(string name, string value, DateTime expires, bool isSecure) { }
    }
}
