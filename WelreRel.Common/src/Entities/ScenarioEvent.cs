using System;

namespace WelreRel.Common.Entities
{
    /// <summary>
    /// Provides information about a scenario event
    /// </summary>
    public class ScenarioEvent
    {
        #region Members

        /// <summary>
        /// Gets or sets the date of the scenario event
        /// </summary>
        public DateTime Date { get; set; }

        /// <summary>
        /// Gets or sets the scenario to which the event belongs
        /// </summary>
        public Scenario Scenario { get; set; }

        /// <summary>
        /// Gets or sets the source of the event, e.g. the user
        /// </summary>
        public string Source { get; set; }

        #endregion
    }
}
