using System;
using System.IO;

namespace PritaTia.Tests
{
    /// <summary>A fresh folder under the temp path, removed on dispose; no test touches the user's folders.</summary>
    public class TempDir : IDisposable
    {
        public readonly string Dir = Directory.CreateDirectory(
            Path.Combine(Path.GetTempPath(), "pritatia-tests-" + Guid.NewGuid().ToString("N"))).FullName;

        public string In(string name)
        {
            return Path.Combine(Dir, name);
        }

        public void Dispose()
        {
            try { Directory.Delete(Dir, true); } catch (Exception) { }
        }
    }
}
