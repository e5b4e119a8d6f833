/*
 * Decides whether intra communication is allowed by reading the "intraCommunicationAllowed"
 * setting from the "welreRel.common" configuration section the first time the property is read.
 * The result is cached in a static field, and a flag marks it as loaded, so later reads skip
 * configuration entirely. If the section or key is missing, the value is unparseable, or any
 * exception occurs, the answer falls back to true and a warning is logged where applicable.
 */
using System;
using WelreRel.Common.Helpers;
using WelreRel.Common.Server;

namespace WelreRel.Common.Server.Helpers
{
    public static class IntraCommunicationHelper   {

        private static bool _intraCommunicationAllowed = true;
        private static bool _intraCommunicationSet = false;
        private static readonly Object _lock = new Object();

        public static bool IntraCommunicationAllowed  {
            get   {
                // The lock keeps the one-time load and the flag update together, so concurrent
                // first readers load configuration only once.
                lock (_lock)  {
                    // Once set, the flag is never cleared, so configuration changes made after the
                    // first read are not seen.
                    if (!_intraCommunicationSet)  {

                        // Get config-setting, default to true
                        try  {
                            var section = ConfigHelper.GetSection("welreRel.common");
                            if (section != null)  {

                                var configSetting = section.GetValue("intraCommunicationAllowed");
                                if (configSetting != null)  {

                                    bool parsedValue = true;
                                    bool success = bool.TryParse(configSetting, out parsedValue);

                                    // On a failed parse the field keeps its initial true, so only
                                    // a warning results.
                                    if (success)  {
                                        _intraCommunicationAllowed = parsedValue;
                                    }  else  {
                                        string logMessage = string.Format("Could not parse intraCommunicationAllowed in configuration section welreRel.common. Intra Communication is set to allowed={0}.", parsedValue);
                                        LogHelper.Logger.LogWarning("Common - Helper Operation", logMessage);
                                    }
                                }  else  {
                                    string logMessage = string.Format("Could not find intraCommunicationAllowed in configuration section welreRel.common. Intra Communication will be enabled.");
                                    LogHelper.Logger.LogWarning("Common - Helper Operation", logMessage);
                                }
                                // Marked loaded even when the key was absent or unparseable, so
                                // the warning is logged only once.
                                _intraCommunicationSet = true;
                            } else {
                                string logMessage = string.Format("Could not find configuration section welreRel.common. The section is probably missing.");
                                LogHelper.Logger.LogWarning("Common - Helper Operation", logMessage);
                                _intraCommunicationAllowed = true;
                                _intraCommunicationSet = true;
                            }

                        }  catch  {
                            _intraCommunicationAllowed = true;
                            _intraCommunicationSet = true;
                        }
                    }
                    return _intraCommunicationAllowed;
                }
            }
        }
    }
}
