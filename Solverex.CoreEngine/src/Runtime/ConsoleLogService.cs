using System;
using System.Text;

namespace Solverex.CoreEngine.Runtime;

/// <summary>
/// Stores process stdout and stderr output if console redirection is enabled.
/// This is useful for sandboxing, e.g. inside DiOS the user cares about Diflow logs,
/// not arbitrary native stdout/stderr messages. Mixing both without appropriate
/// import handlers would be problematic.
/// </summary>
public class ConsoleLogService
{
	private readonly StringBuilder _buffer = new StringBuilder();
	private readonly object _lock = new object();

	/// <summary>
	/// Raised every time new text is appended to the log.
	/// </summary>
	public event EventHandler<string> TextAppended;

	/// <summary>
	/// Gets a snapshot of the complete captured output.
	/// </summary>
	public string GetAllText()
	{
		lock (_lock)
		{
			return _buffer.ToString();
		}
	}

	/// <summary>
	/// Appends captured console text.
	/// </summary>
	/// <param name="text">Output chunk.</param>
	internal void Append(string text)
	{
		// A null chunk is dropped silently and raises no event.
		if (text == null)
		{
			return;
		}

		lock (_lock)
		{
			_buffer.Append(text);
		}

		// The event is raised outside the lock, so handlers may call GetAllText without
		// deadlocking; handlers run on the writing thread.
		TextAppended?.Invoke(this, text);
	}
}
