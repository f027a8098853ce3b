// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.Parallels;

/// <summary>Scoped holds of a <see cref="ReaderWriterLockSlim"/>, for <c>using</c> blocks.</summary>
public static class ReaderWriterLockUtil
{
    /// <summary>A held lock; disposing releases it once.</summary>
    public sealed class Hold : IDisposable
    {
        private Action? _release;

        internal Hold(Action release) => _release = release;

        /// <summary>Releases the lock (a second call does nothing).</summary>
        public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
    }

    /// <summary>Enters the read lock until the returned hold is disposed.</summary>
    public static Hold ReadLock(this ReaderWriterLockSlim rwLock)
    {
        rwLock.EnterReadLock();
        return new Hold(rwLock.ExitReadLock);
    }

    /// <summary>Enters the write lock until the returned hold is disposed.</summary>
    public static Hold WriteLock(this ReaderWriterLockSlim rwLock)
    {
        rwLock.EnterWriteLock();
        return new Hold(rwLock.ExitWriteLock);
    }
}
