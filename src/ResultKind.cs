/// <summary>
/// Kind of a result record (ErrorResult).
/// </summary>
public enum ResultKind
{
	Success,
	Error,
	Warning,
	Failure,
	Fail,
	Try,
	Delete,
	Dms,
	System,
	FatalPause,
	InformationMessage,
	WarningMessage,
	ErrorMessage
}
