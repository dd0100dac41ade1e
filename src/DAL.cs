using System;
using System.Threading;
using System.Threading.Tasks;
using Verifone.Vim.Api;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using MelveDex.Engine.Domain;
using System.Security.Principal;
using MelveDex.Engine.Core;
using System.IO;
using MelveDex.Engine.Domain.EFT;
using static Verifone.Vim.Api.Common.CapabilitiesMap;
using static Verifone.Vim.Api.Common.EcrCapabilitiesType;
using Verifone.Vim.Api.Events;
using Verifone.Vim.Api.Parameters;
using Verifone.Vim.Api.Results;
using Verifone.Vim.Api.TerminalInformation;
using Verifone.Vim.Api.Listeners;
using EAException = MelveDex.Engine.Domain.ExternalAccessoryManagement.EAException;
using VIM = Verifone.Vim.Api;
using Verifone.Vim.Api.Configuration;
using Verifone.Vim.Api.Common;
using Verifone.Vim.Api.Common.Token;
using Verifone.Vim.Api.DeviceRequests.Display;
using Verifone.Vim.Api.DeviceRequests.Input;
using Verifone.Vim.Api.DeviceRequests.Print;

/// <summary>
/// To keep import libraries away from the objects passed back and forth between the DAL (Data Access Layer) and MelveDex, all parameters
/// used when calling the DAL are passed as MelveDex classes and the returned values passed as MelveDex classes
/// This helps isolate vendor specific code providing flexibility during future Nordic API upgrades.
/// </summary>
namespace MelveDex.Engine.Plugin.Verifone.Nordic
{
    /// <summary>
    /// Bridges the engine to the terminal API; every call that waits on a listener shares the one
    /// semaphore below, so only one such request should be outstanding at a time.
    /// </summary>
    class DAL
    {
        // Semaphore to set to signle processes
        SemaphoreSlim signal = new SemaphoreSlim(0, 1);

        TerminalConnectListener terminalConnectListener;
        VimListener vimListener;

        internal IVim vim;

        private LoginResultListener loginResultListener;
        private LogoutResultListener logoutResultListener;
        private TransactionResultListener transactionResultListener;
        private TransactionStatusResultListener transactionStatusResultListener;
        private AdminResultListener adminResultListener;

        /// <summary>
        /// Static, so the last result, original amounts and service id are shared by every DAL
        /// instance in the process and survive Cleanup.
        /// </summary>
        private static TransactionResult lastTransactionResult;
        /// <summary>
        /// Kept so a response without an amount breakdown, or with a zero or negative total after a
        /// signature check, can still report the amounts that were requested.
        /// </summary>
        private static AmountBreakdown originalAmountBreakdown;
        /// <summary>
        /// Null until a purchase, refund or signature confirmation finishes;
        /// GetLastTransactionRawAsync passes it as the reference service id as it stands.
        /// </summary>
        private static string lastServiceId = null;

