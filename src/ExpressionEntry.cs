/*
 * Holds the four values an expression evaluation works with: the import job context, an archive
 * item handle, the evaluation variables and a label. Each is stored and returned through a plain
 * getter and setter, with no checks or defaults.
 */
using MelnoTec.Common.Expression;

internal sealed class ExpressionEntry : IEvaluationProvider, IDocumentHandleProvider {
	private IImportJob context;

	private ArchiveItemBase key;

	private EvaluationVars variables;

	private string label;

	public ExpressionEntry()
	{
	}

	public IImportJob GetContext()
	{
		return context;
	}

	public void SetContext(IImportJob value)
	{
		context = value;
	}

	public ArchiveItemBase GetHandle()
	{
		return key;
	}

	public void SetKey(ArchiveItemBase value)
	{
		key = value;
	}

	public EvaluationVars GetEvaluationVars()
	{
		return variables;
	}

	public void SetVariables(EvaluationVars value)
	{
		variables = value;
	}

	public string GetLabel()
	{
		return label;
	}

	public void SetLabel(string value)
	{
		label = value;
	}
}
