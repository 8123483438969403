/// <summary>
/// Parameterless factory delegate that returns an IImportReader.
/// </summary>
public delegate IImportReader ReaderFactory();
