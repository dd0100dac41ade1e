/*
 * Receives the outcome of the login started by DAL.Login, which sets the shared semaphore, calls
 * Login on the API and then waits. Each of the three callbacks sets loginResult before releasing.
 * DAL therefore returns true only after OnSuccess, and false after a failure or a timeout.
 */
using System.Threading;
using MelveDex.Engine.Core;
using MelveDex.Engine.Domain;
using Verifone.Vim.Api.Common;
using Verifone.Vim.Api.Events;
using Verifone.Vim.Api.Listeners;
using Verifone.Vim.Api.Results;

namespace MelveDex.Engine.Plugin.Verifone.Nordic
{
    class LoginResultListener : ILoginResultListener, ITimeoutListener
    {
        SemaphoreSlim signal;
        /// <summary>
        /// Not reset when a login starts; each callback overwrites it before Release, and the DAL
        /// reads it right after its wait.
        /// </summary>
        public bool loginResult;

        public void SetSemaphoreSlim(SemaphoreSlim signal)
        {
            this.signal = signal;
        }

        public void OnSuccess(LoginResult result)
        {
            Logger.Log(LoggingLevel.Info, "LoginResultListener.OnSuccess");

            // Of the terminal details, only the global status is logged.
            var globalStatus = result.TerminalGlobalStatus;

            Logger.Log(LoggingLevel.Warning, "Pairing successfull: ");
            Logger.Log(LoggingLevel.Warning, "TerminalGlobalStatus: " + globalStatus.ToString());

            loginResult = true;
            signal.Release();
        }

        public void OnFailure(LoginFailureResult result)
        {
            Logger.Log(LoggingLevel.Info, "LoginResultListener.OnFailure");

            // Error and reason are only logged; the DAL receives just the false flag.
            FailureErrorType error = result.Error;
            string additionalReason = result.AdditionalReason;

            Logger.Log(LoggingLevel.Error, "Pairing Failed Error: " + error.ToString());
            Logger.Log(LoggingLevel.Error, "Pairing Failed, additionalReason: " + additionalReason);
            loginResult = false;
            signal.Release();
        }

        public void OnTimeout(TimeoutReason reason)
        {
            Logger.Log(LoggingLevel.Info, "LoginResultListener.OnTimeout");

            loginResult = false;
            signal.Release();
        }

    }
}
