// EncryptTool: a small build-time tool for the plain stand-in data in stubs/data.
// It writes the ".enc" files that EncryptedCsvReader decrypts: BlowFish (BouncyCastle's
// BlowfishEngine) in ECB over the whole file, with the NonStandard convention of BlowFish.cs
// (each 4-byte half of a block is byte-reversed before and after the engine), the key being the
// ASCII bytes given. The reader stops a 4096-byte chunk at a 0 byte, so the plain text is padded
// with zero bytes to a multiple of 8; it splits lines at LF only, so CR bytes are dropped.
//
// Usage: mono EncryptTool.exe KEY PLAINFILE ENCFILE
using System;
using System.IO;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace EncryptTool
{
    public static class Program
    {
        private const int BLOCK_SIZE = 8;

        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Usage: EncryptTool.exe KEY PLAINFILE ENCFILE");
                return 2;
            }

            byte[] plain = File.ReadAllBytes(args[1]).Where(b => b != 13).ToArray();
            if (plain.Contains((byte)0))
            {
                Console.Error.WriteLine("EncryptTool: {0} holds a 0 byte, which the reader takes as the end of the data", args[1]);
                return 1;
            }

            File.WriteAllBytes(args[2], Encrypt(plain, args[0]));
            return 0;
        }

        /// <summary>
        /// The plain bytes zero-padded to whole blocks and encrypted with the ASCII key (the tests
        /// encrypt their data with it too).
        /// </summary>
        public static byte[] Encrypt(byte[] plain, string key)
        {
            byte[] data = new byte[(plain.Length + BLOCK_SIZE - 1) / BLOCK_SIZE * BLOCK_SIZE];
            Array.Copy(plain, data, plain.Length);

            var engine = new BlowfishEngine();
            engine.Init(true, new KeyParameter(Encoding.ASCII.GetBytes(key)));
            for (int offset = 0; offset < data.Length; offset += BLOCK_SIZE)
            {
                SwapHalves(data, offset);
                engine.ProcessBlock(data, offset, data, offset);
                SwapHalves(data, offset);
            }
            return data;
        }

        private static void SwapHalves(byte[] block, int offset)
        {
            Array.Reverse(block, offset, 4);
            Array.Reverse(block, offset + 4, 4);
        }
    }
}
