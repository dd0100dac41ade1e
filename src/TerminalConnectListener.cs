/*
 * Handles a terminal connecting to the API, and is registered by DAL.Initialize before Initialise.
 * It logs the reported terminal information and accepts the terminal on each event, with no
 * condition.
 */
using MelveDex.Engine.Core;
using MelveDex.Engine.Domain;
using Verifone.Vim.Api.Events;
using Verifone.Vim.Api.Listeners;

namespace MelveDex.Engine.Plugin.Verifone.Nordic
{
    class TerminalConnectListener : ITerminalConnectListener
    {
        public void OnTerminalConnect(TerminalConnectEvent connectEvent)
        {
            Logger.Log(LoggingLevel.Info, "TerminalConnectListener.OnTerminalConnect");

            var terminalInformation = connectEvent.TerminalInformation;

            Logger.Log(LoggingLevel.Warning, "Event Information:" + terminalInformation.ToString());

            // This reports the vendors terminal information
            connectEvent.AcceptTerminal();
        }
    }
}
