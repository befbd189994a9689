/*
 * Moves one module between disabled and enabled by calling the supplied enable, disable and
 * recover callbacks, at most one per tick. Request stores the wanted state and bumps a version
 * counter. Pump is guarded against re-entrance and runs the callback that matches the current
 * state and that wish. Each outcome either settles the state, reverts so a later tick can retry,
 * or moves to Faulted, where the next pump runs recover.
 */
using System;

namespace Automatics
{
/// <summary>
/// The toggle contract of one module.
///
/// A transition that returned deferred is not a failure; it asks to be pumped again. Too many
/// deferrals, or an exception from a callback, put the module into the faulted state, from which
/// <c>recover</c> brings it back to disabled.
/// </summary>
internal sealed class ModuleTransitionMachine
{
    private readonly Func<TransitionOutcome> _disable;
    private readonly Func<TransitionOutcome> _enable;
    private readonly int _maxDeferrals;
    private readonly Func<TransitionOutcome> _recover;
    /// <summary>
    /// Null until the first transition, so any tick value passes CanTransition at first.
    /// </summary>
    private long? _lastTransitionTick;
    /// <summary>
    /// Exception text captured by Invoke and appended to the fault message; Invoke resets it before
    /// each callback, so an older exception is never attached.
    /// </summary>
    private string _pendingError;
    private bool _pumping;
    /// <summary>
    /// Bumped by every Request; transitions capture it before calling back, so CompleteRequest can
    /// tell whether the request they served is still the latest.
    /// </summary>
    private int _requestVersion;

    public ModuleTransitionMachine(
        string moduleName,
        Func<TransitionOutcome> enable,
        Func<TransitionOutcome> disable,
        Func<TransitionOutcome> recover,
        int maxDeferrals = 4
    )
    {
        if (string.IsNullOrEmpty(moduleName))
            throw new ArgumentException("A module name is required.", "moduleName");
        if (enable == null)
            throw new ArgumentNullException("enable");
        if (disable == null)
            throw new ArgumentNullException("disable");
        if (recover == null)
            throw new ArgumentNullException("recover");
        if (maxDeferrals < 0)
            throw new ArgumentOutOfRangeException("maxDeferrals", "The deferral limit cannot be negative.");

        ModuleName = moduleName;
        _enable = enable;
        _disable = disable;
        _recover = recover;
        _maxDeferrals = maxDeferrals;
        State = ModuleState.Disabled;
        // long.MinValue keeps the same-tick teardown check from matching an ordinary tick before
        // any teardown has happened.
        LastTeardownTick = long.MinValue;
    }

    public string ModuleName { get; }

    public ModuleState State { get; private set; }
    public bool? Desired { get; private set; }
    public int Deferrals { get; private set; }
    public long LastTeardownTick { get; private set; }
    public int EnableCalls { get; private set; }
    public int DisableCalls { get; private set; }
    public int RecoverCalls { get; private set; }
    public string LastFault { get; private set; }

    public void Request(bool enable)
    {
        // Nothing runs here; later Pump calls act on the request, and a second Request before then
        // replaces the first.
        Desired = enable;
        _requestVersion++;
    }

    /// <summary>
    /// Runs at most one transition and reports whether one was attempted.
    ///
    /// An exception that escapes a callback is caught here and counts as failure, with its
    /// description attached to the fault. Pumping again on the same tick is a no-op, and a
    /// re-entrant call while a pump is running returns false.
    /// </summary>
    public bool Pump(long tick)
    {
        if (_pumping)
            return false;
        _pumping = true;
        try
        {
            return PumpOnce(tick);
        }
        finally
        {
            _pumping = false;
        }
    }

    private bool PumpOnce(long tick)
    {
        if (Desired == null)
            return false;
        var enable = Desired.Value;

        switch (State)
        {
            case ModuleState.Faulted:
                // Recovery is attempted whichever way Desired points; on success the machine rests
                // in Disabled, and a pending enable follows on a later tick.
                return CanTransition(tick) && PumpRecover(tick, enable);

            case ModuleState.Disabled:
                if (!enable)
                {
                    // Already in the requested state: the request is dropped, deferrals are
                    // cleared, and false reports that no callback ran.
                    Desired = null;
                    Deferrals = 0;
                    return false;
                }
                if (LastTeardownTick == tick)
                    return false;
                return CanTransition(tick) && PumpEnable(tick);

            case ModuleState.Enabled:
                if (enable)
                {
                    Desired = null;
                    Deferrals = 0;
                    return false;
                }
                return CanTransition(tick) && PumpDisable(tick);

            default:
                return false;
        }
    }

