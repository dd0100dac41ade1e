/*
 * Turns Verifone VIM transaction results into the engine's TransactionResponse. Success results
 * become Successfull/Authorized responses with amounts, identifiers, card data and receipts.
 * Failure results go through ErrorTypeCheck to get a result code and authorization status, and
 * their error text becomes the EFT message. Each Build method replaces the shared
 * transactionResponse field with a new object, fills it and returns it, so two calls running at
 * once on one instance would overwrite each other's work. Receipts are built after the status
 * fields are set, and the currency code is read from the first receipt's text last of all.
 */
using Verifone.Vim.Api;
using Verifone.Vim.Api.Results;
using System;
using System.Collections.Generic;
using MelveDex.Engine.Core;
using MelveDex.Engine.Domain;
using MelveDex.Engine.Domain.EFT;
using System.Text.RegularExpressions;
using Verifone.Vim.Api.Common.Receipt;
using Receipt = Verifone.Vim.Api.Common.Receipt.Receipt;
using DocumentType = Verifone.Vim.Api.Common.DocumentType;
using FailureErrorType = Verifone.Vim.Api.Common.FailureErrorType;

namespace MelveDex.Engine.Plugin.Verifone.Nordic
{
    class TransactionResponseBuilder
    {
        /// <summary>
        /// Holds the response being built. Each Build method reassigns it at the start, and the
        /// private helpers write into the instance passed to them.
        /// </summary>
        TransactionResponse transactionResponse;
        /// <summary>
        /// Sets Successfull and Authorized first, then copies each optional field only when the
        /// source has it; anything absent keeps the TransactionResponse default. When
        /// PaymentInstrumentData is present, its CardData must be non-null, because CardData is
        /// read without a check.
        /// </summary>
        public TransactionResponse BuildSuccessfulTransactionResponse(TransactionResult result)
        {
            transactionResponse = new TransactionResponse();

            transactionResponse.ResultCode = ResultCode.Successfull;
            transactionResponse.AuthorizationStatus = AuthorizationStatus.Authorized;
            // The source value is turned into text and matched case-insensitively, so a value
            // whose text is Purchase becomes "PURCHASE" and maps to Payment.
            transactionResponse.TransactionType = GetTransactionType(result.TransactionType.ToString());
            // This must come before the currency assignment at the end, which writes into this
            // breakdown object; without it that assignment would have no breakdown to write into.
            transactionResponse.AmountBreakdown = CreateAmountBreakdown(result);
            if (result.EcrId != null)
                transactionResponse.TransactionId = result.EcrId;
            if (result.ServiceId != null)
                transactionResponse.EFTTransactionId = result.ServiceId;
            // AuthenticationMethod is nullable. Only a present value is mapped, so a missing one
            // leaves VerificationMethod at its default.
            if (result.AuthenticationMethod.HasValue)
                transactionResponse.VerificationMethod = GetVerificationMethod(result.AuthenticationMethod.ToString());
            if (result.PaymentInstrumentData != null)
            {
                transactionResponse.TenderType = GetTenderType(result.PaymentInstrumentData.CardData.PaymentBrand);
                transactionResponse.MaskedCardNumber = result.PaymentInstrumentData.CardData.MaskedPan;
                transactionResponse.CardIssuer = result.PaymentInstrumentData.CardData.PaymentBrand;
            }
            // The receipt helpers receive the partly built response, so the status fields set
            // above are already visible to the ReceiptService mandatory-print checks.
            CreateReceipts(result.Receipts, transactionResponse);
            // Currency is read from the first receipt's plain text when it is a text receipt.
            // Receipts must not be null here.
            if(result.Receipts.Count != 0 && result.Receipts[0].Content.Format == ReceiptFormatType.Text)
                transactionResponse.AmountBreakdown.CurrencyCode = GetCurrencyCodeFromReceipt(result.Receipts[0].Content.Text.PlainText);
            return transactionResponse;
        }

