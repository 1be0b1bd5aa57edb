/*
 * Runs a Windows Forms helper process with no main form, limited to one instance per logged-in
 * user. Main claims a named mutex built from the user's SID and returns at once if another
 * instance already holds it. Otherwise it runs a message loop on HelperAppContext. That context
 * starts the pipe server on a background task. When the server raises its exit event, the context
 * posts ExitThread to the UI thread, so the loop ends and Main releases the mutex.
 */
using EvriLioHelper.Helpers;
using EvriLioHelper.Services;
using System;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EvriLioHelper
{
    internal static class Program
    {
        private static Mutex? _singleInstanceMutex;

        [STAThread]
        static void Main()
        {
            string mutexName = GetHelperMutexName();

            // initiallyOwned only grants ownership when the mutex is newly created, so createdNew
            // being false means a process for the same user already holds this name.
            _singleInstanceMutex = new Mutex(
                initiallyOwned: true,
                name: mutexName,
                createdNew: out bool createdNew);

            if (!createdNew)
            {
                // Another EvriLio Admin Helper instance is already running.
                return;
            }

            try
            {
                ApplicationConfiguration.Initialize();
                Application.Run(new HelperAppContext());
            }
            finally
            {
                try
                {
                    // ReleaseMutex throws if this thread does not own the mutex, so the empty
                    // catch lets cleanup still reach Dispose.
                    _singleInstanceMutex.ReleaseMutex();
                }
                catch
                {
                }

                _singleInstanceMutex.Dispose();
                _singleInstanceMutex = null;
            }
        }

        /// <summary>
        /// Mutex is per logged-in Windows user.
        /// This prevents multiple admin helpers for the same user.
        /// </summary>
        private static string GetHelperMutexName()
        {
            string? sid;
            try { sid = WindowsIdentity.GetCurrent().User?.Value ?? "unknown"; }
            catch (NotImplementedException) { sid = "unknown"; } // Mono has no user SID.
            // For example, S-1-5-21 becomes S_1_5_21. The Local\ prefix keeps the name within the
            // current session.
            sid = sid.Replace("-", "_");

            return $@"Local\EvriLioHelper_{sid}";
        }
    }

    internal sealed class HelperAppContext : ApplicationContext
    {
        private readonly SynchronizationContext? _syncContext;
        private readonly CancellationTokenSource _cts = new();

        public HelperAppContext()
        {
            // This is captured on the constructing thread, with a new
            // WindowsFormsSynchronizationContext as the fallback when none is installed yet.
            _syncContext = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();

            HelperPipeServer.ExitRequested += HelperPipeServer_ExitRequested;

            // The server runs on a thread-pool thread so the message loop is not blocked, and
            // Dispose cancels its token.
            _ = Task.Run(async () =>
            {
                await HelperPipeServer.RunAsync(_cts.Token);
            });
        }

        private void HelperPipeServer_ExitRequested()
        {
            if (_syncContext != null)
            {
                // ExitRequested may fire on the pipe server's thread, so ExitThread is posted to
                // the thread that owns the message loop.
                _syncContext.Post(_ =>
                {
                    ExitThread();
                }, null);
            }
            else
            {
                ExitThread();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // ExitRequested is static, so it would otherwise keep this context referenced
                // after disposal.
                HelperPipeServer.ExitRequested -= HelperPipeServer_ExitRequested;
                _cts.Cancel();
                _cts.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
