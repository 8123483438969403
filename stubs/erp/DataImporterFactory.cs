// Stand-in for the ERP library's data importers. Type "csv" reads delimited text (UTF-8, quotes with
// "" escapes); config holds space-separated settings like "Delimiter=; Header=true" (values are
// unescaped, so "Delimiter=\t" is a tab). Defaults: Delimiter ";", Header true; without a header the
// fields are named Field1, Field2, …
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MelnoTec.ERP.Connection;

namespace MelnoTec.ERP.Util.DataImport
{
	public interface IDataImporter : IDisposable
	{
		void SetStream(Stream stream, bool x);

		void GetData(object x, out string[][] data, out DataImportField[] fields, out string error);
	}

	public static class DataImporterFactory
	{
		/// <summary>
		/// Throws NotSupportedException for a type other than "csv".
		/// </summary>
		public static IDataImporter GetImporterForType(string type, string config)
		{
			if (!string.Equals(type, "csv", StringComparison.OrdinalIgnoreCase))
			{
				throw new NotSupportedException("Unknown data import type '" + type + "'.");
			}

			var settings = (config ?? "").Split(new[] { ' ', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(s => s.Split(new[] { '=' }, 2))
				.ToDictionary(p => p[0], p => p.Length > 1 ? Regex.Unescape(p[1]) : "", StringComparer.OrdinalIgnoreCase);
			return new CsvImporter(
				settings.TryGetValue("Delimiter", out string delimiter) && delimiter.Length > 0 ? delimiter[0] : ';',
				!settings.TryGetValue("Header", out string header) || bool.Parse(header));
		}

		private sealed class CsvImporter : IDataImporter
		{
			private readonly char delimiter;
			private readonly bool header;
			private Stream stream;

			public CsvImporter(char delimiter, bool header)
			{
				this.delimiter = delimiter;
				this.header = header;
			}

			public void SetStream(Stream stream, bool x)
			{
				this.stream = stream;
			}

			/// <summary>
			/// Sets error when the file is empty or a row's field count differs from the first row's.
			/// </summary>
			public void GetData(object x, out string[][] data, out DataImportField[] fields, out string error)
			{
				List<string[]> rows = Parse(new StreamReader(stream, Encoding.UTF8).ReadToEnd());
				data = null;
				fields = null;
				error = null;
				if (rows.Count == 0)
				{
					error = "The file holds no data.";
					return;
				}

				int count = rows[0].Length;
				int bad = rows.FindIndex(r => r.Length != count);
				if (bad >= 0)
				{
					error = string.Format("Row {0} has {1} fields, the first row has {2}.", bad + 1, rows[bad].Length, count);
					return;
				}

				fields = (header ? rows[0] : Enumerable.Range(1, count).Select(i => "Field" + i)).Select(n => new DataImportField(n)).ToArray();
				data = rows.Skip(header ? 1 : 0).ToArray();
			}

			/// <summary>
			/// Splits text into rows of fields; empty lines are skipped.
			/// </summary>
			private List<string[]> Parse(string text)
			{
				var rows = new List<string[]>();
				var row = new List<string>();
				var field = new StringBuilder();
				bool quoted = false;
				for (int i = 0; i <= text.Length; i++)
				{
					char c = i < text.Length ? text[i] : '\n';
					if (quoted)
					{
						if (c == '"' && i + 1 < text.Length && text[i + 1] == '"')
						{
							field.Append(c);
							i++;
						}
						else if (c == '"')
						{
							quoted = false;
						}
						else
						{
							field.Append(c);
						}
					}
					else if (c == '"')
					{
						quoted = true;
					}
					else if (c == delimiter)
					{
						row.Add(field.ToString());
						field.Clear();
					}
					else if (c == '\n')
					{
						if (row.Count > 0 || field.Length > 0)
						{
							row.Add(field.ToString());
							rows.Add(row.ToArray());
						}

						row.Clear();
						field.Clear();
					}
					else if (c != '\r')
					{
						field.Append(c);
					}
				}

				return rows;
			}

			public void Dispose()
			{
			}
		}
	}
}
