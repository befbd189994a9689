using System;

namespace Automatics
{
/// <summary>
/// The token a module holds for a hook it registers itself, so disabling can take the
/// subscription back.
///
/// Idempotent, so a teardown that unsubscribes twice leaves the list as one pass left it.
/// </summary>
internal sealed class SubscriptionToken<T> : IDisposable where T : Delegate
{
    private System.Action<T> _remove;
    private bool _removing;
    private T _handler;

    public SubscriptionToken(System.Action<T> remove, T handler)
    {
        _remove = remove;
        _handler = handler;
    }

    public bool IsDisposed
    {
        get { return _remove == null; }
    }

    public void Dispose()
    {
        var remove = _remove;
        if (remove == null)
            return;
        // A removal that disposes the token again returns here instead of removing twice.
        if (_removing)
            return;
        _removing = true;
        try
        {
            // If remove throws, _remove is kept, so a later Dispose tries again.
            remove(_handler);
        }
        finally
        {
            _removing = false;
        }
        // Cleared only once the removal has run.
        _remove = null;
        _handler = null;
    }
}

}
