/*
 * Keeps the Bluetooth setup fields between runs: nine user-scoped strings, each empty until set,
 * stored by ApplicationSettingsBase under the property's own name and reached through the single
 * synchronized Default instance.
 */
using System.Configuration;

namespace PrineVan.Properties
{
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized makes reads and writes on this shared instance usable from several threads;
        /// changed values are written to disk only when Save is called on it.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// The indexer key is the property name by way of nameof, so renaming a property also
        /// changes its stored key, and a value saved under the old name is no longer read.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string BleWiFiSSID { get => (string)this[nameof(BleWiFiSSID)]; set => this[nameof(BleWiFiSSID)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string BleWiFiPassword { get => (string)this[nameof(BleWiFiPassword)]; set => this[nameof(BleWiFiPassword)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string BleServerIP { get => (string)this[nameof(BleServerIP)]; set => this[nameof(BleServerIP)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string BleServerPort { get => (string)this[nameof(BleServerPort)]; set => this[nameof(BleServerPort)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string BleStaticIP { get => (string)this[nameof(BleStaticIP)]; set => this[nameof(BleStaticIP)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string BleStaticGateway { get => (string)this[nameof(BleStaticGateway)]; set => this[nameof(BleStaticGateway)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string BleStaticMask { get => (string)this[nameof(BleStaticMask)]; set => this[nameof(BleStaticMask)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string BleStaticDns1 { get => (string)this[nameof(BleStaticDns1)]; set => this[nameof(BleStaticDns1)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string BleStaticDns2 { get => (string)this[nameof(BleStaticDns2)]; set => this[nameof(BleStaticDns2)] = value; }
    }
}
