// Stand-in for the ERP library's XML extractor. It reads entities of an XML file, either written as
// <AnyRoot><Entity Type="Order"><Field Name="Number">4711</Field><Field Name="Scan" File="scans/4711.pdf"/></Entity>…</AnyRoot>
// or picked by an XmlImportRoot filter. A File field names a file relative to the XML file; it is
// opened through the file lock (its full path is the field value, or its content with addSessionFiles);
// an empty File value references nothing.
// Entities are grouped by type, one collection per type, for the given view action.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using MelnoTec.Common.ResXImport;
using MelnoTec.ERP.Connection;

namespace MelnoTec.ERP.Util.XmlImporter
{
	public class XmlExtractor
	{
		private readonly IFileLock fileLock;

		/// <summary>
		/// The stand-in needs neither the connection nor the view actions.
		/// </summary>
		public XmlExtractor(Func<ERPConnection> connection, ERPViewAction[] actions, IFileLock fileLock)
		{
			this.fileLock = fileLock;
		}

		public Dictionary<string, ResXImportEntityCollection> GetXmlImportEntities(string file, bool x, ERPViewAction action, out IEnumerable<ReferencedFileData> referencedFiles, bool addSessionFiles)
		{
			var entities = Load(file).Descendants("Entity").Select(e => ((string)e.Attribute("Type"),
				e.Elements("Field").Select(f => ((string)f.Attribute("Name"), (string)f.Attribute("File") ?? f.Value, f.Attribute("File") != null))));
			return Build(file, action, entities, addSessionFiles, out referencedFiles);
		}

		public Dictionary<string, ResXImportEntityCollection> GetXmlImportEntities(XmlImportRoot filter, string file, bool x, ERPViewAction action, out IEnumerable<ReferencedFileData> referencedFiles)
		{
			XDocument doc = Load(file);
			var entities = filter.Entities.OfType<XmlImportEntity>().SelectMany(e => doc.XPathSelectElements(e.XPath).Select(node => (e.Type,
				(e.Fields ?? new XmlImportField[0]).Select(f => (f.Name, Value(node.XPathEvaluate(f.XPath)), f.File)))));
			return Build(file, action, entities, false, out referencedFiles);
		}

		private XDocument Load(string file)
		{
			using (Stream stream = fileLock.OpenFile(file))
			{
				return XDocument.Load(stream);
			}
		}

		/// <summary>
		/// The text of an XPath result: the first node's value, or the string, number or boolean.
		/// </summary>
		private static string Value(object result)
		{
			if (result is IEnumerable nodes && !(result is string))
			{
				result = nodes.Cast<object>().FirstOrDefault();
			}

			return result is XElement e ? e.Value : result is XAttribute a ? a.Value : result is XText t ? t.Value : Convert.ToString(result, CultureInfo.InvariantCulture);
		}

		private Dictionary<string, ResXImportEntityCollection> Build(string file, ERPViewAction action,
			IEnumerable<(string Type, IEnumerable<(string Name, string Value, bool IsFile)> Fields)> entities,
			bool addFiles, out IEnumerable<ReferencedFileData> referencedFiles)
		{
			var result = new Dictionary<string, ResXImportEntityCollection>();
			var references = new List<string>();
			bool readError = false;
			string dir = Path.GetDirectoryName(Path.GetFullPath(file));
			foreach (var (type, fields) in entities)
			{
				var entity = new ResXImportEntity(type);
				foreach (var (name, value, isFile) in fields)
				{
					entity.Fields[name] = value;
					if (!isFile || string.IsNullOrEmpty(value))
					{
						continue;
					}

					string path = Path.GetFullPath(Path.Combine(dir, value));
					references.Add(path);
					entity.Fields[name] = path;
					try
					{
						using (Stream stream = fileLock.OpenFile(path))
						{
							if (addFiles)
							{
								var content = new MemoryStream();
								stream.CopyTo(content);
								entity.Fields[name] = content.ToArray();
							}
						}
					}
					catch (Exception)
					{
						readError = true;
					}
				}

				if (!result.TryGetValue(type, out ResXImportEntityCollection collection))
				{
					result[type] = collection = new ResXImportEntityCollection(action?.ActionName);
				}

				collection.Entities.Add(entity);
			}

			referencedFiles = new[] { new ReferencedFileData(file, references.Distinct().ToArray(), readError) };
			return result;
		}
	}
}
