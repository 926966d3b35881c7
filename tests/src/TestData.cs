/*
 * Creates a uniquely named folder under the system temp path, lets tests write plain or encrypted
 * files into it, and deletes the whole tree on Dispose.
 */
using System;
using System.IO;
using System.Text;

namespace Tests
{
    /// <summary>
    /// A temporary folder for a test's files, removed on Dispose.
    /// </summary>
    public sealed class TempDir : IDisposable
    {
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "grouper-tests-" + Guid.NewGuid().ToString("N"));

        public TempDir() { Directory.CreateDirectory(Path); }

        public string Write(string relativePath, string text)
        {
            var file = System.IO.Path.Combine(Path, relativePath);
            // Creates any missing parent folders, so relativePath may contain subfolders.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
            return file;
        }

        public string WriteEncrypted(string relativePath, string text, string key)
        {
            // Writing empty text first reuses Write's path combining and folder creation; the
            // encrypted bytes then overwrite the file.
            var file = Write(relativePath, "");
            File.WriteAllBytes(file, EncryptTool.Program.Encrypt(Encoding.ASCII.GetBytes(text), key));
            return file;
        }

        public void Dispose()
        {
            // An IOException is swallowed so cleanup can't fail a test; other exceptions still
            // propagate.
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }
}
