using System;
using System.Threading;
using System.Windows.Forms;

namespace Valnovik.Common
{
    /// <summary>
    /// One instance per session owns a named mutex; two named auto-reset events carry show and quit
    /// requests from other processes to it.
    /// </summary>
    public sealed class SingleInstance : IDisposable
    {
        const int SwRestore = 9;

        readonly Mutex _mutex;
        readonly EventWaitHandle _show;
        readonly EventWaitHandle _quit;
        RegisteredWaitHandle _showWait;
        RegisteredWaitHandle _quitWait;
        bool _disposed;

        SingleInstance(ProductInfo product, Mutex mutex)
        {
            _mutex = mutex;
            _show = new EventWaitHandle(false, EventResetMode.AutoReset, ShowName(product));
            _quit = new EventWaitHandle(false, EventResetMode.AutoReset, QuitName(product));
        }

        /// Claims the right to run. Returns null when another instance already
        /// owns the machine; in that case this one has asked it to come forward.
        public static SingleInstance Claim(ProductInfo product)
        {
            var mutex = new Mutex(false, MutexName(product));
            var owned = false;
            // A zero timeout tests ownership without blocking, so a second launch never waits on
            // the first.
            try { owned = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { owned = true; }

            if (owned) return new SingleInstance(product, mutex);

            // The losing process drops its handle at once so the mutex lives only as long as the
            // owner holds it.
            mutex.Dispose();
            Signal(ShowName(product), allowForeground: true);
            return null;
        }

        /// Arms the two requests a second launch, or the installer, can make.
        /// Call this after the form's handle exists, so the requests can be
        /// passed on to it.
        public void BringForwardOnRequest(Form form, Action show = null, Action quit = null)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Re-arming replaces earlier registrations, so calling this twice never runs a request
            // twice.
            _showWait?.Unregister(null);
            _quitWait?.Unregister(null);
            _showWait = ThreadPool.RegisterWaitForSingleObject(_show,
                (_, __) => OnUi(form, show ?? (() => Restore(form))), null, -1, false);
            _quitWait = ThreadPool.RegisterWaitForSingleObject(_quit,
                (_, __) => OnUi(form, quit ?? Application.Exit), null, -1, false);
        }

        /// True while an instance owns the machine.
        public static bool IsRunning(ProductInfo product)
        {
            if (!Mutex.TryOpenExisting(MutexName(product), out Mutex mutex)) return false;
            using (mutex)
            {
                try
                {
                    // A failed zero wait means another process holds it; a success means this
                    // caller now owns it and must release it below.
                    if (!mutex.WaitOne(0)) return true;
                }
                catch (AbandonedMutexException) { /* its owner is gone */ }
                mutex.ReleaseMutex();
                return false;
            }
        }

        /// Asks a running instance to quit and waits until it has. An instance
        /// that is not running answers at once.
        public static bool AskToQuit(ProductInfo product, TimeSpan timeout)
        {
            if (!Mutex.TryOpenExisting(MutexName(product), out Mutex mutex)) return true;

            using (mutex)
            {
                Signal(QuitName(product), allowForeground: true);
                bool quit;
                // The owner releases the mutex only on quit, so acquiring it here proves the
                // running instance has gone.
                try { quit = mutex.WaitOne(timeout); }
                catch (AbandonedMutexException) { quit = true; }
                // Only a successful wait owns the mutex; releasing after a timeout would throw.
                if (quit) mutex.ReleaseMutex();
                return quit;
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Before the handles they watch: an event must not reach a
            // disposed object. Release, not leave the mutex abandoned.
            _showWait?.Unregister(null);
            _quitWait?.Unregister(null);
            _show.Dispose();
            _quit.Dispose();
            // A mutex left held on exit would reach the next launch as abandoned.
            try { _mutex.ReleaseMutex(); } catch (ApplicationException) { /* we did not own it */ }
            _mutex.Dispose();
        }

        /// <summary>
        /// The Local prefix scopes all three names to the current session, so other signed-in users
        /// run their own instance.
        /// </summary>
        static string MutexName(ProductInfo p) => @"Local\" + p.AppUserModelId + ".Running";
        static string ShowName(ProductInfo p) => @"Local\" + p.AppUserModelId + ".Show";
        static string QuitName(ProductInfo p) => @"Local\" + p.AppUserModelId + ".Quit";

        // The signalling instance grants the running one the right to come to
        // the foreground. Harmless when nobody is waiting.
        static void Signal(string name, bool allowForeground)
        {
            // Minus one grants any process the foreground right, since the running instance's
            // process id is not known here.
            if (allowForeground) ValnovikNative.AllowSetForegroundWindow(-1);
            if (EventWaitHandle.TryOpenExisting(name, out EventWaitHandle handle))
                using (handle) handle.Set();
        }

        static void OnUi(Form form, Action action)
        {
            try
            {
                // A request arriving before the handle exists or after close is dropped, because
                // BeginInvoke needs a live handle.
                if (form.IsDisposed || !form.IsHandleCreated) return;
                form.BeginInvoke(action);
            }
            catch (InvalidOperationException) { /* the message loop is gone */ }
        }

        static void Restore(Form form)
        {
            if (form.IsDisposed) return;
            if (!form.Visible) form.Show();
            // Both checks are kept because WindowState and the native iconic state can disagree.
            if (form.WindowState == FormWindowState.Minimized || ValnovikNative.IsIconic(form.Handle))
                ValnovikNative.ShowWindow(form.Handle, SwRestore);
            form.Activate();
            // Activate alone may only flash the taskbar button when another process has the
            // foreground.
            ValnovikNative.SetForegroundWindow(form.Handle);
        }
    }
}