        /// <summary>
        /// An empty AmountBreakdown is created up front because failure results carry no amounts,
        /// but the currency assignment below still writes into it. ErrorTypeCheck sets the status
        /// fields first. An error type outside its three groups leaves ResultCode and
        /// AuthorizationStatus unset.
        /// </summary>
        public TransactionResponse BuildUnSuccessfulTransactionResponse(TransactionFailureResult result)
        {
            transactionResponse = new TransactionResponse();
            transactionResponse.AmountBreakdown = new AmountBreakdown();
            var error = result.Error;

            ErrorTypeCheck(error, transactionResponse);
            
            transactionResponse.TransactionType = GetTransactionType(result.TransactionType.ToString());
            if (result.AdditionalReason != null) //Error on terminal side
            {
                // The error's text and the terminal's reason are joined with ": ". For example,
                // Aborted with the reason "User cancelled" gives "Aborted: User cancelled", which
                // is both logged and stored as EftMessage.
                Logger.Log(LoggingLevel.Error, error.ToString() + ": " + result.AdditionalReason);
                transactionResponse.EftMessage = (error.ToString() + ": " + result.AdditionalReason);
            }
            else // Error on Ecr side
            {
                Logger.Log(LoggingLevel.Error, error.ToString());
                transactionResponse.EftMessage = (error.ToString());
            }
            if (result.EcrId != null)
                transactionResponse.TransactionId = result.EcrId;
            if (result.ServiceId != null)
                transactionResponse.EFTTransactionId = result.ServiceId;


            if (result.PaymentInstrumentData != null)
            {
                transactionResponse.TenderType = GetTenderType(result.PaymentInstrumentData.CardData.PaymentBrand);
                transactionResponse.MaskedCardNumber = result.PaymentInstrumentData.CardData.MaskedPan;
                transactionResponse.CardIssuer = result.PaymentInstrumentData.CardData.PaymentBrand;
            }
            // Runs after ErrorTypeCheck, so the mandatory-print checks see the failure status
            // instead of defaults.
            CreateReceipts(result.Receipts, transactionResponse);

            // An empty receipt list, or a first receipt that is not text, leaves CurrencyCode at
            // the new breakdown's default.
            if (result.Receipts.Count != 0 && result.Receipts[0].Content.Format == ReceiptFormatType.Text)
                transactionResponse.AmountBreakdown.CurrencyCode = GetCurrencyCodeFromReceipt(result.Receipts[0].Content.Text.PlainText);

            return transactionResponse;
        }

