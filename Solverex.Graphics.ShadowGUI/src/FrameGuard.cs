namespace Solverex.Graphics.ShadowGUI;

/// <summary>Rate-limited barrier against an exception escaping a native frame callback.</summary>
public sealed class FrameGuard
{
    /// <summary>
    /// Reports go out at failures 1, 600, 1200 and so on of one streak.
    /// </summary>
    public const int ReportInterval = 600; // ~10 s at 60 Hz

    private readonly Action<Exception, int> _report;

    public FrameGuard(Action<Exception, int> report) => _report = report ?? throw new ArgumentNullException(nameof(report));

    public int ConsecutiveFailures { get; private set; }
    public int TotalFailures { get; private set; }

    /// <summary>Runs one complete frame; false means the caller must skip final buffer promotion/presentation.</summary>
    public bool Run(Action frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        try
        {
            frame();
            // A success resets the streak, so the next failure is reported immediately.
            ConsecutiveFailures = 0;
            return true;
        }
        catch (Exception failure)
        {
            ConsecutiveFailures++;
            TotalFailures++;
            // Report the first failure and then every ReportInterval while the streak persists.
            if (ConsecutiveFailures == 1 || ConsecutiveFailures % ReportInterval == 0)
            {
                // A throwing reporter must not escape into the native frame callback, so its
                // exception goes only to stderr.
                try { _report(failure, ConsecutiveFailures); }
                catch (Exception reporterFailure) { Console.Error.WriteLine("A frame-failure report threw: " + reporterFailure); }
            }
            return false;
        }
    }
}
