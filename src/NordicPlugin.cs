/*
 * Every engine call goes straight to one DAL object that is created with the plug-in, so all calls
 * share that object's state. The constructor keeps whatever Settings.CreateSettings returns for
 * the engine's settings service, and Value reads each setting only at call time, so a change takes
 * effect on the next call. Pairing sends five setting values. Unpair, abort and the raw
 * last-transaction query send the ID setting, and reconciliation sends ID and Password.
 * Transaction calls send a request that arrives already built, together with the progress
 * callback.
 */
using System.Threading.Tasks;
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using static MelveDex.Engine.Domain.ExternalAccessoryManagement.Setting;

namespace MelveDex.Engine.Plugin.Verifone.Nordic
{
    /// <summary>
    /// The plug-in that the engine loads: it registers the settings and hands each job on to the DAL, with the
    /// settings read when the job is called.
    /// </summary>
    public class NordicPlugin
    {
        /// <summary>
        /// Holds the service that Settings.CreateSettings returned, which may not be the one passed
        /// in.
        /// </summary>
        readonly ISettingsService settingsService;
        readonly DAL dal = new DAL();

        public NordicPlugin(ISettingsService settingsService)
        {
            this.settingsService = Settings.CreateSettings(settingsService);
        }

        public void Initialize(ConnectionStatusChanged connectionStatusChanged) => dal.Initialize(connectionStatusChanged);

        public void Cleanup() => dal.Cleanup();

        /// <summary>
        /// Arguments are positional, in this order: VERSION, ECRNAME, ECRMANUFACTURER, ID,
        /// SERIALNUMBER.
        /// </summary>
        public Task<bool> PairAsync() => dal.Login(Value(SettingType.VERSION), Value(SettingType.ECRNAME),
            Value(SettingType.ECRMANUFACTURER), Value(SettingType.ID), Value(SettingType.SERIALNUMBER));

        public Task<bool> UnpairAsync() => dal.Logout(Value(SettingType.ID));

        public Task<TransactionResponse> PurchaseAsync(IVIMRequest request, EFTProgressUpdate progressUpdate) => dal.PurchaseAsync(request, progressUpdate);

        public Task<TransactionResponse> RefundAsync(IVIMRequest request, EFTProgressUpdate progressUpdate) => dal.RefundAsync(request, progressUpdate);

        public Task<TransactionResponse> ReversalAsync(IVIMRequest request, EFTProgressUpdate progressUpdate) => dal.ReversalAsync(request, progressUpdate);

        /// <summary>
        /// Carries only the yes or no answer, with no request and no setting.
        /// </summary>
        public Task<TransactionResponse> VerifySignatureAsync(bool signatureConfirmation) => dal.VerifySignatureAsync(signatureConfirmation);

        public Task AbortAsync() => dal.AbortAsync(Value(SettingType.ID));

        public Task<TransactionResponse> GetLastTransactionAsync(IVIMRequest request) => dal.GetLastTransactionAsync(request);

        public Task<string> GetLastTransactionRawAsync() => dal.GetLastTransactionRawAsync(Value(SettingType.ID));

        /// <summary>
        /// Reconciliation runs as the admin service, started with the ECR id and the password.
        /// </summary>
        public Task<string> ReconcileAsync() => dal.StartAdminServiceAsync(Value(SettingType.ID), Value(SettingType.Password));

        string Value(SettingType type) => settingsService.GetValue(type);
    }
}
