using System;
using System.IO;
using System.Text;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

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
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
            return file;
        }

        public string WriteEncrypted(string relativePath, string text, string key)
        {
            var file = Write(relativePath, "");
            File.WriteAllBytes(file, Encrypt(Encoding.ASCII.GetBytes(text), key));
            return file;
        }

        /// <summary>
        /// BlowFish ECB with little-endian 4-byte halves, zero-padded to whole blocks: the
        /// convention the encrypted reader decrypts.
        /// </summary>
        public static byte[] Encrypt(byte[] plain, string key)
        {
            var data = new byte[(plain.Length + 7) / 8 * 8];
            Array.Copy(plain, data, plain.Length);
            var engine = new BlowfishEngine();
            engine.Init(true, new KeyParameter(Encoding.ASCII.GetBytes(key)));
            for (var offset = 0; offset < data.Length; offset += 8)
            {
                Array.Reverse(data, offset, 4);
                Array.Reverse(data, offset + 4, 4);
                engine.ProcessBlock(data, offset, data, offset);
                Array.Reverse(data, offset, 4);
                Array.Reverse(data, offset + 4, 4);
            }
            return data;
        }

        public void Dispose()
        {
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }
}
