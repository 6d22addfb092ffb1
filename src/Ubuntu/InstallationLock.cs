/*
 * Takes a per-user advisory lock on a file under XDG_STATE_HOME, or ~/.local/state when that is
 * unset, and holds it for as long as the returned object keeps the file open. TryAcquire returns
 * null rather than throwing when the lock is held elsewhere or the file cannot be opened; Dispose
 * closes the file, which releases the lock.
 */
using System.Runtime.InteropServices;
using System.IO;
namespace LansaLin.Ubuntu
{
    sealed class InstallationLock : IDisposable
    {
        [DllImport("libc.so.6", SetLastError = true)]
        static extern int flock(int descriptor, int operation);
        FileStream file;
        public InstallationLock(FileStream file) { this.file = file; }
        internal static InstallationLock TryAcquire()
        {
            FileStream file = null;
            try
            {
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                var state = Environment.GetEnvironmentVariable("XDG_STATE_HOME");
                var directory = Path.Combine(string.IsNullOrEmpty(state) ? Path.Combine(home, ".local", "state") : state, "dalridex-ubuntu");
                Directory.CreateDirectory(directory);
                file = new FileStream(Path.Combine(directory, "installation.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                var descriptor = file.SafeFileHandle.DangerousGetHandle();
                // Flag 4 makes flock fail at once instead of waiting on a conflicting lock;
                // KeepAlive keeps the stream from being finalized while its raw descriptor is in
                // use.
                var result = flock(descriptor.ToInt32(), 1 | 4);
                GC.KeepAlive(file);
                if (result != 0)
                {
                    file.Dispose();
                    return null;
                }
                return new InstallationLock(file);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                file?.Dispose();
                return null;
            }
        }
        public void Dispose() { file.Dispose(); }
    }
}
