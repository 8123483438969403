// Stand-in for the ResX import file of the ERP library: a plain XML file of transactions, each with
// its entities and their fields, which ERPServerRESTConnection.ImportEntities reads back:
// <ResXImport><Transaction Id="…" Data="…"><Entity Type="…"><Field Name="…">text</Field>
// <Field Name="…" Encoding="base64">…</Field></Entity></Transaction></ResXImport>
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace MelnoTec.Common.ResXImport
{
	public class ResXImportFile : IDisposable
	{
		private XElement root = new XElement("ResXImport");

		public ResXImportFile()
		{
		}

		/// <summary>
		/// Adds one transaction; byte[] field values are written as Base64, others as text.
		/// </summary>
		public void AddEntities(string transferId, ResXImportEntity[] entities, object data)
		{
			root.Add(new XElement("Transaction",
				new XAttribute("Id", transferId),
				new XAttribute("Data", Convert.ToString(data, CultureInfo.InvariantCulture)),
				entities.Select(e => new XElement("Entity",
					new XAttribute("Type", e.Type),
					e.Fields.Select(f => f.Value is byte[] bytes
						? new XElement("Field", new XAttribute("Name", f.Key), new XAttribute("Encoding", "base64"), Convert.ToBase64String(bytes))
						: new XElement("Field", new XAttribute("Name", f.Key), Convert.ToString(f.Value, CultureInfo.InvariantCulture)))))));
		}

		public void SaveTo(string path)
		{
			new XDocument(root).Save(path);
		}

		public void Dispose()
		{
			root = null;
		}
	}
}
