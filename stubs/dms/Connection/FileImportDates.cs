// Stand-in for the DMS server's client library: the dates a file is uploaded with.

using System;
using System.IO;

namespace MelnoTec.DMS.Connection
{
	public class FileImportDates
	{
		internal FileImportDates(DateTime created, string createdBy, DateTime? modified, string modifiedBy)
		{
			Created = created;
			CreatedBy = createdBy;
			Modified = modified;
			ModifiedBy = modifiedBy;
		}

		public DateTime Created { get; }

		public string CreatedBy { get; }

		public DateTime? Modified { get; }

		public string ModifiedBy { get; }
	}

	public static class FileImportDatesExtensions
	{
		/// <summary>
		/// The file's creation and last write time; the file system names no user, so both users are
		/// null. Null for no file.
		/// </summary>
		public static FileImportDates GetFileImportDates(this FileInfo info)
		{
			return info == null ? null : new FileImportDates(info.CreationTime, null, info.LastWriteTime, null);
		}
	}
}
