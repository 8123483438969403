/*
 * Bundles one import unit: its source archive item, a jagged string array of rows, the field
 * definitions, the file-import configuration and an integer index. Each is exposed through an
 * unchecked getter and setter pair.
 */
using MelnoTec.ERP.Connection;
using MelnoTec.ERP.Util.DataImport;

internal sealed class ImportItem : ImportItem2, IDocumentHandleProvider
{
    private ArchiveItemBase source;
    private string[][] strRefDirs;
    private DataImportField[] dataImportFields;
    private ERPFileImportConfig erpFileImport;
    private int _version;

    public ImportItem()
    {
    }

    /// <summary>
    /// Returns whatever SetSource stored, which is null until then.
    /// </summary>
    public ArchiveItemBase GetHandle()
    {
        return source;
    }

    public void SetSource(ArchiveItemBase value)
    {
        source = value;
    }

    public string[][] GetRows()
    {
        return strRefDirs;
    }

    public void SetRows(string[][] value)
    {
        strRefDirs = value;
    }

    public DataImportField[] GetFields()
    {
        return dataImportFields;
    }

    public void SetFields(DataImportField[] value)
    {
        dataImportFields = value;
    }

    public ERPFileImportConfig GetConfig()
    {
        return erpFileImport;
    }

    public void SetConfig(ERPFileImportConfig value)
    {
        erpFileImport = value;
    }

    /// <summary>
    /// The index is kept in the field named _version, and it is 0 until SetIndex is called.
    /// </summary>
    public int GetIndex()
    {
        return _version;
    }

    public void SetIndex(int value)
    {
        _version = value;
    }
}
