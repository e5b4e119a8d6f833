/*
 * Carries one decoded Message to the raw-message listeners. It renders the message as its raw
 * string, or as "No Decoded Data" when the message, its Raw list, or the list's contents are
 * missing.
 */
using System;
using WelreRel.Wrappers.RFXCom.Entities.Received;

namespace WelreRel.Wrappers.RFXCom {
    public class RFXComEventArgs : EventArgs {
        public Message DecodedMessage;

        public RFXComEventArgs(Message msg) {
            DecodedMessage = msg;
        }

        public override string ToString() {
            if (DecodedMessage == null || DecodedMessage.Raw == null || DecodedMessage.Raw.Count == 0)
                return "No Decoded Data";

            return DecodedMessage.ToRawString();
        }
    }
}
