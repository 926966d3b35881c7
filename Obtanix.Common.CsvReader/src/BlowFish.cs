using System;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace Obtanix.Common.CsvReader
{
    /// <summary>
    /// BlowFish decryption in ECB mode over BouncyCastle's Blowfish engine.
    /// </summary>
    public class BlowFish
    {
        private const int BLOCK_SIZE = 8;
        private readonly BlowfishEngine _engine = new BlowfishEngine();

        /// <summary>
        /// When set, each 4-byte half of a block is taken in little-endian byte order.
        /// </summary>
        public bool NonStandard { get; set; }

        public BlowFish(byte[] key)
        {
            _engine.Init(false, new KeyParameter(key));
        }

        /// <summary>
        /// Decrypts the buffer in place, 8 bytes at a time; a trailing part shorter than a block is left as it is.
        /// </summary>
        public byte[] Decrypt_ECB(byte[] result)
        {
            for (var offset = 0; offset + BLOCK_SIZE <= result.Length; offset += BLOCK_SIZE)
            {
                if (NonStandard) SwapHalves(result, offset);
                _engine.ProcessBlock(result, offset, result, offset);
                if (NonStandard) SwapHalves(result, offset);
            }
            return result;
        }

        private static void SwapHalves(byte[] block, int offset)
        {
            Array.Reverse(block, offset, 4);
            Array.Reverse(block, offset + 4, 4);
        }
    }
}
