/*
 * Holds one process-wide active scenario in a static field; the setter stores value.ShallowClone()
 * rather than the passed object, and null clears it.
 */
using WelreRel.Common.Entities;

namespace WelreRel.Server.BusinessAccess.Cache {
    public static class ScenarioCache {
        private static Scenario _activeScenario;
        public static Scenario ActiveScenario {
            get { return _activeScenario; }
            set {
                if (value != null) {
                    _activeScenario = value.ShallowClone();
                }
                else {
                    _activeScenario = null;
                }
            }
        }
    }
}
