using System;
using System.Collections.Generic;

namespace Automatics
{

/// <summary>
/// A reversible scope for a module that disables at runtime.
///
/// <see cref="Dispose" /> takes the registrations back down in reverse order, and a failure
/// against one does not stop the rest.
/// </summary>
internal sealed class TeardownLedger : IDisposable
{
    private readonly List<string> _recordedFailures = new List<string>();
    private readonly List<Registration> _registrations = new List<Registration>();
    private bool _teardownStarted;
    private int _withdrawn;

    /// <summary>
    /// True once teardown has started and every registration has been given back.
    /// </summary>
    public bool IsDisposed
    {
        get
        {
            if (!_teardownStarted)
                return false;
            for (var i = 0; i < _registrations.Count; i++)
                if (!_registrations[i].Disposed)
                    return false;
            return true;
        }
    }

    /// <summary>
    /// The recorded failures, followed by the failures of registrations in undo order.
    /// </summary>
    public IReadOnlyList<string> Failures
    {
        get
        {
            var failures = new List<string>(_recordedFailures);
            for (var i = _registrations.Count - 1; i >= 0; i--)
            {
                var failure = _registrations[i].Failure;
                if (failure != null)
                    failures.Add(failure);
            }
            return failures;
        }
    }

    public void Dispose()
    {
        // Only the first Dispose compacts. The undo loop never checks Withdrawn, so withdrawn
        // entries must be removed here or their undo would run.
        if (!_teardownStarted)
        {
            _teardownStarted = true;
            if (_withdrawn > 0)
                Compact();
        }

        for (var i = _registrations.Count - 1; i >= 0; i--)
        {
            var registration = _registrations[i];
            // Skipping Disposed keeps an undo from running twice. Skipping InProgress stops a
            // Dispose called from inside an undo from re-entering it.
            if (registration.Disposed || registration.InProgress)
                continue;

            registration.InProgress = true;
            try
            {
                registration.Undo();
                // Clears the failure of an earlier attempt that failed.
                registration.Failure = null;
                registration.Disposed = true;
            }
            catch (Exception e)
            {
                // Disposed stays false, so a later Dispose retries this one. The loop carries on
                // with the rest.
                registration.Failure = registration.Label + ": " + Describe(e);
            }
            finally
            {
                registration.InProgress = false;
            }
        }
    }

    /// <summary>
    /// Registers one relationship the owner holds until <see cref="Dispose" /> runs.
    ///
    /// Registration order is undo order in reverse: the most recent relationship is released first.
    /// </summary>
    public object Add(string label, Action dispose)
    {
        if (dispose == null)
            throw new ArgumentNullException("dispose");
        // This also refuses registrations made from inside an undo.
        if (_teardownStarted)
            throw new ObjectDisposedException(
                "TeardownLedger",
                "The ledger is being torn down and cannot take new registrations."
            );
        var registration = new Registration(this, string.IsNullOrEmpty(label) ? "<unnamed>" : label, dispose);
        _registrations.Add(registration);
        return registration;
    }

    /// <summary>
    /// Takes back a registration without running its undo, so teardown skips it.
    ///
    /// Returns false when the registration is not this ledger's, was withdrawn already, or teardown
    /// has begun.
    /// </summary>
    public bool Withdraw(object handle)
    {
        if (_teardownStarted)
            return false;
        var registration = handle as Registration;
        if (registration == null || registration.Owner != this || registration.Withdrawn)
            return false;
        registration.Withdrawn = true;
        _withdrawn++;
        // Compacts once more than half the list is withdrawn. With 4 registrations, the second
        // withdrawal gives 4, which is not over 4; the third gives 6, leaving 1 entry.
        if (_withdrawn * 2 > _registrations.Count)
            Compact();
        return true;
    }

    /// <summary>
    /// Notes a failure with no registration behind it. Null and empty descriptions are ignored.
    /// </summary>
    public void RecordFailure(string description)
    {
        if (string.IsNullOrEmpty(description))
            return;
        _recordedFailures.Add(description);
    }

    /// <summary>
    /// Clears the recorded failures, without touching the registrations.
    /// </summary>
    public void ClearRecordedFailures()
    {
        _recordedFailures.Clear();
    }

    private void Compact()
    {
        _registrations.RemoveAll(registration => registration.Withdrawn);
        _withdrawn = 0;
    }

    private static string Describe(Exception e)
    {
        try
        {
            // Reading Message can itself throw. Describe runs inside the undo's catch, so a throw
            // here would end the whole teardown loop.
            return e.Message;
        }
        catch
        {
            return "<the failure could not describe itself>";
        }
    }

    private sealed class Registration
    {
        private readonly Action _dispose;

        public Registration(TeardownLedger owner, string label, Action dispose)
        {
            Owner = owner;
            Label = label;
            _dispose = dispose;
        }

        public TeardownLedger Owner { get; }
        public string Label { get; }
        public bool Withdrawn { get; set; }
        public bool Disposed { get; set; }
        public bool InProgress { get; set; }
        public string Failure { get; set; }

        public void Undo()
        {
            _dispose();
        }
    }
}

}