        /// <summary>
        /// Branches on IsTransactionSuccess and repeats, member for member, the mapping of the
        /// TransactionResult and TransactionFailureResult overloads above, so a change to either of
        /// those needs the same change here. The preallocated breakdown is replaced on the success
        /// branch and kept on the failure branch.
        /// </summary>
        public TransactionResponse BuildSuccessfulTransactionResponse(TransactionStatusResult statusResult)
        {
            transactionResponse = new TransactionResponse();
            transactionResponse.AmountBreakdown = new AmountBreakdown();

            if (statusResult.IsTransactionSuccess)
            {
                // Only the result that matches IsTransactionSuccess is read; the other member of
                // statusResult is not touched.
                var result = statusResult.TransactionResult;

                transactionResponse.ResultCode = ResultCode.Successfull;
                transactionResponse.AuthorizationStatus = AuthorizationStatus.Authorized;
                transactionResponse.TransactionType = GetTransactionType(result.TransactionType.ToString());
                transactionResponse.AmountBreakdown = CreateAmountBreakdown(result);
                if (result.EcrId != null)
                    transactionResponse.TransactionId = result.EcrId;
                if (result.ServiceId != null)
                    transactionResponse.EFTTransactionId = result.ServiceId;
                if (result.AuthenticationMethod.HasValue)
                    transactionResponse.VerificationMethod = GetVerificationMethod(result.AuthenticationMethod.ToString());

                if (result.PaymentInstrumentData != null)
                {
                    transactionResponse.TenderType = GetTenderType(result.PaymentInstrumentData.CardData.PaymentBrand);
                    transactionResponse.MaskedCardNumber = result.PaymentInstrumentData.CardData.MaskedPan;
                    transactionResponse.CardIssuer = result.PaymentInstrumentData.CardData.PaymentBrand;
                }
                CreateReceipts(result.Receipts, transactionResponse);
                
                if (result.Receipts.Count != 0 && result.Receipts[0].Content.Format == ReceiptFormatType.Text)
                    transactionResponse.AmountBreakdown.CurrencyCode = GetCurrencyCodeFromReceipt(result.Receipts[0].Content.Text.PlainText);
            }
            else
            {
                // Same steps as the failure overload: status from ErrorTypeCheck, then the
                // message, then identifiers, card data, receipts and currency, in that order.
                var result = statusResult.TransactionFailureResult;
                var error = result.Error;

                ErrorTypeCheck(error, transactionResponse);

                transactionResponse.TransactionType = GetTransactionType(result.TransactionType.ToString());
                if (result.AdditionalReason != null) //Error on terminal side
                {
                    Logger.Log(LoggingLevel.Error, error.ToString() + ": " + result.AdditionalReason);
                    transactionResponse.EftMessage = (error.ToString() + ": " + result.AdditionalReason);
                }
                else // Error on Ecr side
                {
                    Logger.Log(LoggingLevel.Error, error.ToString());
                    transactionResponse.EftMessage = (error.ToString());
                }
                if (result.EcrId != null)
                    transactionResponse.TransactionId = result.EcrId;
                if (result.ServiceId != null)
                    transactionResponse.EFTTransactionId = result.ServiceId;


                if (result.PaymentInstrumentData != null)
                {
                    transactionResponse.TenderType = GetTenderType(result.PaymentInstrumentData.CardData.PaymentBrand);
                    transactionResponse.MaskedCardNumber = result.PaymentInstrumentData.CardData.MaskedPan;
                    transactionResponse.CardIssuer = result.PaymentInstrumentData.CardData.PaymentBrand;
                }
                CreateReceipts(result.Receipts, transactionResponse);

                if (result.Receipts.Count != 0 && result.Receipts[0].Content.Format == ReceiptFormatType.Text)
                    transactionResponse.AmountBreakdown.CurrencyCode = GetCurrencyCodeFromReceipt(result.Receipts[0].Content.Text.PlainText);
            }
            return transactionResponse;
        }

        /// <summary>
        /// Used when the status query itself failed. The result code is always Error, and only
        /// EftMessage is filled; authorization status, identifiers and receipts stay at their
        /// defaults.
        /// </summary>
        public TransactionResponse BuildUnSuccessfulTransactionResponse(TransactionStatusFailureResult statusResult)
        {
            var error = statusResult.Error;

            transactionResponse = new TransactionResponse();
            transactionResponse.AmountBreakdown = new AmountBreakdown();

            transactionResponse.ResultCode = ResultCode.Error;

            if (statusResult.AdditionalReason != null) //Error on terminal side
            {
                Logger.Log(LoggingLevel.Error, error.ToString() + ": " + statusResult.AdditionalReason);
                transactionResponse.EftMessage = (error.ToString() + ": " + statusResult.AdditionalReason);
            }
            else // Error on Ecr side
            {
                Logger.Log(LoggingLevel.Error, error.ToString());
                transactionResponse.EftMessage = (error.ToString());
            }

            return transactionResponse;
        }

        /// <summary>
        /// Zero amounts are skipped and keep the breakdown's default. For example, authorized 100,
        /// cashback 0 and tip 5 set TotalAmount to 100 and TipAmount to 5, and leave CashbackAmount
        /// unset.
        /// </summary>
        private AmountBreakdown CreateAmountBreakdown(TransactionResult result)
        {
            AmountBreakdown amountBreakdown = new AmountBreakdown();
            if (result.AuthorizedAmount != 0)
            {
                amountBreakdown.TotalAmount = result.AuthorizedAmount;
            }
            if (result.CashbackAmount != 0)
            {
                amountBreakdown.CashbackAmount = result.CashbackAmount;
            }
            if (result.TipAmount != 0)
            {
                amountBreakdown.TipAmount = result.TipAmount;
            }
            return amountBreakdown;
        }

