/*
 * Two report modes: Benign is 0 and MissionCritical is 1.
 */
namespace Solverex.CoreEngine.Runtime;

public enum FailureReportMode
{
    Benign,
    MissionCritical,
}
