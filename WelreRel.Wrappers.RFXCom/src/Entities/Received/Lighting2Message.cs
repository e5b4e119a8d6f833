/*
 * Adds a signal level, a unit and an optional dim level to Message; the level stays null until it
 * is set. Command has no setter and always reads false.
 */
namespace WelreRel.Wrappers.RFXCom.Entities.Received {
    public class Lighting2Message : Message {
        short _signalLevel;
        string _unit;
        int? _level;
        

        public virtual short SignalLevel {
            get { return _signalLevel; }
            set { _signalLevel = value; }
        }

        public virtual string Unit {
            get { return _unit; }
            set { _unit = value; }
        }

        public virtual bool Command {
            get { return false; }
        }

        public virtual int? Level {
            get { return _level; }
            set { _level = value; }
        }
    }
}