        /// <summary>
        /// Goes through every receipt in list order. Each one replaces MerchantReceipt or
        /// CustomerReceipt, so a later receipt of the same kind overwrites an earlier one. A
        /// non-text receipt keeps the empty text, which CreateReceipt turns into a receipt with one
        /// empty line.
        /// </summary>
        private void CreateReceipts(List<Receipt> receipts, TransactionResponse transactionResponse)
        {
            foreach (var receipt in receipts)
            {
                var docType = receipt.DocumentType;
                var sign = receipt.SignatureRequired;
                Logger.Log(LoggingLevel.InfoDetailed, string.Format("Receipt type:{0}, Signature:{1}", docType.ToString(), sign.ToString()));
                var receiptContent = receipt.Content;
                string receiptText = string.Empty;

                if (receiptContent.Format == ReceiptFormatType.Text)
                {
                    receiptText = receiptContent.Text.PlainText;
                    Logger.Log(LoggingLevel.InfoBlock, "ReceiptText: " + receiptText);
                }

                // Any document type other than Merchant is stored as the customer receipt.
                if (docType == DocumentType.Merchant)
                    transactionResponse.MerchantReceipt = CreateReceipt(docType, receiptText, ReceiptService.CheckIfMandatoryToPrintMerchantReceipt(transactionResponse));
                else
                    transactionResponse.CustomerReceipt = CreateReceipt(docType, receiptText, ReceiptService.CheckIfMandatoryToPrintCustomerReceipt(transactionResponse));
            }
        }

        /// <summary>
        /// Splits on "\n" only and keeps empty entries. For example "A\r\nB\n" gives the lines
        /// "A\r", "B" and "", so carriage returns stay in the lines and a trailing newline adds a
        /// blank last line.
        /// </summary>
        public Domain.EFT.Receipt CreateReceipt(DocumentType documentType , string plainTextReceipt, bool mandatory)
        {
            ReceiptType type = ReceiptType.Customer;
            if (documentType.Equals(DocumentType.Merchant))
            {
                type = ReceiptType.Merchant;
            }

            var receipt = new Domain.EFT.Receipt(type, mandatory);
            var lines = plainTextReceipt.Split(new string[] { "\n" }, StringSplitOptions.None);
            foreach (var line in lines)
            {
                receipt.Lines.Add(new ReceiptLine { Line = line});
            }

            return receipt;
        }

        /// <summary>
        /// The pattern looks for the word TOTALT, skips any whitespace after it and captures the
        /// run of uppercase letters that follows, so "TOTALT SEK 100,00" captures "SEK". The loop
        /// returns on its first match, so later matches are ignored. If the lookup throws, a
        /// warning is logged and Unknown is returned; no match at all also gives Unknown.
        /// </summary>
        public CurrencyCode GetCurrencyCodeFromReceipt(string receipt)
        {
            var regStr = @".*TOTALT\s*([A-Z]*)";

            foreach (Match m in Regex.Matches(receipt, regStr))
            {
                try
                {
                    return CurrencyCodeService.Instance.GetCurrencyCode(m.Groups[1].Value);
                }
                catch
                {
                    Logger.Log(LoggingLevel.Warn, "could not parse receipt to get currency code");
                    return CurrencyCode.Unknown;
                }
            }

            return CurrencyCode.Unknown;
        }
        /// <summary>
        /// Sorts failure types into three outcomes. Being unable to go online or a referral request
        /// counts as a completed decline. Cancellations, conflicting amounts and aborts count as
        /// completed cancels. Connection, processing, limit and other failures give Error with
        /// TransationError. Any other value matches no branch and leaves both fields as they were.
        /// </summary>
        private void ErrorTypeCheck(FailureErrorType errorType, TransactionResponse transactionResponse)
        {
            if (errorType == FailureErrorType.UnableToGoOnline || errorType == FailureErrorType.ReferralRequested)
            {
                transactionResponse.ResultCode = ResultCode.Successfull;
                transactionResponse.AuthorizationStatus = AuthorizationStatus.Declined;
            }
            else if (errorType == FailureErrorType.TransactionCancelled
                || errorType == FailureErrorType.CancellationRequestExpired
                || errorType == FailureErrorType.CancellationRequestWasRejected
                || errorType == FailureErrorType.ConflictingAmounts
                || errorType == FailureErrorType.Aborted)
            {
                transactionResponse.ResultCode = ResultCode.Successfull;
                transactionResponse.AuthorizationStatus = AuthorizationStatus.Cancelled;
            }
            else if (errorType == FailureErrorType.ConnectionError
                || errorType == FailureErrorType.CardProcessingFailure
                || errorType == FailureErrorType.AmountOverTheLimit
                || errorType == FailureErrorType.Complication
                || errorType == FailureErrorType.UnsupportedMethod
                || errorType == FailureErrorType.Failed
                || errorType == FailureErrorType.InvalidRequest
                || errorType == FailureErrorType.Other)
            {
                transactionResponse.ResultCode = ResultCode.Error;
                transactionResponse.AuthorizationStatus = AuthorizationStatus.TransationError;
            }
        }
        /// <summary>
        /// Codes with no matching case fall to TransationError, and so does null, since a switch on
        /// a null string goes to the default case.
        /// </summary>
        private AuthorizationStatus GetAuthorizationStatus(string status)
        {
            switch (status)
            {
                case "010010": // online approval
                    return AuthorizationStatus.Authorized;
                case "020011": // offline approval
                    return AuthorizationStatus.Authorized;
                case "020060":
                    return AuthorizationStatus.Authorized;
                case "4":
                    return AuthorizationStatus.Rejected;
                case "5":
                    return AuthorizationStatus.Declined;
                case "6":
                    return AuthorizationStatus.Cancelled;
                default:
                    return AuthorizationStatus.TransationError;
            }
        }

