/*
 * Disposable reader with explicit Open and Close plus queries for emptiness, progress and open
 * state.
 */
using System;

public interface IImportReader : IDisposable
{
	void Open();

	void Close();

	bool IsEmpty();

	bool HasNext();

	bool CanRead();

	bool IsOpen();

	bool IsFinished();
}
