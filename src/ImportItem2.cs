/// <summary>
/// An item to import; its handle identifies the archived source item.
/// </summary>
public interface ImportItem2
{
	ArchiveItemBase GetHandle();
}
