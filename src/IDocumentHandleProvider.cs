/// <summary>
/// Anything that can hand out its ArchiveItemBase handle through GetHandle.
/// </summary>
internal interface IDocumentHandleProvider
{
	ArchiveItemBase GetHandle();
}