        /// <summary>
        /// The text is uppercased before matching, so "OnlinePin" becomes "ONLINEPIN" and maps to
        /// OnlinePin. Any text not spelled exactly like a case, underscores included, gives
        /// Unknown.
        /// </summary>
        private EFTVerificationMethod GetVerificationMethod(string method)
        {
            switch (method.ToUpper())
            {
                case "SIGNATURECAPTURE":
                    return EFTVerificationMethod.SignatureCapture;
                case "ONLINEPIN":
                    return EFTVerificationMethod.OnlinePin;
                case "OFFLINEPIN":
                    return EFTVerificationMethod.OfflinePin;
                case "PIN_OFFLINE_AND_SIGNATURE":
                    return EFTVerificationMethod.ComboOfflinePinAndSignatureCapture;
                case "PIN_ONLINE_AND_SIGNATURE":
                    return EFTVerificationMethod.ComboOnlinePinAndSignatureCapture;
                case "NO_CVM":
                    return EFTVerificationMethod.NoCVM;
                default:
                    return EFTVerificationMethod.Unknown;
            }
        }
        /// <summary>
        /// Sorts the card brand text: Maestro and VisaElectron are Debit, MasterCard and Visa are
        /// Credit, and GiftCard is GiftCard. "0" and every other text give Card. The brand must not
        /// be null, because ToUpper is called on it.
        /// </summary>
        private TenderType GetTenderType(string tenderType)
        {
            switch (tenderType.ToUpper())
            {
                case "0":
                    return TenderType.Card;
                case "MAESTRO":
                    return TenderType.Debit;
                case "MASTERCARD":
                    return TenderType.Credit;
                case "VISAELECTRON":
                    return TenderType.Debit;
                case "VISA":
                    return TenderType.Credit;
                case "GIFTCARD":
                    return TenderType.GiftCard;
                default:
                    return TenderType.Card;

            }
        }
        /// <summary>
        /// Matching is case-insensitive: Purchase maps to Payment, Reversal to Void and Refund to
        /// Refund. Any other text gives Unknown.
        /// </summary>
        private TransactionType GetTransactionType(string transactionType)
        {
            switch (transactionType.ToUpper())
            {
                case "PURCHASE":
                    return TransactionType.Payment;
                case "REVERSAL":
                    return TransactionType.Void;
                case "REFUND":
                    return TransactionType.Refund;
                default:
                    return TransactionType.Unknown;

            }
        }
    }
}
