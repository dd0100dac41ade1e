/*
 * Turns the terminal library's callbacks for a StartTransaction into the engine's
 * TransactionResponse. OnSuccess, OnFailure and OnTimeout each store a response and then set
 * ProcessEnded, and display requests become progress text. A confirmation input request blocks the
 * library's callback thread until another thread sets ConfirmRequest and then
 * ConfirmationReceived, or until the request is aborted. Other input requests are answered with
 * Password. Nothing here clears ProcessEnded, so its owner must reset it before the next
 * transaction.
 */
using System.Threading;
using MelveDex.Engine.Core;
using MelveDex.Engine.Domain;
using MelveDex.Engine.Domain.EFT;
using Verifone.Vim.Api.Common;
using Verifone.Vim.Api.DeviceRequests.Display;
using Verifone.Vim.Api.DeviceRequests.Input;
using Verifone.Vim.Api.Listeners;
using Verifone.Vim.Api.Results;

namespace MelveDex.Engine.Plugin.Verifone.Nordic
{
    /// <summary>
    /// StartTransaction callbacks for purchase, refund and reversal. The DAL busy-waits on the flags below from
    /// another thread, so they are volatile: every read sees the latest write.
    /// </summary>
    class TransactionResultListener :
                ITransactionResultListener,
                IInputRequestListener,
                IDisplayRequestListener,
                ITimeoutListener
    {
        readonly TransactionResponseBuilder responseBuilder = new TransactionResponseBuilder();
        EFTProgressUpdate progressUpdate;
        TransactionResult transactionResult;
        /// <summary>
        /// Replaced by each end callback, and also by OnInputRequest while a signature check waits,
        /// so it can be either an interim response or the final one.
        /// </summary>
        TransactionResponse transactionResponse;
        /// <summary>
        /// Set on the library's thread by OnInputRequestAborted while OnInputRequest spins on it.
        /// </summary>
        volatile bool inputAborted;

        public volatile bool ProcessEnded;
        /// <summary>
        /// True only while OnInputRequest waits for a confirmation answer.
        /// </summary>
        public volatile bool ConfirmationNeeded;
        /// <summary>
        /// Write ConfirmRequest before setting this: the volatile write then publishes the answer
        /// to the spinning thread.
        /// </summary>
        public volatile bool ConfirmationReceived;
        public volatile bool ConfirmRequest;
        /// <summary>
        /// Typed for every input request that is not a confirmation, and it is null if never set.
        /// </summary>
        public string Password;
        /// <summary>
        /// Comes from the latest success or failure; a timeout leaves it as it was.
        /// </summary>
        public string ServiceId;

        public void SetProgressUpdateEvent(EFTProgressUpdate progressUpdate)
        {
            this.progressUpdate = progressUpdate;
        }

        /// <summary>The last successful result.</summary>
        public TransactionResult GetTransactionResult()
        {
            return transactionResult;
        }

        public TransactionResponse GetResponse()
        {
            return transactionResponse;
        }

        public void OnSuccess(TransactionResult result)
        {
            Logger.Log(LoggingLevel.Info, "TransactionResultListener.OnSuccess");
            ServiceId = result.ServiceId;
            // Only a success replaces this, so after a failure it still holds the earlier
            // successful result.
            transactionResult = result;
            transactionResponse = responseBuilder.BuildSuccessfulTransactionResponse(result);
            // Set after the response is stored, so a thread that sees true also sees the response.
            ProcessEnded = true;
        }

        public void OnFailure(TransactionFailureResult result)
        {
            Logger.Log(LoggingLevel.Info, "TransactionResultListener.OnFailure");
            ServiceId = result.ServiceId;
            transactionResponse = responseBuilder.BuildUnSuccessfulTransactionResponse(result);
            ProcessEnded = true;
        }

        public void OnTimeout(TimeoutReason reason)
        {
            Logger.Log(LoggingLevel.Info, "TransactionResultListener.OnTimeout");
            // Neither ServiceId nor the stored result changes; the reason's enum name becomes the
            // message.
            transactionResponse = new TransactionResponse { ResultCode = ResultCode.Error, EftMessage = reason.ToString() };
            ProcessEnded = true;
        }

        public void OnDisplayRequest(DisplayRequestData requestData)
        {
            Logger.Log(LoggingLevel.Info, "TransactionResultListener.OnDisplayRequest");

            foreach (DisplayOutput output in requestData.DisplayOutput)
            {
                // Other formats are dropped, and nothing is sent while no progress callback is
                // set.
                if (output.Content.Format == DisplayFormatType.PlainText)
                {
                    progressUpdate?.Invoke(output.Content.Text.PlainText);
                }
            }
        }

        /// <summary>
        /// A confirmation (the signature check) pauses the transaction until VerifySignatureAsync answers or the
        /// terminal aborts the request; any other input is the merchant password.
        /// </summary>
        public void OnInputRequest(InputRequestData requestData, IInputReceiver inputReceiver)
        {
            Logger.Log(LoggingLevel.Info, "TransactionResultListener.OnInputRequest");

            if (requestData.InputType != InputType.Confirmation)
            {
                inputReceiver.InputText(Password);
                return;
            }

            // Both flags are cleared before ConfirmationNeeded goes up, so an answer or abort left
            // from an earlier check cannot release this wait.
            inputAborted = false;
            ConfirmationReceived = false;
            // While the wait lasts, a reader of GetResponse gets this interim response, with the
            // prompt as EftMessage.
            transactionResponse = new TransactionResponse
            {
                ResultCode = ResultCode.Successfull,
                VerificationMethod = EFTVerificationMethod.SignatureCapture,
                EftMessage = requestData.DisplayOutput.Content.Text.PlainText
            };
            ConfirmationNeeded = true;

            // There is no timeout: only an answer or an abort ends the wait.
            SpinWait.SpinUntil(() => ConfirmationReceived || inputAborted);
            // After an abort nothing is sent to the receiver; the request has already been
            // withdrawn.
            if (ConfirmationReceived)
            {
                inputReceiver.InputConfirmation(ConfirmRequest);
            }
            // Cleared after answering, so a later poll does not see a stale need or answer.
            ConfirmationReceived = false;
            ConfirmationNeeded = false;
        }

        public void OnInputRequestAborted(InputRequestAbortedData data)
        {
            Logger.Log(LoggingLevel.Info, "TransactionResultListener.OnInputRequestAborted");
            // This only ends the spin in OnInputRequest. ProcessEnded still waits for an end
            // callback.
            inputAborted = true;
        }
    }
}
