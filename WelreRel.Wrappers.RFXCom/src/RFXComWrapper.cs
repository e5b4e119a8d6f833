/*
 * Drives an RFXtrx transceiver over a serial port or a TCP socket through one shared instance.
 * After Connect opens a transport, it sends a reset, and a 100 ms timer waits five ticks before it
 * discards stale serial input and requests status. Incoming bytes are either polled from the
 * serial port by the timer or pushed by the asynchronous TCP read callback. All of them pass
 * through ProcessReceivedChar, which frames them by their leading length byte, decodes each full
 * frame and raises the raw event. Log text goes to whichever handlers are registered, and each
 * handler is checked for null before it is invoked.
 */
using System;
using System.IO.Ports;
using System.Net.Sockets;
using System.Timers;
using WelreRel.Wrappers.RFXCom.Communication;
using WelreRel.Wrappers.RFXCom.Entities.Received;

namespace WelreRel.Wrappers.RFXCom {

    public partial class RFXComWrapper {
        private const string LogCategory = "RFXComWrapper";
        private event RFXComRawEventHandler DecodedMessageReceived;

        public delegate void ProcessInvoker(byte sComChar);

        /// <summary>
        /// The log handlers are plain delegate fields, combined with += and invoked with
        /// LogCategory and the message text.
        /// </summary>
        private RFXComLogMessageEventHandler StatusMessageReceived;
        private RFXComLogMessageEventHandler InfoMessageReceived;
        private RFXComLogMessageEventHandler DebugMessageReceived;
        private RFXComLogMessageEventHandler WarningMessageReceived;
        private RFXComLogMessageEventHandler ErrorMessageReceived; 

	    bool _gRecComPortEnabled;
        /// <summary>
        /// This is the frame assembly buffer. Byte 0 holds the announced length, so a frame of
        /// length n occupies n + 1 bytes, and the length must stay below 40.
        /// </summary>
        readonly byte[] _recbuf = new byte[40]; //RFXCOM messages
        /// <summary>
        /// _resettimer counts the timer ticks left in the wait after a reset; while it is non-zero,
        /// received bytes are ignored.
        /// </summary>
        int _resettimer, _trxType;
        /// <summary>
        /// _recbytes is both the count of frame bytes collected and the next write index.
        /// _bytSeqNbr is stamped into each sent packet and wraps from 255 to 0.
        /// </summary>
        byte _recbytes, _bytSeqNbr;
	    NetworkStream _stream ;
        bool _tcp;
        /// <summary>
        /// Leaves one spare byte beyond the 1024 requested by each TCP read.
        /// </summary>
        readonly byte[] _tcpData = new byte[0x401]; //1024+1
        /// <summary>
        /// At a 100 ms interval, each tick drains serial input and advances the reset and
        /// frame-timeout counters.
        /// </summary>
        readonly Timer _tmrRead = new Timer(100);
        byte _maxticks;

        private RS232Communication _rs232Communication;
        TcpClient _tcpClient;

        #region Singleton

        static RFXComWrapper _instance;
        /// <summary>
        /// The timer starts disabled; a Connect overload enables it only after its transport is set
        /// up.
        /// </summary>
        private RFXComWrapper() {
            _tmrRead.Enabled = false;
            _tmrRead.Elapsed += TmrReadTick;
        }

        ~RFXComWrapper() {
            Disconnect();
        }

        /// <summary>
        /// Creates the single instance on first access.
        /// </summary>
        public static RFXComWrapper Instance {
            get {
                if (_instance == null) {
                    _instance = new RFXComWrapper();
                }
                return _instance;
            }
        }
        #endregion

        #region Event Registration

        /// <summary>
        /// Each call adds one more subscription, so registering the same handler twice delivers
        /// every message to it twice.
        /// </summary>
        public void RegisterRawEventListener(RFXComRawEventHandler listeningFunc) {
            DecodedMessageReceived += listeningFunc;
        }

        public void RegisterErrorMessageEventListener(RFXComLogMessageEventHandler listeningFunc) {
            ErrorMessageReceived += listeningFunc;
        }

        public void RegisterWarningMessageEventListener(RFXComLogMessageEventHandler listeningFunc) {
            WarningMessageReceived += listeningFunc;
        }

        public void RegisterInfoEventListener(RFXComLogMessageEventHandler listeningFunc) {
            InfoMessageReceived += listeningFunc;
        }

        public void RegisterStatusEventListener(RFXComLogMessageEventHandler listeningFunc) {
            StatusMessageReceived += listeningFunc;
        }

