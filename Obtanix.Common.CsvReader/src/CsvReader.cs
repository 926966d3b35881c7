using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Obtanix.Common.CsvReader
{
	/// <summary>
	/// Implements a simple CSV file reader, iterator and splitter.
	/// 
	/// Example usage:
    /// <code>
    ///		IEnumerable&lt;IList&lt;string>> e = new CsvReader().GetFileFields(inputFileName);
    ///
	///		foreach(var fields1 in e) {
	///		    foreach(var f in fields1) {
	///		  	    Console.Write('[');
	///			    Console.Write(f);
	///			    Console.Write("] ");
	///			    
	///		    }
	///		    Console.WriteLine();
	///		}
    /// </code>
	/// </summary>
	public class CsvReader : ICsvReader
	{
		public char FieldSeparatorCharacter = ',';
		public char QuoteCharacter = '\"';
		public bool StripQuotes = true;


		#region Namespace Specific Methods

		/// <summary>
		/// Reads a file and returns all the fields it contains, skipping the first N lines.
		/// </summary>
		/// <param name="filePath"></param>
		/// <param name="skip">Ignore the first N lines</param>
		/// <returns></returns>
		public virtual IEnumerable<IList<string>> GetFileFields(string filePath, int skip = 0)
		{
			// Each physical line becomes one record, so a quoted field holding a line break is not
			// joined across lines.
			foreach (var line in GetFileLines(filePath, skip))
			{
				yield return SplitText(line, FieldSeparatorCharacter, QuoteCharacter, StripQuotes);
			}
		}

		/// <summary>
		/// Returns all fields in all lines contained in the stream, skipping the first N lines.
		/// </summary>
		/// <param name="stream"></param>
		/// <param name="skip"></param>
		/// <returns></returns>
		public virtual IEnumerable<IList<string>> GetStreamFields(Stream stream, int skip = 0)
		{
			foreach (var line in GetStreamLines(stream, skip))
			{
				yield return SplitText(line, FieldSeparatorCharacter, QuoteCharacter, StripQuotes);
			}
		}

		/// <summary>
		/// Returns all lines in the requested file, ignoring the first N lines.
		/// </summary>
		/// <param name="filePath"></param>
		/// <param name="skip"></param>
		/// <returns></returns>
		public virtual IEnumerable<string> GetFileLines(string filePath, int skip = 0)
		{
			using (var sr = new StreamReader(filePath))
			{
				foreach (var line in GetStreamReaderLines(sr, skip))
				{
					yield return line;
				}
			}
		}

		/// <summary>
		/// Returns all lines contained in the provided file stream,ignoring the first N lines.
		/// </summary>
		/// <param name="stream"></param>
		/// <param name="skip"></param>
		/// <returns></returns>
		public virtual IEnumerable<string> GetStreamLines(Stream stream, int skip = 0)
		{
			// Disposing the StreamReader also disposes the caller's stream when enumeration ends
			// or is abandoned.
			using (var sr = new StreamReader(stream))
			{
				foreach (var line in GetStreamReaderLines(sr, skip))
				{
					yield return line;
				}
			}
		}

		/// <summary>
		/// Returns all lines derived from the provided StreamReader object, ignoring the first N lines.
		/// </summary>
		/// <param name="sr"></param>
		/// <param name="skip"></param>
		/// <returns></returns>
		public virtual IEnumerable<string> GetStreamReaderLines(StreamReader sr, int skip = 0)
		{
			// Pre-decrement: a skip of zero or less reads nothing, and a skip of 3 discards three
			// lines. Running out of input early leaves nothing for the loop below.
			while (--skip >= 0)
			{
				if (sr.ReadLine() == null)
				{
					break;
				}
			}

			string currentLine;
			while ((currentLine = sr.ReadLine()) != null)
			{
				yield return currentLine;
			}
		}

		/// <summary>
		/// Returns all file fields starting from the requested index. USEFUL IF YOU NEED RANDOM ACCESS TO THE DATA FIELDS.
		/// The requested indexes must be sorted.
		/// </summary>
		/// <param name="filePath"></param>
		/// <param name="sortedIndexes"></param>
		/// <returns></returns>
		public virtual IEnumerable<IList<string>> GetFileFieldsAtIndex(string filePath, IEnumerable<int> sortedIndexes)
		{
			foreach (var line in GetFileLinesAtIndex(filePath, sortedIndexes))
			{
				yield return SplitText(line, FieldSeparatorCharacter, QuoteCharacter, StripQuotes);
			}
		}


		/// <summary>
		/// Returns all the stream fields starting from the requested index. USEFUL IF YOU NEED RANDOM ACCESS TO THE DATA FIELDS.
		/// The requested indexes must be sorted.
		/// </summary>
		/// <param name="stream"></param>
		/// <param name="sortedIndexes"></param>
		/// <returns></returns>
		public virtual IEnumerable<IList<string>> GetStreamFieldsAtIndex(Stream stream, IEnumerable<int> sortedIndexes)
		{
			foreach (var line in GetStreamLinesAtIndex(stream, sortedIndexes))
			{
				yield return SplitText(line, FieldSeparatorCharacter, QuoteCharacter, StripQuotes);
			}
		}

		/// <summary>
		/// Returns all lines starting from the requested indexes. USEFUL IF YOU NEED RANDOM ACCESS TO THE DATA FIELDS.
		/// The requested indexes must be sorted.
		/// </summary>
		/// <param name="filePath"></param>
		/// <param name="sortedIndex"></param>
		/// <returns></returns>
		public virtual IEnumerable<string> GetFileLinesAtIndex(string filePath, IEnumerable<int> sortedIndex)
		{
			using (var sr = new StreamReader(filePath))
			{
				foreach (var line in GetStreamReaderLinesAtIndex(sr, sortedIndex))
				{
					yield return line;
				}
			}
		}

		/// <summary>
		/// Returns all lines contained in the provided file stream starting from the requested indexes.
		/// </summary>
		/// <param name="stream"></param>
		/// <param name="sortedIndex"></param>
		/// <returns></returns>
		public virtual IEnumerable<string> GetStreamLinesAtIndex(Stream stream, IEnumerable<int> sortedIndex)
		{
			using (var sr = new StreamReader(stream))
			{
				foreach (var line in GetStreamReaderLinesAtIndex(sr, sortedIndex))
				{
					yield return line;
				}
			}
		}

		/// <summary>
		/// Returns all lines derived from the provided StreamReader object starting from the requested indexes.
		/// </summary>
		/// <param name="sr"></param>
		/// <param name="sortedIndex"></param>
		/// <returns></returns>
		public virtual IEnumerable<string> GetStreamReaderLinesAtIndex(StreamReader sr, IEnumerable<int> sortedIndex)
		{
			var position = 0;

			foreach (var index in sortedIndex)
			{
				while (position < index)
				{
					if (sr.ReadLine() == null)
					{
						// At end of input the ReadLine below returns null, so each remaining index
						// yields null instead of ending the sequence.
						break;
					}

					position++;
				}

				yield return sr.ReadLine();
				position++;
			}
		}

		/// <summary>
		/// Returns total number of lines in the provided file.
		/// </summary>
		/// <param name="filePath"></param>
		/// <returns></returns>
		public virtual int GetFileLineCount(string filePath)
		{
			// Counts every raw line, with no header skipping.
			return File.ReadLines(filePath).Count();
		}
		#endregion

		/// <summary>
		/// A static string splitting method that takes CSV-line escaping into account.
		/// </summary>
		/// <param name="line">Text to split</param>
		/// <param name="fieldSeparatorCharacter">CSV field separator char</param>
		/// <param name="quoteCharacter">CSV quote character</param>
		/// <param name="stripQuotes">Whether to strip quotes from the results</param>
		/// <returns>Fields contained in the provided text</returns>
		public static List<string> SplitText(string line, char fieldSeparatorCharacter = ',', char quoteCharacter = '\"', bool stripQuotes = true)
		{
			// Null input gives an empty list, unlike an empty string.
			if (line == null)
			{
				return Enumerable.Empty<string>().ToList();
			}

			var fields = new List<string>();
			var fieldBuffer = new StringBuilder();
			// An odd quote count means the scanner is inside quotes, so a separator is kept as
			// text; the count restarts at zero for each field.
			var quotes = 0;

			foreach (var currentChar in line)
			{
				if (currentChar == fieldSeparatorCharacter && quotes % 2 == 0)
				{
					fields.Add(fieldBuffer.ToString());
					fieldBuffer.Clear();

					quotes = 0;
					continue;
				}

				if (currentChar == quoteCharacter)
				{
					if (!stripQuotes)
					{
						fieldBuffer.Append(currentChar);
					}

					quotes++;

					//# NOTE: This leaves the quote that was escaped (CSV escaped character)
					if (quotes > 2)
					{
						quotes -= 2;
						fieldBuffer.Append(quoteCharacter);
					}
					continue;
				}

				fieldBuffer.Append(currentChar);
			}

			// The last field is always added, so "a," gives two fields and an empty line gives one
			// empty field.
			fields.Add(fieldBuffer.ToString());
			return fields;
		}
	}
}
