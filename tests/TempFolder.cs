using System;
using System.IO;
using Xunit;

// One test at a time: the config test points LocalApplicationData at a folder of its own.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalraTec.Tests
{
    /// <summary>
    /// A folder under the temp path that the test owns; it is deleted with everything in it.
    /// </summary>
    internal sealed class TempFolder : IDisposable
    {
        public TempFolder()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "jalratec-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        public string Path { get; }

        public string Write(string relativePath, string content)
        {
            string fullPath = System.IO.Path.Combine(Path, relativePath);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(fullPath));
            File.WriteAllText(fullPath, content);
            return fullPath;
        }

        public void Dispose()
        {
            if (Directory.Exists(Path))
            {
                Directory.Delete(Path, true);
            }
        }
    }
}
