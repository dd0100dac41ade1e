/*
 * Receives the terminal's callbacks for a reconciliation started by DAL.StartAdminServiceAsync.
 * That method hands over its semaphore and the password, calls StartAdmin and then waits on the
 * semaphore. The result callbacks record the outcome in a public field and end that wait. Display,
 * input and print requests that arrive meanwhile are logged, and input requests are answered.
 * SetSemaphoreSlim must be called before any releasing callback runs, because signal starts out
 * null.
 */
using System.Threading;
using MelveDex.Engine.Core;
using MelveDex.Engine.Domain;
using Verifone.Vim.Api.Common;
using Verifone.Vim.Api.DeviceRequests.Display;
using Verifone.Vim.Api.DeviceRequests.Input;
using Verifone.Vim.Api.DeviceRequests.Print;
using Verifone.Vim.Api.Listeners;
using Verifone.Vim.Api.Results;

namespace MelveDex.Engine.Plugin.Verifone.Nordic
{
    /// <summary>
    /// Admin (reconciliation) callbacks; success, failure and timeout release the DAL's shared
    /// semaphore.
    /// </summary>
    class AdminResultListener :
                IAdminResultListener,
                IInputRequestListener,
                IDisplayRequestListener,
                IPrintRequestListener,
                ITimeoutListener
    {
        /// <summary>
        /// Shared with the DAL, which creates it with count 0 and maximum 1, so a Release here lets
        /// the single pending WaitAsync in StartAdminServiceAsync continue.
        /// </summary>
        SemaphoreSlim signal;

        /// <summary>
        /// Public and read directly by the DAL after its wait ends; null until the first success on
        /// this instance.
        /// </summary>
        public string lastServiceIdentification;
        /// <summary>
        /// Set by the DAL before StartAdmin, so it is in place when the terminal's first input
        /// request arrives.
        /// </summary>
        public string Password;

        public void SetSemaphoreSlim(SemaphoreSlim signal)
        {
            this.signal = signal;
        }

        public void OnSuccess(AdminResult result)
        {
            Logger.Log(LoggingLevel.Info, "AdminResultListener.OnSuccess");
            // Written before Release so the DAL, which reads it as soon as its wait ends, sees
            // this result.
            lastServiceIdentification = result.ServiceIdentification.ToString();
            signal.Release();
        }

        public void OnFailure(AdminFailureResult result)
        {
            Logger.Log(LoggingLevel.Info, "AdminResultListener.OnFailure");
            // The error and reason are not passed on; the DAL sees a failure only as an unchanged
            // lastServiceIdentification.
            signal.Release();
        }

        public void OnDisplayRequest(DisplayRequestData requestData)
        {
            Logger.Log(LoggingLevel.Info, "AdminResultListener.OnDisplayRequest");

            // Only plain-text outputs are logged; other formats pass without effect.
            foreach (DisplayOutput output in requestData.DisplayOutput)
            {
                DisplayContent displayContent = output.Content;

                if (displayContent.Format == DisplayFormatType.PlainText)
                {
                    string text = displayContent.Text.PlainText;
                    Logger.Log(LoggingLevel.Debug, text);
                }
            }
        }

        public void OnInputRequest(InputRequestData requestData, IInputReceiver inputReceiver)
        {
            Logger.Log(LoggingLevel.Info, "AdminResultListener.OnInputRequest");
            var displayOutput = requestData.DisplayOutput;
            var displayContent = displayOutput.Content;

            if (displayContent.Format == DisplayFormatType.PlainText)
            {
                var text = displayContent.Text.PlainText;
                Logger.Log(LoggingLevel.Debug, "ReceiptText: " + text);
            }

            // Every input request is answered with the merchant password from the settings.
            inputReceiver.InputText(Password);
        }

        public void OnInputRequestAborted(InputRequestAbortedData data)
        {
            Logger.Log(LoggingLevel.Info, "AdminResultListener.OnInputRequestAborted");
        }

        /// <summary>
        /// Logged only; printReceiver is not called.
        /// </summary>
        public void OnPrintRequest(PrintRequestData requestData, IPrintReceiver printReceiver)
        {
            Logger.Log(LoggingLevel.Info, "AdminResultListener.OnPrintRequest");
        }

        public void OnTimeout(TimeoutReason reason)
        {
            // Released like success and failure, so StartAdminServiceAsync does not stay blocked.
            Logger.Log(LoggingLevel.Info, "AdminResultListener.OnTimeout");
            signal.Release();
        }


    }
}
