/*
 * Handle provider describing a failure by error code, message and exception.
 */
using System;

internal interface IFailureInfo : IDocumentHandleProvider
{
	int GetErrorCode();

	string GetErrorMessage();

	Exception GetException();
}
