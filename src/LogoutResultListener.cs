/*
 * Reports the outcome of DAL.Logout the same way the login listener does. Success sets
 * logoutResult true, failure or timeout sets it false, and every path releases the shared
 * semaphore the DAL waits on.
 */
using System.Threading;
using MelveDex.Engine.Core;
using MelveDex.Engine.Domain;
using Verifone.Vim.Api.Common;
using Verifone.Vim.Api.Listeners;
using Verifone.Vim.Api.Results;

namespace MelveDex.Engine.Plugin.Verifone.Nordic
{
    class LogoutResultListener : ILogoutResultListener, ITimeoutListener
    {
        SemaphoreSlim signal;
        public bool logoutResult;

        public void SetSemaphoreSlim(SemaphoreSlim signal)
        {
            this.signal = signal;
        }

        public void OnSuccess(LogoutResult result)
        {
            Logger.Log(LoggingLevel.Info, "LogoutResultListener.OnSuccess");

            Logger.Log(LoggingLevel.Warning, "UnPairing successfull: ");

            logoutResult = true;
            signal.Release();
        }

        public void OnFailure(LogoutFailureResult result)
        {
            Logger.Log(LoggingLevel.Info, "LogoutResultListener.OnFailure");

            // The failure details are neither logged nor stored; only the false flag reaches the
            // DAL.
            logoutResult = false;
            signal.Release();
        }

        public void OnTimeout(TimeoutReason reason)
        {
            Logger.Log(LoggingLevel.Info, "LogoutResultListener.OnTimeout");

            logoutResult = false;
            signal.Release();
        }
    }
}
