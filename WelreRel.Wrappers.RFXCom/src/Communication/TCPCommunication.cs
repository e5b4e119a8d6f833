/*
 * Declares an internal TCPCommunication class whose only member is an empty constructor.
 */
using System.Net.Sockets;

namespace WelreRel.Wrappers.RFXCom.Communication
{
    class TCPCommunication
    {
        public TCPCommunication()
        {

        }

    }
}
