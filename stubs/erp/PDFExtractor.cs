// Stand-in for the ERP library's scan extractor (no package analyses scans): one ScanImportInfo per
// PDF file (any other file can't be read as a PDF and throws) and one entity of type "Scan"
// (FileName, Content) per info, for the owner's view action.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MelnoTec.Common;
using MelnoTec.Common.ResXImport;
using MelnoTec.ERP.Connection;
using MelnoTec.ERP.Util.ScanImporter;

namespace MelnoTec.ERP.Util
{
	public interface IPDFExtractor
	{
		ERPViewAction ViewAction { get; }

		ERPConnection ERPConnection { get; }

		IProgressStatus ProgressStatus { get; }

		void SetWaitMessage(string value);

		void SetWaitSubMessage(string value);
	}

	public class PDFExtractor
	{
		private readonly IPDFExtractor owner;

		public PDFExtractor(IPDFExtractor owner)
		{
			this.owner = owner;
		}

		/// <summary>
		/// One info when the file starts with %PDF; any other file throws InvalidDataException.
		/// </summary>
		public List<ScanImportInfo> GetScanImportInfos(string path)
		{
			var infos = new List<ScanImportInfo>();
			byte[] head = new byte[4];
			using (Stream stream = Open(path))
			{
				if (stream.Read(head, 0, 4) != 4 || Encoding.ASCII.GetString(head) != "%PDF")
				{
					throw new InvalidDataException("The file is not a PDF: " + path);
				}

				infos.Add(new ScanImportInfo(path));
			}

			return infos;
		}

		public ResXImportEntityCollection GetScanImportEntities(string path, List<ScanImportInfo> infos)
		{
			ERPViewAction action = owner.ViewAction ?? throw new InvalidOperationException("The ERP has no picture grid action for scans.");
			var collection = new ResXImportEntityCollection(action.ActionName);
			foreach (ScanImportInfo info in infos)
			{
				owner.SetWaitSubMessage(info.File);
				var entity = new ResXImportEntity("Scan");
				entity.Fields["FileName"] = Path.GetFileName(info.File);
				using (Stream stream = Open(info.File))
				using (var content = new MemoryStream())
				{
					stream.CopyTo(content);
					entity.Fields["Content"] = content.ToArray();
				}

				collection.Entities.Add(entity);
			}

			return collection;
		}

		/// <summary>
		/// Reads with read/write sharing; a file held by another process raises FileLockedException.
		/// </summary>
		private static Stream Open(string path)
		{
			return FileLock.Open(path, FileAccess.Read, FileShare.ReadWrite);
		}
	}
}
