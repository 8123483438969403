/// <summary>
/// Carries an archive item handle and its resource import entity collections; ResXEntityImporter
/// tags every collection with this handle and reports one result per group.
/// </summary>
internal sealed class ResourceGroup : ImportItem2, IDocumentHandleProvider {
	private ArchiveItemBase key;

	private MelnoTec.ERP.Util.ResXImportEntityCollection[] entityCollections;

	public ResourceGroup()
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