        public void RegisterDebugEventListener(RFXComLogMessageEventHandler listeningFunc) {
            DebugMessageReceived += listeningFunc;
        }
        #endregion

        #region Connection
        public void Connect(string comPortName) {
            if (StatusMessageReceived != null)
                StatusMessageReceived(LogCategory, String.Format("Connecting to RFXtrx on port {0}.", comPortName));

            //test the port first by opening and closing it once
            _rs232Communication = new RS232Communication(new SerialPort());
            // This first open-close cycle at 38400 baud does not affect the outcome; the second
            // open below decides success.
            _rs232Communication.RSInit(comPortName, 38400);
            if (_rs232Communication.RSOpen()) {
                _rs232Communication.RSClose();
            }

            //then open it up if possible
            _tcp = false;
            _rs232Communication.RSInit(comPortName, 38400);

            // On failure a warning is raised and the method returns with the timer still off, so
            // no reset is sent.
            if (_rs232Communication.RSOpen()) {
                _gRecComPortEnabled = true;
                if (InfoMessageReceived != null)
                    InfoMessageReceived(LogCategory, String.Format("{0} opened successfully.", comPortName));
            } else {
                if (WarningMessageReceived != null)
                    WarningMessageReceived(LogCategory, String.Format("Failed to open {0}.", comPortName));

                return;
            }

            // Clears the length byte and the tick counter before the timer starts; ResetTrx then
            // begins the five-tick wait during which input is dropped.
            _recbuf[0] = 0;
            _maxticks = 0;
            _tmrRead.Enabled = true;
            ResetTrx();
        }

        public void Connect(string ip, int port) {
            _trxType = 0;
            _tcp = true;

            // Connects synchronously and starts the first asynchronous read of up to 1024 bytes,
            // after which TCPDataReceived keeps the read loop going.
            _tcpClient = new TcpClient(ip, port);
            _tcpClient.GetStream().BeginRead(_tcpData, 0, 1024, TCPDataReceived, null);
            _stream = _tcpClient.GetStream();

            _recbuf[0] = 0;
            _maxticks = 0;
            _tmrRead.Enabled = true;
            ResetTrx();

        }

        /// <summary>
        /// The null and connection checks let this run even when no connection was made, as can
        /// happen when it is called from the finalizer.
        /// </summary>
        public void Disconnect() {
            if (StatusMessageReceived != null)
                StatusMessageReceived(LogCategory, "Disconnecting RFXtrx.");

            if (_tcp) {
                if (_tcpClient != null && _tcpClient.Connected)
                    _tcpClient.Close();
            } else {
                if (_rs232Communication != null)
                    _rs232Communication.RSClose();
            }

            _tcp = false;
            _tmrRead.Enabled = false;
            _trxType = 0;
        }
        #endregion

        #region SendCommand

        /// <summary>
        /// Builds a 14-byte packet: length 0x0D (the 13 bytes after the length byte), bytes 1 and 2
        /// (packet type and subtype) left at zero, the current sequence number at byte 3 and the
        /// command at byte 4.
        /// </summary>
        public void SendCommand(byte command, string message) {
            byte[] b = new byte[14];

            // RFXCOM packet length
            b[0] = 0x0D;

            // Sequence number of this packet
            b[3] = _bytSeqNbr;

            // Command, remaining bytes are zero padding
            b[4] = command;

            // WriteCom advances the sequence number after sending.
            WriteCom(b);
        }
        #endregion

        public void ResetTrx() {

            if (StatusMessageReceived != null)
                StatusMessageReceived(LogCategory, "Resetting RFXtrx.");

            SendCommand(0x00, "Reset receiver/transceiver:");
            // Five 100 ms ticks, which TmrReadTick counts down before it flushes input and calls
            // GetStatus.
            _resettimer = 5; //500 ms
        }

        public void GetStatus() {
            SendCommand(0x02, "Get Status:");
            _maxticks = 0;
        }

