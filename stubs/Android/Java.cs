// Stand-in for the Java bridge of Xamarin.Android (Java.Lang, Java.IO, Java.Interop,
// Android.Runtime): managed objects with a non-zero handle, boxed values and files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer, TransferLocalRef, TransferGlobalRef }

    public interface IJavaObject : IDisposable
    {
        IntPtr Handle { get; }
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class RegisterAttribute : Attribute
    {
        public RegisterAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class GeneratedEnumAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ResourceDesignerAttribute : Attribute
    {
        public ResourceDesignerAttribute(string fullName) { FullName = fullName; }
        public string FullName { get; }
        public bool IsApplication { get; set; }
    }

    public static class ResourceIdManager
    {
        public static void UpdateIdValues() { }
    }

    public class JavaList<T> : List<T> { }
}

namespace Java.Lang
{
    public interface ICharSequence
    {
        int Length();
    }

    public class Object : Android.Runtime.IJavaObject
    {
        static long _handles;

        public Object() { Handle = new IntPtr(System.Threading.Interlocked.Increment(ref _handles)); }
        public Object(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) { Handle = handle; }

        public IntPtr Handle { get; private set; }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Nothing is released here, where Xamarin.Android frees the Java reference behind the
        /// handle.
        /// </summary>
        protected virtual void Dispose(bool disposing) { }

        public static implicit operator Object(int value) => new Integer(value);
        public static implicit operator Object(string value) => value == null ? null : new String(value);
        public static explicit operator int(Object value) => ((Integer)value).Value;
    }

    public sealed class Integer : Object
    {
        public Integer(int value) { Value = value; }
        public int Value { get; }
        public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public sealed class String : Object, ICharSequence
    {
        readonly string _value;
        public String(string value) { _value = value ?? ""; }
        public int Length() => _value.Length;
        public override string ToString() => _value;
    }

    public class Runnable : Object
    {
        readonly Action _action;
        public Runnable(Action action) { _action = action; }
        public void Run() => _action?.Invoke();
    }

    public class Exception : System.Exception
    {
        public Exception() { }
        public Exception(string message) : base(message) { }
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path) { Path = path; }
        public string Path { get; }
        public string AbsolutePath => System.IO.Path.GetFullPath(Path);
        public string Name => System.IO.Path.GetFileName(Path);
        public bool Exists() => System.IO.File.Exists(Path) || Directory.Exists(Path);
        /// <summary>
        /// This creates any missing parents and always returns true, unlike Java's mkdir, which
        /// makes only the last folder and returns false when it exists or its parent is missing.
        /// </summary>
        public bool Mkdir() { Directory.CreateDirectory(Path); return true; }
        public bool Delete()
        {
            // Folders are never deleted here, where Java's delete also removes an empty directory.
            if (!System.IO.File.Exists(Path)) return false;
            System.IO.File.Delete(Path);
            return true;
        }
        public Task<File[]> ListFilesAsync()
            => Task.FromResult(Directory.Exists(Path) ? Array.ConvertAll(Directory.GetFileSystemEntries(Path), p => new File(p)) : new File[0]);
    }
}

namespace Java.Interop
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ExportAttribute : Attribute { }
}