        /// <summary>
        /// initialise the Nordic API and 
        /// </summary>
        /// <param name="connectionStatusChanged"></param>
        public void Initialize(ConnectionStatusChanged connectionStatusChanged)
        {
            // Listeners are recreated on every call, even when vim already exists, so any state a
            // previous listener held is dropped here.
            terminalConnectListener = new TerminalConnectListener();
            vimListener = new VimListener(connectionStatusChanged);
            loginResultListener = new LoginResultListener();
            logoutResultListener = new LogoutResultListener();
            transactionResultListener = new TransactionResultListener();
            transactionStatusResultListener = new TransactionStatusResultListener();
            adminResultListener = new AdminResultListener();

            // The API object is only created once; a second Initialize reuses it but builds new
            // listeners, which are not registered with it.
            if (vim == null)
            {
                try
                {
                    // Returns null when LocalAppData is not set, and Path.Combine then throws
                    // ArgumentNullException before the API is created.
                    string localAppData = Environment.GetEnvironmentVariable("LocalAppData");
                    string log_location = Path.Combine(localAppData, "vimLog");


                    // The log folder must exist before the API is built with it as its log
                    // location; CreateDirectory does nothing if it already exists.
                    Directory.CreateDirectory(log_location);

                    vim = VimFactory.CreateVim(
                        new VimConfig.Builder()
                        .LogLocation(log_location)
                        .LogLevel(VimLogLevel.DEBUG)
                        .Build());

                    // Terminal connect is provided when the deveice is first connected i.e.
                    // it is not referenced to a workstation

                    vim.SetTerminalConnectListener(terminalConnectListener);
                    // The VIM listener is what supplies VimApi; every operation below throws
                    // NoVimApi until it has been set.
                    vim.AddVimListener(vimListener);
                    vim.Initialise();
                }
                catch (Exception e)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Cleanup resources
        /// </summary>
        public void Cleanup()
        {
            try
            {
                // Throws NullReferenceException if Initialize was never called; the finally block
                // still clears all references, so Initialize must run again before any further
                // use.
                vim.UnInitialise();
            }
            catch
            {
                throw;
            }
            finally
            {
                terminalConnectListener = null;
                vimListener = null;
                loginResultListener = null;
                logoutResultListener = null;
                transactionResultListener = null;
                transactionStatusResultListener = null;
                adminResultListener = null;
                vim = null;
            }
        }

        /// <summary>
        /// perform a login between Nordic application and MelveDex, used to pair and validate security between MelveDex device and Nordic app
        /// </summary>
        /// <param name="softwareVersion"></param>
        /// <param name="softwareName"></param>
        /// <param name="softwareManufacturer"></param>
        /// <param name="ecrId"></param>
        /// <param name="ecrSerial"></param>
        /// <returns></returns>
        public async Task<bool> Login(string softwareVersion, string softwareName, string softwareManufacturer, string ecrId, string ecrSerial)
        {
            // Checked before the semaphore is handed over so a missing API never leaves a caller
            // waiting on a signal nobody will release.
            if (vimListener.VimApi == null)
            {
                throw new EAException(EAException.EAErrorCode.NoVimApi, "VimApi is needed to perform this action");
            }

            try
            {
                LoginParameters loginParameters = new LoginParameters.Builder()
                    .SoftwareVersion(softwareVersion)
                    .SoftwareName(softwareName)
                    .SoftwareManufacturer(softwareManufacturer)
                    .EcrId(ecrId)                       // Used to uniquely identify the ECR instance
                    .EcrSerial(ecrSerial)               // Used to uniquely identify the EAN
                    .AddEcrCapability(DISPLAY)          // capabilities configured in the pin pad
                    .AddEcrCapability(INPUT)
                    .AddEcrCapability(PRINT)
                    .AddEcrCapability(TOKENIZE)
                    .AddEcrCapability(ALL_TRANSACTION)
                    .AddEcrCapability(DO_CREDIT)
                    .AddEcrCapability(DO_DEBIT)
                    .AddEcrCapability(RETAIL_CAPABILITIES)
                    .EcrLanguage(LanguageType.ENGLISH)  // All messages will be handled in english language
                    .Build();

                // Signal process to wait until login has completed - signal will be released by listener
                loginResultListener.SetSemaphoreSlim(signal);
                // The listener must hold the semaphore before Login is called, because the result
                // can arrive and Release before WaitAsync starts.
                Logger.Log(LoggingLevel.Warning, string.Format("Signal set: Login; signal={0}", signal.CurrentCount));

                // Start login process
                vimListener.VimApi.Login(loginParameters, loginResultListener);
                
                // Wait for login result
                await signal.WaitAsync();

                // There is no timeout on the wait; it only completes when the listener reports
                // success, failure or timeout.
                Logger.Log(LoggingLevel.Warning, string.Format("Signal ended: Login; signal={0}", signal.CurrentCount));

            }
            catch
            {
                throw;
            }

            // Reflects only the last callback; a success, failure or timeout all release the wait,
            // so false covers both rejection and timeout.
            return loginResultListener.loginResult;
        }

        /// <summary>
        /// logout from the Nordic app
        /// </summary>
        /// <param name="ecrId"></param>
        /// <returns></returns>
        public async Task<bool> Logout(string ecrId)
        {
            if (vimListener.VimApi == null)
            {
                throw new EAException(EAException.EAErrorCode.NoVimApi, "VimApi is needed to perform this action");
            }

            try
            {
                // Set logout parameters 
                LogoutParameters logoutParameters = new LogoutParameters.Builder()
                .EcrId(ecrId)
                .Build();

                // Signal process to wait until login has completed - signal will be released by listener
                logoutResultListener.SetSemaphoreSlim(signal);
                // The logout listener releases the same shared semaphore on success, failure or
                // timeout.
                Logger.Log(LoggingLevel.Warning, string.Format("Signal set: Logout; signal={0}", signal.CurrentCount));

                // Start logout process
                vimListener.VimApi.Logout(logoutParameters, logoutResultListener);

                // Wait for login result
                await signal.WaitAsync();
            }
            catch
            {
                throw;
            }

            // False means failure or timeout; there is no separate error reported.
            return logoutResultListener.logoutResult;
        }

        /// <summary>
        /// initiate a Purchase asynchronously via Nordic application. If a bank card is detected this will cause the request for the card to be
        /// displayed via the Nordic app, that screen is picked up by the IPlugin and a status update event is raised to the eApp to handle card
        /// processing. 
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<TransactionResponse> PurchaseAsync(IVIMRequest request, EFTProgressUpdate ProgressUpdate)
        {
            // Purchase: starts the transaction, then busy-waits until the listener reports the end
            // or asks for confirmation.
            Logger.Log(LoggingLevel.Info, "DAL.PurchaseAsync()");

            if(vimListener.VimApi == null)
            {
                throw new EAException(EAException.EAErrorCode.NoVimApi, "VimApi is needed to perform this action");
            }

            try
            {
                // Store original values as they can be modified by the NORDIC application
                originalAmountBreakdown = new AmountBreakdown() { TotalAmount = request.TotalAmount, CashbackAmount = request.CashbackAmount, CurrencyCode = request.CurrencyType };

                // Set the transaction ID
                TransactionId transactionId = TransactionId.CreateNext(request.TransactionId);

                // Set the purchase parameters
                TransactionParameters transactionParameters = new TransactionParameters.PurchaseBuilder()
                    .EcrId(request.ECRId)
                    .EcrTransactionId(transactionId)
                    .Amount(request.TotalAmount)                                                            // money amount of transaction
                    .CashbackAmount(request.CashbackAmount)                                                 // part of the Amount for cash to be dispensed
                    .Currency(GetCurrencyType(request.CurrencyType))                                        // money currency type
                    .AddTokenRequest(new TokenRequest.Builder().Type(TokenType.CardInformation).Build())    // add requested tokens
                    .Build();

                // Process event reporting
                transactionResultListener.SetProgressUpdateEvent(ProgressUpdate);
                // Reset before the start so a flag left over from an earlier transaction does not
                // end the wait immediately.
                transactionResultListener.ProcessEnded = false;
                transactionResultListener.Password = request.Password;

                // Start transaction
                vimListener.VimApi.StartTransaction(transactionParameters, transactionResultListener);

                // Spins on a thread-pool thread with no delay or timeout, so it stays busy until
                // one of the two flags changes.
                await Task.Run(() => {

                    do
                    {
                        // Wait for process end notification from listen event or request confirmation
                    }
                    while (!transactionResultListener.ProcessEnded && !transactionResultListener.ConfirmationNeeded);

                });


                // Stored even when the wait ended for confirmation, so GetLastTransactionAsync can
                // later refer back to this service id.
                lastServiceId = transactionResultListener.ServiceId;
                lastTransactionResult = transactionResultListener.GetTransactionResult();

                // Transaction response
                TransactionResponse aTransResponse = transactionResultListener.GetResponse();
                
                // Always put amount breakdown in here as the eApp relies on it. Note if the result comes back as an error
                // it does not contain an amount breakdown
                if (aTransResponse.AmountBreakdown != null)
                {
                    // The response currency is overwritten with the request currency, so the
                    // engine's own code is kept rather than converted back from the terminal's
                    // type.
                    aTransResponse.AmountBreakdown.CurrencyCode = request.CurrencyType; 
                }
                else
                {
                    // Error results carry no breakdown; the amounts from the request are returned
                    // instead, e.g. total 100 with cashback 20 comes back as 100 and 20.
                    aTransResponse.AmountBreakdown = originalAmountBreakdown;
                }

                // Thrown after the result fields are stored, so a failed purchase still updates
                // the last service id and last result.
                if (aTransResponse.ResultCode == ResultCode.Error)
                {
                    throw new EFTException(EFTException.EFTErrorCode.TransactionError, aTransResponse.EftMessage);
                }

                return aTransResponse;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Refund: same flow as a purchase, but no cashback and no fallback breakdown when the
        /// response has none; the requested amounts are stored for a signature check.
        /// </summary>
        public async Task<TransactionResponse> RefundAsync(IVIMRequest request, EFTProgressUpdate ProgressUpdate)
        {
            Logger.Log(LoggingLevel.Info, "DAL.RefundAsync()");

            if (vimListener.VimApi == null)
            {
                throw new EAException(EAException.EAErrorCode.NoVimApi, "VimApi is needed to perform this action");
            }

            try
            {
                // Stored so a signature check of this refund reports its own amounts
                originalAmountBreakdown = new AmountBreakdown() { TotalAmount = request.TotalAmount, CurrencyCode = request.CurrencyType };

                TransactionId transactionId = TransactionId.CreateNext(request.TransactionId);

                // Set refund parameters
                TransactionParameters transactionParameters = new TransactionParameters.RefundBuilder()
                    .EcrId(request.ECRId)
                    .EcrTransactionId(transactionId)
                    .Amount(request.TotalAmount)
                    .Currency(GetCurrencyType(request.CurrencyType))
                    .Build();

                // Process event reporting
                transactionResultListener.SetProgressUpdateEvent(ProgressUpdate);
                // Reset before starting so the wait below cannot finish on a previous
                // transaction's flag.
                transactionResultListener.ProcessEnded = false;
                transactionResultListener.Password = request.Password;

                // Start transaction
                vimListener.VimApi.StartTransaction(transactionParameters, transactionResultListener);

                await Task.Run(() => {

                    do
                    {
                        // Wait for process end notification from listen event or request confirmation
                    }
                    while (!transactionResultListener.ProcessEnded && !transactionResultListener.ConfirmationNeeded);
                });


                // Saved so a later reversal or status lookup refers to this refund.
                lastServiceId = transactionResultListener.ServiceId;
                lastTransactionResult = transactionResultListener.GetTransactionResult();

                // Transaction response
                TransactionResponse aTransResponse = transactionResultListener.GetResponse();
                // Left null when absent; unlike a purchase, no breakdown is filled in.
                if (aTransResponse.AmountBreakdown != null)
                {
                    aTransResponse.AmountBreakdown.CurrencyCode = request.CurrencyType;
                }

                if (aTransResponse.ResultCode == ResultCode.Error)
                {
                    throw new EFTException(EFTException.EFTErrorCode.TransactionError, aTransResponse.EftMessage);
                }

                return aTransResponse;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Reverses the last stored transaction; the request's own transaction id is not used, so
        /// the target is whatever lastTransactionResult last held.
        /// </summary>
        public async Task<TransactionResponse> ReversalAsync(IVIMRequest request, EFTProgressUpdate ProgressUpdate)
        {
            Logger.Log(LoggingLevel.Info, "DAL.ReversalAsync()");

            if (vimListener.VimApi == null)
            {
                // This check covers only the API; lastTransactionResult is still null if no
                // transaction has finished in this process, and the terminal refuses the reversal.
                throw new EAException(EAException.EAErrorCode.NoVimApi, "VimApi is needed to perform this action");
            }

            try
            {
                // Set reversal parameters
                TransactionParameters transactionParameters = new TransactionParameters.ReversalBuilder()
                    .EcrId(request.ECRId)
                    .TerminalId(lastTransactionResult?.TerminalId) // Terminal Id of transaction to be reversed
                    .TerminalTransactionId(lastTransactionResult?.TerminalTransactionId) // Transaction Id of transaction to be reversed
                    .Amount(request.TotalAmount)
                    .Build();

                // Process event reporting
                transactionResultListener.SetProgressUpdateEvent(ProgressUpdate);
                // Reset before the start so the busy-wait waits for this reversal.
                transactionResultListener.ProcessEnded = false;
                transactionResultListener.Password = request.Password;

                // Start transaction
                vimListener.VimApi.StartTransaction(transactionParameters, transactionResultListener);

                // Does not update lastServiceId or lastTransactionResult, so a second reversal
                // targets the same original transaction.
                await Task.Run(() => {

                    do
                    {
                        // Wait for process end notification from listen event or request confirmation
                    }
                    while (!transactionResultListener.ProcessEnded && !transactionResultListener.ConfirmationNeeded);
                });

                // Transaction response
                TransactionResponse aTransResponse = transactionResultListener.GetResponse();

                if (aTransResponse.ResultCode == ResultCode.Error)
                {
                    throw new EFTException(EFTException.EFTErrorCode.TransactionError, aTransResponse.EftMessage);
                }

                return aTransResponse;
            }
            catch
            {
                throw;
            }   
        }

        /// <summary>
        /// Status lookup for the last transaction, keyed by a service id chosen from the request
        /// first, then the stored one, then the listener's.
        /// </summary>
        public async Task<TransactionResponse> GetLastTransactionAsync(IVIMRequest request)
        {
            Logger.Log(LoggingLevel.Info, "DAL.GetLastTransactionAsync()");

            if (vimListener.VimApi == null)
            {
                throw new EAException(EAException.EAErrorCode.NoVimApi, "VimApi is needed to perform this action");
            }

            try
            {
                // Set the sewrviceId for this transaction. If the request does not contain one of our
                // stored service Ids from a previous transaction then we will default to a known 
                // serviceId that we hold for the last transaction.
                string refServiceId = request.EFTTransactionId;

                // Fallback order: request id, then the static last service id, then the listener's
                // current one; all three may be empty.
                if (string.IsNullOrEmpty(refServiceId))
                {
                    refServiceId = lastServiceId;
                    if (string.IsNullOrEmpty(refServiceId))
                    {
                        refServiceId = transactionResultListener.ServiceId;
                    }
                }

                // get result for last transaction - under normal circumstance the only
                // possible TransactionStatusType is LAST_RESULT
                TransactionStatusParameters tsp = new TransactionStatusParameters.Builder()
                .EcrId(request.ECRId)
                .TransactionStatusType(TransactionStatusType.LastResult)
                .ReferenceServiceId(refServiceId)
                .Build();

                // This is used to signal the calling process to wait until a response has been 
                // received from NORDIC
                transactionStatusResultListener.SetSemaphoreSlim(signal);

                // Query for status of last transaction
                vimListener.VimApi.TransactionStatus(tsp, transactionStatusResultListener);

                // wait for signal - from listener
                await signal.WaitAsync();

                // Return the response
                TransactionResponse aTransResponse = transactionStatusResultListener.GetTransactionResult();

                // An error status is raised as an exception rather than returned.
                if(aTransResponse.ResultCode == ResultCode.Error)
                {
                    throw new EFTException(EFTException.EFTErrorCode.TransactionError, aTransResponse.EftMessage);
                }

                return aTransResponse;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Completes a transaction that paused for confirmation: the answer is handed to the
        /// listener and the call waits until the process ends.
        /// </summary>
        public async Task<TransactionResponse> VerifySignatureAsync(bool signatureConfirmation)
        {
            Logger.Log(LoggingLevel.Info, "DAL.VerifySignatureAsync()");

            // The answer is set before the received flag so the listener never sees the flag
            // without a value.
            transactionResultListener.ConfirmRequest = signatureConfirmation;
            transactionResultListener.ConfirmationReceived = true;

            Logger.Log(LoggingLevel.Warning, "Confirmation received");

            // Waits only for ProcessEnded; ConfirmationNeeded is ignored here, unlike in the start
            // methods, so there is no exit without the end notification.
            await Task.Run(() => {

                do
                {
                    // Wait for process end notification from listen event or request confirmation
                }
                while (!transactionResultListener.ProcessEnded);
            });

            lastServiceId = transactionResultListener.ServiceId;
            lastTransactionResult = transactionResultListener.GetTransactionResult();

            // Transaction response
            TransactionResponse aTransResponse = transactionResultListener.GetResponse();

            // A missing breakdown or a total of zero or less is replaced with the requested
            // amounts of the purchase or refund.
            if(aTransResponse.AmountBreakdown == null || aTransResponse.AmountBreakdown.TotalAmount <= 0)
            {   
                aTransResponse.AmountBreakdown = originalAmountBreakdown;
            }

            if (aTransResponse.ResultCode == ResultCode.Error)
            {
                throw new EFTException(EFTException.EFTErrorCode.TransactionError, aTransResponse.EftMessage);
            }

            return aTransResponse;
        }

        /// <summary>
        /// Provides the JSON string associated with the last transaction performed
        /// </summary>
        /// <param name="ecrId"></param>
        /// <returns></returns>
        public async Task<string> GetLastTransactionRawAsync(string ecrId)
        {
            // Returns the ToString form of the status result; it uses only the static last service
            // id, without the request or listener fallbacks.
            Logger.Log(LoggingLevel.Info, "DAL.GetLastTransactionRawAsync()");

            if (vimListener.VimApi == null)
            {
                throw new EAException(EAException.EAErrorCode.NoVimApi, "VimApi is needed to perform this action");
            }

            try
            {
                // get result for last transaction - under normal circumstance the only
                // possible TransactionStatusType is LAST_RESULT
                TransactionStatusParameters tsp = new TransactionStatusParameters.Builder()
                .EcrId(ecrId)
                .TransactionStatusType(TransactionStatusType.LastResult)
                .ReferenceServiceId(lastServiceId)
                .Build();

                // This is used to signal the calling process to wait until a response has been 
                // received from NORDIC
                transactionStatusResultListener.SetSemaphoreSlim(signal);

                // Query for status of last transaction
                vimListener.VimApi.TransactionStatus(tsp, transactionStatusResultListener);

                // wait for signal - from listener
                await signal.WaitAsync();

                // Return the response
                TransactionResponse aTransResponse = transactionStatusResultListener.GetTransactionResult();

                if (aTransResponse.ResultCode == ResultCode.Error)
                {
                    throw new EFTException(EFTException.EFTErrorCode.TransactionError, aTransResponse.EftMessage);
                }

                return aTransResponse.ToString();
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Initiates a reconcilliation request
        /// </summary>
        /// <param name="ecrId"></param>
        /// <param name="password">answers the terminal's input requests</param>
        /// <returns></returns>
        public async Task<string> StartAdminServiceAsync(string ecrId, string password)
        {
            // Runs reconciliation.
            Logger.Log(LoggingLevel.Info, "DAL.StartAdminServiceAsync()");

            if (vimListener.VimApi == null)
            {
                throw new EAException(EAException.EAErrorCode.NoVimApi, "VimApi is needed to perform this action");
            }

            try
            {
                AdminParameters adminParameters = new AdminParameters.Builder()
                    .EcrId(ecrId)
                    .ServiceIdentification(ServiceIdentificationType.Reconcile)
                    .Build();

                // The listener must hold the semaphore before StartAdmin so an early result cannot
                // be missed.
                adminResultListener.SetSemaphoreSlim(signal);
                adminResultListener.Password = password;
                Logger.Log(LoggingLevel.Warning, string.Format("Signal set: StartAdmin; signal={0}", signal.CurrentCount));

                vimListener.VimApi.StartAdmin(adminParameters, adminResultListener);

                await signal.WaitAsync();

                Logger.Log(LoggingLevel.Warning, string.Format("Signal ended: StartAdmin; signal={0}", signal.CurrentCount));
                
            }
            catch(Exception e)
            {
                Logger.Log(LoggingLevel.Error, e.Message);
                // Every failure is rewrapped as an EFTException with only the message kept.
                throw new EFTException(EFTException.EFTErrorCode.TransactionError, e.Message);
            }

            // The service identification of the last success; after a failure it keeps the
            // previous value, or null.
            return adminResultListener.lastServiceIdentification;
        }

        /// <summary>
        /// Abort blocks until the terminal finishes stopping, so it runs on a pool thread; there is
        /// no VimApi null check.
        /// </summary>
        public async Task AbortAsync(string ecrId)
        {
            Logger.Log(LoggingLevel.Info, "DAL.AbortAsync()");

            try
            {
                // Provide all of the required parameter for the Abort method
                AbortParameters abortParameters = new AbortParameters.Builder()
                    .EcrId(ecrId)
                    .Build();

                // Start Abort process - done in new thread as this call will not return until
                // the Abort has completed and Nordic may take time to terminate the current process
                await Task.Run(() => {
                    vimListener.VimApi.Abort(abortParameters);
                });
            }
            catch
            {
                throw;
            }
        }

        #region Helper Functions

        /// <summary>
        /// convert between MelveDex and Nordic currency identification
        /// </summary>
        /// <param name="currencyCode"></param>
        /// <returns></returns>
        private CurrencyType GetCurrencyType(CurrencyCode currencyCode)
        {
            // Maps engine currencies to terminal currencies; any unlisted value falls back to SEK
            // rather than failing.
            switch (currencyCode)
            {
                case CurrencyCode.USD: return CurrencyType.USD;
                case CurrencyCode.Euro: return CurrencyType.EUR;
                case CurrencyCode.GBP: return CurrencyType.GBP;
                case CurrencyCode.Krona: return CurrencyType.SEK;
                case CurrencyCode.DKK: return CurrencyType.DKK;
                case CurrencyCode.ISK: return CurrencyType.ISK;
                case CurrencyCode.NOK: return CurrencyType.NOK;
                case CurrencyCode.HKD: return CurrencyType.HKD;
                default:
                    // An unmapped currency is sent as SEK, so its amount goes to the terminal
                    // under the wrong currency.
                    return CurrencyType.SEK;
            }
        }


        #endregion
    }
}
