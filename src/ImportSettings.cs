/// <summary>
/// Holds three optional path strings with plain getters and setters and no validation;
/// MailFileImporter passes one through each processor's base constructor, and Filter hands it on to
/// the package job.
/// </summary>
internal sealed class ImportSettings
{
    private string _sourcePath;
    private string _targetPath;
    private string _archivePath;

    public ImportSettings()
    {
    }

    public string GetSourcePath()
    {
        return _sourcePath;
    }
    public void SetSourcePath(string value)
    {
        _sourcePath = value;
    }

    public string GetTargetPath()
    {
        return _targetPath;
    }
    public void SetTargetPath(string value)
    {
        _targetPath = value;
    }

    public string GetArchivePath()
    {
        return _archivePath;
    }
    public void SetArchivePath(string value)
    {
        _archivePath = value;
    }
}
