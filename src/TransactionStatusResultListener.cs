/*
 * Collects one answer to a transaction status query for a thread that waits on a SemaphoreSlim.
 * Whichever callback arrives first stores its response before it releases, so the woken waiter can
 * read GetTransactionResult. SetSemaphoreSlim must come before the query starts, because every
 * callback calls Release on the stored semaphore.
 */
using System.Threading;
using MelveDex.Engine.Core;
using MelveDex.Engine.Domain;
using MelveDex.Engine.Domain.EFT;
using Verifone.Vim.Api.Common;
using Verifone.Vim.Api.Listeners;
using Verifone.Vim.Api.Results;

namespace MelveDex.Engine.Plugin.Verifone.Nordic
{
    /// <summary>
    /// Transaction status callbacks; each of success, failure and timeout sets the response and releases the
    /// shared semaphore once.
    /// </summary>
    class TransactionStatusResultListener : ITransactionStatusResultListener, ITimeoutListener
    {
        /// <summary>
        /// Supplied from outside and never created or disposed here.
        /// </summary>
        SemaphoreSlim signal;
        readonly TransactionResponseBuilder responseBuilder = new TransactionResponseBuilder();
        TransactionResponse transactionResponse;

        public void SetSemaphoreSlim(SemaphoreSlim signal)
        {
            this.signal = signal;
        }

        public TransactionResponse GetTransactionResult()
        {
            return transactionResponse;
        }

        public void OnSuccess(TransactionStatusResult result)
        {
            Logger.Log(LoggingLevel.Info, "TransactionStatusResultListener.OnSuccess");
            transactionResponse = responseBuilder.BuildSuccessfulTransactionResponse(result);
            // Release comes after the store; SemaphoreSlim's wait and release order the two, so
            // the waiter sees this response.
            signal.Release();
        }

        public void OnFailure(TransactionStatusFailureResult result)
        {
            Logger.Log(LoggingLevel.Info, "TransactionStatusResultListener.OnFailure");
            transactionResponse = responseBuilder.BuildUnSuccessfulTransactionResponse(result);
            signal.Release();
        }

        public void OnTimeout(TimeoutReason reason)
        {
            Logger.Log(LoggingLevel.Info, "TransactionStatusResultListener.OnTimeout");
            // An error result whose message is the timeout reason's enum name.
            transactionResponse = new TransactionResponse { ResultCode = ResultCode.Error, EftMessage = reason.ToString() };
            signal.Release();
        }
    }
}
