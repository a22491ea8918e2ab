using System;
using System.IO;

namespace Solverex.CoreEngine.Runtime;

/// <summary>
/// Redirects process console output into a host-provided handler.
/// </summary>
public sealed class ActiveConsoleCaptureService
{
	private System.Action<string> _handler;
	private TextWriter _originalOut;
	private TextWriter _originalError;

	/// <summary>
	/// Initializes the console capture service.
	/// </summary>
	/// <param name="handler">Receiver of the captured output.</param>
	public ActiveConsoleCaptureService(Action<string> handler)
	{
		_handler = handler;
	}

	/// <summary>
	/// Initializes the console capture service to store the captured output in a log.
	/// </summary>
	/// <param name="log">The log that keeps stdout and stderr text.</param>
	public ActiveConsoleCaptureService(ConsoleLogService log) : this(log.Append)
	{
	}

	/// <summary>
	/// Starts capturing stdout and stderr.
	/// </summary>
	public void StartCapture()
	{
		// Calling StartCapture twice would save the redirecting writers as originals, so
		// StopCapture would not restore the real console.
		_originalOut = Console.Out;
		_originalError = Console.Error;

		// Each stream gets its own writer, but both feed the same handler, so stdout and stderr
		// text interleave.
		Console.SetOut(new GeneralPurposeRedirectedTextWriter(_handler));
		Console.SetError(new GeneralPurposeRedirectedTextWriter(_handler));
	}

	/// <summary>
	/// Restores the original console writers.
	/// </summary>
	public void StopCapture()
	{
		// Before any StartCapture these are null and the console is left untouched.
		if (_originalOut != null)
		{
			Console.SetOut(_originalOut);
		}

		if (_originalError != null)
		{
			Console.SetError(_originalError);
		}
	}
}
