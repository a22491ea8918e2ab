namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// Carries completion obligations across shutdown preparation. Subscribers register durability tasks while
/// ShadowApplication.Suspending is being raised. Once the suspension is closed, late defer requests are rejected.
/// </summary>
public sealed class ApplicationSuspension
{
    private bool _closed;
    private readonly List<Task> _deferred = [];

    internal ApplicationSuspension()
    {
    }

    /// <summary>Registers a durability task that must complete before the runtime exits normally.</summary>
    public void Defer(Task work)
    {
        ArgumentNullException.ThrowIfNull(work);
        // The list handed out by Close is the same one, not a copy, so this check is what stops it
        // growing after the runtime has taken it to wait on.
        if (_closed) throw new InvalidOperationException("ApplicationSuspension.Defer is valid only while ShadowApplication.Suspending is being raised; hold on to the task and defer it from the subscriber itself.");
        _deferred.Add(work);
    }

    /// <summary>
    /// Returns the live list; from here on every Defer throws instead of adding work that might not
    /// be awaited.
    /// </summary>
    internal IReadOnlyList<Task> Close()
    {
        _closed = true;
        return _deferred;
    }
}
