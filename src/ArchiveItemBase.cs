/// <summary>
/// Handle of an archived source item (file, mail); subclasses carry what identifies it.
/// </summary>
public class ArchiveItemBase
{
	public ArchiveItemBase()
	{
	}
}
