/*
 * Keeps a fixed table of server settings, each keyed by a legacy XML location paired with the
 * newer dotted key and mapped to its default value. Lookups accept either the legacy child name or
 * the new key, ignoring case, and take the first match. Legacy values themselves are read from old
 * XML config files through CommonSetupHelper.ReadConfigurationFileSetting.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Oblatix.ManicTime.ServerWizard.CommonSettings
{
    public static class DefaultSettings
    {
        /// <summary>
        /// Parent element and child name of a setting in a legacy XML config. Equals is not
        /// overridden, so two instances with the same names are different dictionary keys.
        /// </summary>
        public class LegacyConfigKeyMap
        {
            public string ParentNode { get; }
            public string ChildNode { get; }

            public LegacyConfigKeyMap(string parentNode, string childNode)
            {
                ParentNode = parentNode;
                ChildNode = childNode;
            }

            /// <summary>
            /// Empty names, used for settings that have no legacy counterpart.
            /// </summary>
            public static LegacyConfigKeyMap Default = new LegacyConfigKeyMap(string.Empty, string.Empty);
        }

        private static Tuple<LegacyConfigKeyMap, string> CreateKeyMappingEntry(LegacyConfigKeyMap oldKey, string newKey)
        {
            return new Tuple<LegacyConfigKeyMap, string>(oldKey, newKey);
        }

        /// <summary>
        /// Rows with the same names can coexist because keys compare by instance; a lookup returns
        /// whichever matching row comes first in enumeration.
        /// </summary>
        public static ReadOnlyDictionary<Tuple<LegacyConfigKeyMap, string>, string> Entries = new ReadOnlyDictionary<Tuple<LegacyConfigKeyMap, string>, string>(new Dictionary<Tuple<LegacyConfigKeyMap, string>,string>()
        {
            {CreateKeyMappingEntry(new LegacyConfigKeyMap("appSettings", "Protocol"), "web.host.protocol"), "http"},
            {CreateKeyMappingEntry(new LegacyConfigKeyMap("appSettings", "HostName"), "web.host.hostName"), "+"},
            {CreateKeyMappingEntry(new LegacyConfigKeyMap("appSettings", "PortNumber"), "web.host.portNumber"), "8080"},
            {CreateKeyMappingEntry(new LegacyConfigKeyMap("appSettings", "VirtualDir"), "web.host.virtualDir"), ""},

            {CreateKeyMappingEntry(new LegacyConfigKeyMap("appSettings", "AutomaticVersionCheckEnabled"), "automaticVersionCheck.enabled"), "true"},
            {CreateKeyMappingEntry(new LegacyConfigKeyMap("appSettings", "LoggingLevel"), "applicationLog.level"), "2"},
            {CreateKeyMappingEntry(new LegacyConfigKeyMap("appSettings", "MaxProfilerLogSize"), "profiler.maxLogSize"), "0"},
            {CreateKeyMappingEntry(new LegacyConfigKeyMap("appSettings", "ServiceName"), "service.name"), "ManicTime Server"},

            {CreateKeyMappingEntry(new LegacyConfigKeyMap("appSettings", "AutomaticVersionCheckEnabled"), "automaticVersionCheck.enabled"), "true"},
            {CreateKeyMappingEntry(new LegacyConfigKeyMap("appSettings", "MinActivityDate"), "postChanges.minActivityDate"), null},

            {CreateKeyMappingEntry(LegacyConfigKeyMap.Default, "web.authentication.type"), "Windows"},
        });

        /// <summary>
        /// Returns false only when reading throws, as for a missing file or bad XML. A setting
        /// absent from the file gives true with a null result.
        /// </summary>
        public static bool TryGetOldConfigurationEntry(string fileName, LegacyConfigKeyMap key, out string result)
        {
            try
            {
                result = CommonSetupHelper.ReadConfigurationFileSetting(fileName, key.ParentNode, key.ChildNode);
            }
            catch (Exception)
            {
                result = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Not found is detected by comparing with the default pair, whose key is null. A match
        /// returns true even when its default is null: MinActivityDate or
        /// postChanges.minActivityDate gives true and null, while PortNumber or web.host.portNumber
        /// gives true and 8080. A null key matches nothing.
        /// </summary>
        public static bool TryGetDefaultValueEntry(string key, out string result)
        {
            try
            {
                var value = Entries.FirstOrDefault(x => x.Key.Item1.ChildNode.Equals(key, StringComparison.OrdinalIgnoreCase) || x.Key.Item2.Equals(key, StringComparison.OrdinalIgnoreCase));
                if (value.Equals(default(KeyValuePair<Tuple<LegacyConfigKeyMap, string>, string>)))
                {
                    result = null;
                    return false;
                }
                result = value.Value;
            }
            catch (Exception)
            {
                result = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Gives null both for an unknown key and for a key whose default is null;
        /// TryGetDefaultValueEntry tells the two apart.
        /// </summary>
        public static string GetDefaultValueEntry(string key)
        {
            try
            {
                var value = Entries.FirstOrDefault(x => x.Key.Item1.ChildNode.Equals(key, StringComparison.OrdinalIgnoreCase) || x.Key.Item2.Equals(key, StringComparison.OrdinalIgnoreCase));
                return value.Value;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
