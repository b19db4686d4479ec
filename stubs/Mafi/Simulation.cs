// Stand-in for the host game's assemblies: only what the mod and the example host call, written from those callers.
namespace Mafi.Core.Simulation;

public interface ICalendar {
    IEvent NewMonth { get; }
}

public interface ISimLoopEvents {
    IEvent UpdateAfterCmdProc { get; }
}

public sealed class Calendar : ICalendar {
    private readonly Event m_newMonth = new Event();

    public IEvent NewMonth => m_newMonth;

    public void StartNewMonth() => m_newMonth.Invoke();
}

public sealed class SimLoopEvents : ISimLoopEvents {
    private readonly Event m_updateAfterCmdProc = new Event();

    public IEvent UpdateAfterCmdProc => m_updateAfterCmdProc;

    /// <summary>
    /// Ends one simulation step, after the commands of that step were processed.
    /// </summary>
    public void EndUpdate() => m_updateAfterCmdProc.Invoke();
}
