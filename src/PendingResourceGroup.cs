/// <summary>
/// Pairs an archive item handle with resource import entity collections through plain accessors;
/// ResXEntityImporter filters its input to ResourceGroup, so items of this type get no result
/// there.
/// </summary>
internal sealed class PendingResourceGroup : ImportItem2, IDocumentHandleProvider {
	private ArchiveItemBase key;

	private MelnoTec.ERP.Util.ResXImportEntityCollection[] entityCollections;

	public PendingResourceGroup()
	{
	}

	public ArchiveItemBase GetHandle()
	{
		return key;
	}

	public void SetKey(ArchiveItemBase value)
	{
		key = value;
	}

	public MelnoTec.ERP.Util.ResXImportEntityCollection[] GetEntityCollections()
	{
		return entityCollections;
	}

	public void SetEntityCollections(MelnoTec.ERP.Util.ResXImportEntityCollection[] value)
	{
		entityCollections = value;
	}
}
