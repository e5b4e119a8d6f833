using WelreRel.Common.Entities.Abstract;

namespace WelreRel.Common.Entities
{
    /// <summary>
    /// Carries where an action came from; the static presets return a new instance on each read, so
    /// changing one never affects another caller.
    /// </summary>
    public class ActionMetadata
    {
        /// <summary>
        /// A <see cref="ActionMetadata"/> instance with its <see cref="Origin"/> property set to <see cref="ActionOriginType.StateDiffDetection"/>
        /// </summary>
        public static ActionMetadata StateDiff
        {
            get
            {
                return new ActionMetadata() { Origin = ActionOriginType.StateDiffDetection };
            }
        }

        /// <summary>
        /// A <see cref="ActionMetadata"/> instance with its <see cref="Origin"/> property set to <see cref="ActionOriginType.NotificationFromExternal"/>
        /// </summary>
        public static ActionMetadata Notification
        {
            get
            {
                return new ActionMetadata() { Origin = ActionOriginType.NotificationFromExternal };
            }
        }

        /// <summary>
        /// A empty <see cref="ActionMetadata"/> instance.
        /// </summary>
        public static ActionMetadata Empty
        {
            get
            {
                return new ActionMetadata();
            }
        }

        /// <summary>
        /// A <see cref="ActionMetadata"/> instance which represents a generic REST origin.
        /// </summary>
        public static ActionMetadata REST
        {
            get
            {
                return new ActionMetadata()
                {
                    Origin = ActionOriginType.REST
                };
            }
        }

        /// <summary>
        /// A <see cref="ActionMetadata"/> instance which represents a generic WCF origin.
        /// </summary>
        public static ActionMetadata WCF
        {
            get
            {
                return new ActionMetadata()
                {
                    Origin = ActionOriginType.WCF
                };
            }
        }

        /// <summary>
        /// A <see cref="ActionMetadata"/> instance which represents a generic Timeline origin.
        /// </summary>
        public static ActionMetadata Timeline
        {
            get
            {
                return new ActionMetadata()
                {
                    Origin = ActionOriginType.Timeline
                };
            }
        }

        /// <summary>
        /// Unknown is the default, which is what Empty returns.
        /// </summary>
        private ActionOriginType _origin = ActionOriginType.Unknown;

        /// <summary>
        /// Not marked for data contract serialization, because the class has no DataContract
        /// attribute.
        /// </summary>
        public ActionOriginType Origin
        {
            get { return _origin; }
            set { _origin = value; }
        }

        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns>A clone.</returns>
        public ActionMetadata Clone()
        {
            return new ActionMetadata()
            {
                Origin = this.Origin,
            };
        }
    }
}
