// Stand-in for the ERP library's XML import filter, read with XmlSerializer:
// <XmlImportRoot><Entities><Entity Type="Order" XPath="//Order">
//   <Field Name="Number" XPath="@no"/><Field Name="Scan" XPath="scan/@file" File="true"/>
// </Entity></Entities></XmlImportRoot>
// Entity XPaths select nodes of the document; field XPaths are evaluated at each selected node.
using System.Xml.Serialization;

namespace MelnoTec.ERP.Util.XmlImporter
{
	public class XmlImportRoot
	{
		[XmlArrayItem("Entity", typeof(XmlImportEntity))]
		public object[] Entities { get; set; }
	}

	public class XmlImportEntity
	{
		[XmlAttribute]
		public string Type { get; set; }

		[XmlAttribute]
		public string XPath { get; set; }

		[XmlElement("Field")]
		public XmlImportField[] Fields { get; set; }
	}

	/// <summary>
	/// File="true": the value is a path, relative to the XML file, of a file the entity references.
	/// </summary>
	public class XmlImportField
	{
		[XmlAttribute]
		public string Name { get; set; }

		[XmlAttribute]
		public string XPath { get; set; }

		[XmlAttribute]
		public bool File { get; set; }
	}
}
