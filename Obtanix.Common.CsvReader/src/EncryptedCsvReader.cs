/*
 * Reads lines from an encrypted CSV file or stream by decrypting it in 4096-byte chunks and
 * splitting the decrypted bytes on line feeds. Because GetFileFields and the other field methods
 * call the overridden line methods, they then split the decrypted lines with no change. The file
 * and StreamReader overrides all pass their data to the two stream methods. Each decrypted byte
 * becomes one char.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Obtanix.Common.CsvReader
{
    public class EncryptedCsvReader : CsvReader
    {
        private const int CSV_BUFF_SIZE = 4096;
        private readonly BlowFish _blowFish;

        public EncryptedCsvReader(string key)
        {
            // The key string is turned into ASCII bytes, and this one cipher object is used for
            // every read on the instance.
            _blowFish = new BlowFish(Encoding.ASCII.GetBytes(key)) { NonStandard = true };
        }

        public override IEnumerable<string> GetFileLinesAtIndex(string filePath, IEnumerable<int> sortedIndex)
        {
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                foreach (var line in GetStreamLinesAtIndex(fs, sortedIndex))
                {
                    yield return line;
                }
            }
        }

        /// <summary>
        /// Counts lines by decrypting and reading the whole file through GetFileLines.
        /// </summary>
        public override int GetFileLineCount(string filePath)
        {
            return GetFileLines(filePath).Count();
        }

        public override IEnumerable<string> GetFileLines(string filePath, int skip = 0)
        {
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                foreach (var line in GetStreamLines(fs, skip))
                {
                    yield return line;
                }
            }
        }

        public override IEnumerable<string> GetStreamReaderLines(StreamReader sr, int skip = 0)
        {
            // Reads the reader's underlying stream directly, so the reader's own text decoding is
            // not used.
            return GetStreamLines(sr.BaseStream, skip);
        }

        public override IEnumerable<string> GetStreamLines(Stream stream, int skip = 0)
        {
            var buff = new byte[CSV_BUFF_SIZE];
            var currentLine = new StringBuilder(512);

            int readbytes;
            while ((readbytes = stream.Read(buff, 0, CSV_BUFF_SIZE)) > 0)
            {
                // buff is replaced by the decrypted array, and only its first readbytes bytes are
                // scanned.
                buff = _blowFish.Decrypt_ECB(buff);
                
                for (var i = 0; i < readbytes; i++)
                {
                    // A zero byte stops the scan of this chunk only; the next chunk is still read.
                    if (buff[i] == 0)
                    {
                        break;
                    }

                    // Byte 10 is a line feed, which ends a line and is dropped; a carriage return
                    // before it stays in the line.
                    if (buff[i] == 10)
                    {
                        if (skip == 0)
                        {
                            yield return currentLine.ToString();
                            currentLine.Clear();
                        }
                        else
                        {
                            skip--;
                            currentLine.Clear();
                        }
                    }
                    else
                    {
                        currentLine.Append((char)buff[i]);
                    }
                }
            }

            // A last line with no line feed is yielded only if it has text and all skipping is
            // done.
            if (currentLine.Length > 0 && skip == 0)
            {
                yield return currentLine.ToString();
            }
        }

        public override IEnumerable<string> GetStreamLinesAtIndex(Stream stream, IEnumerable<int> sortedIndex)
        {
            var buff = new byte[CSV_BUFF_SIZE];
            var currentLine = new StringBuilder(512);
            // The indexes are zero-based line numbers in ascending order; an index below the
            // current line is never matched.
            var requestedLines = sortedIndex.GetEnumerator();
            if (!requestedLines.MoveNext())
            {
                yield break;
            }

            var line = 0;

            int readbytes;
            while ((readbytes = stream.Read(buff, 0, CSV_BUFF_SIZE)) > 0)
            {
                buff = _blowFish.Decrypt_ECB(buff);

                for (var i = 0; i < readbytes; i++)
                {
                    if (buff[i] == 0)
                    {
                        break;
                    }

                    if (buff[i] == 10)
                    {
                        if (requestedLines.Current == line)
                        {
                            yield return currentLine.ToString();
                            if (!requestedLines.MoveNext())
                            {
                                yield break;
                            }
                        }

                        line++;

                        currentLine.Clear();
                    }
                    else
                    {
                        currentLine.Append((char)buff[i]);
                    }
                }
            }

            // At the end of the data, an unended last line is returned if it is the pending index;
            // otherwise null is yielded for the pending index and for each index after it.
            if (currentLine.Length > 0 && requestedLines.Current == line)
            {
                yield return currentLine.ToString();
            }
            else
            {
                do
                {
                    yield return null;
                }
                while (requestedLines.MoveNext());
            }

        }
    }
}
