/*
 * Registers the plugin's settings on the given settings service and returns that same service.
 * Each setting pairs a setting type, a label and a default value with a validation callback. The
 * validators take the raw value as object and turn it into text with ToString, so a null value
 * throws NullReferenceException before any check runs. Bad input is reported by throwing
 * ArgumentException with a message for the user, never by returning false; input that passes
 * returns true.
 */
using MelveDex.Engine.Core;
using MelveDex.Engine.Domain;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using System;
using System.Linq;
using static MelveDex.Engine.Domain.ExternalAccessoryManagement.Setting;

namespace MelveDex.Engine.Plugin.Verifone.Nordic
{
    static class Settings
    {
        /// <summary>
        /// Adds seven settings in this order and returns the service it was given. Version,
        /// software name, manufacturer and serial number are created with canBeEdited false, while
        /// Merchant ID and Password keep the constructor's default for that argument.
        /// </summary>
        internal static ISettingsService CreateSettings(ISettingsService settingsService)
        {
            settingsService.AddSetting(new Setting(SettingType.DescriptionText, "Plugin Description", "Verifone Nordic communicates through a local library and can use WiFi, Moblie Data or Bluetooth for connection to the terminal", DataType.String, value => false, true, false, true));
            settingsService.AddSetting(new Setting(SettingType.ID, "Merchant ID", "123ABC", validate: ValidateMerchantId));
            settingsService.AddSetting(new Setting(SettingType.VERSION, "Software Version", "1.2.4 build 8", validate: ValidateString, canBeEdited: false));
            settingsService.AddSetting(new Setting(SettingType.ECRNAME, "Software Name", "MyEcrSoftware", validate: ValidateString, canBeEdited: false));
            settingsService.AddSetting(new Setting(SettingType.ECRMANUFACTURER, "Software Manufacturer", "My Company inc.", validate: ValidateString, canBeEdited: false));
            settingsService.AddSetting(new Setting(SettingType.SERIALNUMBER, "Serial Number", "MyGlobalUniqueEcrID: 132-456-789", validate: ValidateString, canBeEdited: false));
            settingsService.AddSetting(new Setting(SettingType.Password, "Password", "1234", validate: ValidateString));

            return settingsService;
        }

        private static bool ValidateIP(object value)
        {
            Logger.Log(LoggingLevel.TraceDetailed, "Validating IP address");

            var ip = value.ToString();
            if (string.IsNullOrWhiteSpace(ip))
            {
                throw new ArgumentException("IP address can't be empty.");
            }

            var ipAddressSections = ip.Split('.');
            if (ipAddressSections.Length != 4)
            {
                throw new ArgumentException("IP address needs to be four integer values (0..254), separated by dots.");
            }
            if (!ipAddressSections.All(r => byte.TryParse(r, out var convertedValue)))
            {
                throw new ArgumentException("IP address needs to be four integer values (0..254), separated by dots.");
            }
            return true;
        }

        /// <summary>
        /// Accepts integers from 1 through ushort.MaxValue (65535). For example "8080" returns
        /// true, "0" throws at the first range check, "70000" throws at the upper bound and "80a"
        /// throws at the parse.
        /// </summary>
        private static bool ValidatePort(object value)
        {
            Logger.Log(LoggingLevel.TraceDetailed, "Validate Port");

            if (!int.TryParse(value.ToString(), out var port))
            {
                throw new ArgumentException("Port has to be an integer value.");
            }
            if (port <= 0)
            {
                throw new ArgumentException("Port can't be a negative number.");
            }
            if (port > ushort.MaxValue)
            {
                throw new ArgumentException("Port can't be bigger than " + ushort.MaxValue + ".");
            }
            return true;
        }

        /// <summary>
        /// Zero and every positive integer pass, so "0" is a valid timeout. Negative numbers and
        /// text such as "5s" throw.
        /// </summary>
        private static bool ValidateTimeout(object value)
        {
            Logger.Log(LoggingLevel.TraceDetailed, "Validate Timeout");

            if (!int.TryParse(value.ToString(), out var timeout))
            {
                throw new ArgumentException("Timeout has to be an integer value.");
            }
            if (timeout < 0)
            {
                throw new ArgumentException("Timeout can't be a negative number.");
            }
            return true;
        }

        /// <summary>
        /// Never reads its argument, so every value passes, null included.
        /// </summary>
        private static bool ValidateMerchantId(object value)
        {
            return true;
        }

        /// <summary>
        /// Like ValidateMerchantId, it accepts any value without reading it.
        /// </summary>
        private static bool ValidateVersion(object value)
        {
            return true;
        }

        /// <summary>
        /// Used for the fixed text settings and the password. It accepts any value, empty text
        /// included.
        /// </summary>
        private static bool ValidateString(object value)
        {
            return true;
        }
    }
}
