using MelveDex.Engine.Core;
using MelveDex.Engine.Domain;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using Verifone.Vim.Api;
using Verifone.Vim.Api.Listeners;

namespace MelveDex.Engine.Plugin.Verifone.Nordic
{
    /// <summary>
    /// The library's VIM listener: holds the terminal's VimApi while the terminal is ready and reports each
    /// connection change to the engine.
    /// </summary>
    class VimListener : IVimListener
    {
        readonly ConnectionStatusChanged connectionStatusChanged;

        public IVimApi VimApi { get; private set; }

        public VimListener(ConnectionStatusChanged connectionStatusChanged)
        {
            this.connectionStatusChanged = connectionStatusChanged;
        }

        public void OnTerminalReady(IVimApi vimApi)
        {
            Logger.Log(LoggingLevel.Info, "VimListener.OnTerminalReady");
            VimApi = vimApi;
            connectionStatusChanged?.Invoke(true);
        }

        public void OnTerminalDisconnected()
        {
            Logger.Log(LoggingLevel.Info, "VimListener.OnTerminalDisconnected");
            VimApi = null;
            connectionStatusChanged?.Invoke(false);
        }
    }
}