    private bool CanTransition(long tick)
    {
        return _lastTransitionTick != tick;
    }

    private bool PumpEnable(long tick)
    {
        var servedVersion = _requestVersion;
        _lastTransitionTick = tick;
        State = ModuleState.Enabling;
        EnableCalls++;

        switch (Invoke(_enable))
        {
            case TransitionOutcome.Succeeded:
                State = ModuleState.Enabled;
                Deferrals = 0;
                CompleteRequest(servedVersion);
                break;

            case TransitionOutcome.Deferred:
                // A deferral rolls back to Disabled and leaves Desired set, so a pump on a later
                // tick retries. With the default limit of 4, the fifth deferral without a reset
                // makes Deferrals 5 and faults.
                State = ModuleState.Disabled;
                Deferrals++;
                if (Deferrals > _maxDeferrals)
                    Fault(servedVersion, ModuleName + " could not be enabled within " + string.Format("{0} deferrals.", _maxDeferrals));
                break;

            default:
                Fault(servedVersion, ModuleName + " failed to enable.");
                break;
        }
        return true;
    }

    private bool PumpDisable(long tick)
    {
        var servedVersion = _requestVersion;
        _lastTransitionTick = tick;
        State = ModuleState.Disabling;
        DisableCalls++;

        switch (Invoke(_disable))
        {
            case TransitionOutcome.Succeeded:
                State = ModuleState.Disabled;
                Deferrals = 0;
                // Recorded so the Disabled branch of PumpOnce won't start an enable on this same
                // tick.
                LastTeardownTick = tick;
                CompleteRequest(servedVersion);
                break;

            case TransitionOutcome.Deferred:
                State = ModuleState.Enabled;
                Deferrals++;
                if (Deferrals > _maxDeferrals)
                    Fault(servedVersion, ModuleName + " could not be disabled within " + string.Format("{0} deferrals.", _maxDeferrals));
                break;

            default:
                Fault(servedVersion, ModuleName + " failed to disable.");
                break;
        }
        return true;
    }

    private bool PumpRecover(long tick, bool desired)
    {
        var servedVersion = _requestVersion;
        _lastTransitionTick = tick;
        RecoverCalls++;

        switch (Invoke(_recover))
        {
            case TransitionOutcome.Succeeded:
                State = ModuleState.Disabled;
                Deferrals = 0;
                LastFault = null;
                LastTeardownTick = tick;
                // A pending enable is kept for a later pump; a disable request is already met by
                // the recovery itself.
                if (!desired)
                    CompleteRequest(servedVersion);
                break;

            case TransitionOutcome.Deferred:
                // State stays Faulted, so a pump on another tick calls recover again.
                Deferrals++;
                if (Deferrals > _maxDeferrals)
                    Fault(servedVersion, ModuleName + " could not recover within " + string.Format("{0} deferrals.", _maxDeferrals));
                break;

            default:
                Fault(servedVersion, ModuleName + " could not recover from a failed transition.");
                break;
        }
        return true;
    }

    private TransitionOutcome Invoke(Func<TransitionOutcome> callback)
    {
        _pendingError = null;
        try
        {
            return callback();
        }
        catch (Exception e)
        {
            // Any exception becomes a Failed outcome, so callers of Pump never see it; its text is
            // kept for the fault message.
            _pendingError = Describe(e);
            return TransitionOutcome.Failed;
        }
    }

    /// <summary>
    /// Every fault clears Deferrals and also clears Desired unless a newer Request arrived. A
    /// faulted machine therefore stays idle until the next Request, whose first pump runs recover.
    /// </summary>
    private void Fault(int servedVersion, string reason)
    {
        State = ModuleState.Faulted;
        Deferrals = 0;
        LastFault = _pendingError == null ? reason : reason + "\n" + _pendingError;
        CompleteRequest(servedVersion);
    }

    private void CompleteRequest(int servedVersion)
    {
        // For example, a disable served at version 3, during which the callback calls
        // Request(true), leaves the version at 4. Desired then stays true, and a later pump
        // re-enables.
        if (_requestVersion == servedVersion)
            Desired = null;
    }

    private static string Describe(Exception e)
    {
        // Exception.ToString includes the stack trace and can itself throw, so the call is
        // guarded.
        try
        {
            return e.ToString();
        }
        catch
        {
            return "<the failure could not describe itself>";
        }
    }
}

}