        public void ProcessReceivedChar(byte sComChar) {
            // Bytes that arrive during the reset wait are consumed and dropped.
            if (_resettimer != 0) return;

            _maxticks = 0;
            // A zero length byte would complete a one-byte frame at once, so zeros before a frame
            // are skipped.
            if ((_recbytes == 0) && (sComChar == 0)) return;
            // A length of 40 or more needs more bytes than the 40-byte buffer holds; for example,
            // 0x28 would need 41.
            if ((_recbytes == 0) && (sComChar >= _recbuf.Length)) {
                // announced length does not fit the receive buffer, drop it
                if (WarningMessageReceived != null)
                    WarningMessageReceived(LogCategory, String.Format("Received message length {0} exceeds the receive buffer. Message discarded.", sComChar));
                return;
            }
            // If the write index has reached the end of the buffer, the partial frame is abandoned
            // and this byte is dropped.
            if (_recbytes >= _recbuf.Length) {
                _recbytes = 0;
                return;
            }
            _recbuf[_recbytes] = sComChar;
            _recbytes++;
            // The frame is complete once length + 1 bytes are in; for example, length 0x0D
            // completes on the 14th byte.
            if (_recbytes > _recbuf[0]) {
                // Full message received
                if (InfoMessageReceived != null)
                    InfoMessageReceived(LogCategory, "Full message received. Ready to decode.");
                // The decoder receives the whole 40-byte buffer, and bytes past this frame may
                // still hold data from earlier frames.
                var decodedMessage = new Decoder().Decode(_recbuf);
                // The counter is reset before the event is raised, so the next byte starts a new
                // frame.
                _recbytes = 0;
                // A missing listener and a null decode result both take the warning path.
                if ((DecodedMessageReceived != null) && (decodedMessage != null)) {
                    if (InfoMessageReceived != null)
                        InfoMessageReceived(LogCategory, "Message decoded.");
                    DecodedMessageReceived(this, new RFXComEventArgs(decodedMessage));
                } else {
                    if (WarningMessageReceived != null)
                        WarningMessageReceived(LogCategory, "Message decoding failed. This could be due to that a received message is unsupported by RFX firmware or that WelreRel could not find a suitable decoder for the message. Two messages received at the same time can also cause interference, thereby causing decoding to fail.");
                }
            }

        }
        #region Communication Private methods
        void WriteCom(byte[] kar) {
            if (_tcp) {
                // The sequence number advances only after a write that does not throw.
                _stream.Write(kar, 0, kar.Length); // for tcp send kar with length
                _bytSeqNbr++;
            } else {
                _rs232Communication.RSTxData(kar, kar.Length);
                _bytSeqNbr++;
            }
        }

        void TmrReadTick(object sender, EventArgs e) {
            // The flag is set only by a successful serial Connect; TCP bytes arrive through
            // TCPDataReceived instead.
            while (((_gRecComPortEnabled) && (_rs232Communication.RSBytesToRead() > 0))) {
                ProcessReceivedChar((byte)_rs232Communication.RSReadByte());
            }

            // Frame timeout: when a partial frame is pending, four ticks (about 400 ms) without a
            // new byte discard it.
            if (_resettimer == 0) {
                if (_recbytes != 0) {
                    _maxticks++;
                    if (_maxticks > 3) {
                        // reset receive buffer after not valid message
                        _maxticks = 0;
                        _recbytes = 0;
                    }
                }
            } else {
                // When the reset countdown reaches zero, stale serial input is discarded and a
                // status request is sent.
                _resettimer--;
                if (_resettimer == 0) {
                    // reset receive buffer after COM port reset
                    if (_gRecComPortEnabled) {
                        _rs232Communication.RSDiscardInBuffer();
                    }
                    GetStatus();
                }
            }
        }
        #endregion

        /// <summary>
        /// Feeds the received bytes one at a time to ProcessReceivedChar.
        /// </summary>
        void ProcessNewTCPData(byte[] data, int offset, int count) {
            for (int i = offset; i < offset + count; i++)
                ProcessReceivedChar(data[i]);
        }

        /// <summary>
        /// Each completed read is processed and the next read is issued. A closed connection or any
        /// exception ends the read loop; an exception while connected is reported as an error.
        /// </summary>
        void TCPDataReceived(IAsyncResult ar) {
		    // called when data available on tcp
            try {
                int bytesRead = _tcpClient.GetStream().EndRead(ar);
                if (bytesRead == 0) return;
                ProcessNewTCPData(_tcpData, 0, bytesRead);
                // The next read is armed only after this chunk has been processed, so chunks are
                // handled in arrival order.
                _tcpClient.GetStream().BeginRead(_tcpData, 0, 1024, TCPDataReceived, null);
            } catch (Exception ex) {
                // Connection closed, this happens at disconnection:
                if (_tcp && ErrorMessageReceived != null)
                    ErrorMessageReceived(LogCategory, String.Format("TCP reception stopped: {0}", ex.Message));
            }
        }
    }
}
