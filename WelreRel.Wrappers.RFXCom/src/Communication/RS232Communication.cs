using System;
using System.IO.Ports;
using System.Runtime.Serialization.Formatters;

namespace WelreRel.Wrappers.RFXCom.Communication
{
    /// <summary>
    /// Wraps one SerialPort; every method reports failure through its return value instead of
    /// throwing.
    /// </summary>
    public sealed class RS232Communication
    {
        #region Constructor(s)

        public RS232Communication(SerialPort rs232Port)
        {
            RS232Port = rs232Port;
        }

        #endregion

        #region Property Definition(s)

        SerialPort port;
        private SerialPort RS232Port
        {
            get
            {
                return port;
            }

            set
            {
                port = value;
            }
        }

        #endregion

        #region Method Definition(s)

        /// <summary>
        /// Returns false on any exception, so the cause of an open failure is not visible to
        /// callers.
        /// </summary>
        public bool RSOpen()
        {
            try
            {
                RS232Port.Open();
                // DTR and RTS are raised and stale input is discarded only after a successful
                // open, so the first bytes read are new data.
                if (RS232Port.IsOpen == true)
                {
                    //Detach the port's stream from finalization
                    GC.SuppressFinalize(RS232Port.BaseStream);
                    //Configure the port
                    RS232Port.DtrEnable = true;
                    RS232Port.RtsEnable = true;
                    RS232Port.DiscardInBuffer();
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }

        }

        /// <summary>
        /// Configure the SerialPort object used by the Controller.
        /// The port is closed first if it is open.
        /// </summary>
        /// <param name="comport">Serial Port name</param>
        /// <param name="baudrate">Baud rate</param>
        /// <returns>true if the port was configured, otherwise false</returns>
        public bool RSInit(string comport, int baudrate)
        {
            // Port name and baud rate cannot be changed on an open port, which is why the port is
            // closed first; the caller must reopen it afterwards.
            try
            {
                //Configure all ports used by the Controller

                //Confirm the port is closed before changing settings
                if (RS232Port.IsOpen == true)
                {
                    RS232Port.Close();
                }

                //Set port name and BaudRate
                RS232Port.PortName = comport;
                RS232Port.BaudRate = baudrate;
                
                RS232Port.Parity = Parity.None;
                RS232Port.DataBits = 8;
                RS232Port.StopBits = StopBits.One;
                //Prevent Control Signaling
                RS232Port.Handshake = Handshake.None;
                // ReadBufferSize only takes effect when it is set before the port is opened.
                RS232Port.ReadBufferSize = Convert.ToInt32(4096);
                RS232Port.WriteTimeout = 500;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Throws and returns false when the port is closed.
        /// </summary>
        public bool RSDiscardInBuffer()
        {
            try
            {
                RS232Port.DiscardInBuffer();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns 0 for a closed port and -1 on error, so callers must handle both apart from a
        /// real count.
        /// </summary>
        public int RSBytesToRead()
        {
            try
            {
                if (RS232Port.IsOpen == true)
                {
                    return RS232Port.BytesToRead;
                }
                else
                {
                    return 0;
                }
            }
            catch
            {
                return -1;
            }

        }

        /// <summary>
        /// Returns the byte (0 to 255), -2 on read timeout, or -1 on any other failure, including
        /// end of stream reported by ReadByte.
        /// </summary>
        public int RSReadByte()
        {
            int bytordat = 0;
            try
            {
                bytordat = RS232Port.ReadByte();
                return bytordat;
            }
            catch (TimeoutException)
            {
                bytordat = -2;
                return bytordat;
            }
            catch (Exception)
            {
                bytordat = -1;
                return bytordat;
            }
        }

        /// <summary>
        /// Sends the first intLength bytes of buffer; a write that takes longer than the 500 ms
        /// WriteTimeout set in RSInit returns false.
        /// </summary>
        public bool RSTxData(byte[] buffer, int intLength)
        {
            try
            {
                RS232Port.Write(buffer, 0, intLength);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Port Open
        /// </summary>
        /// <senario>
        /// 1. Confirms port is still open
        /// </senario>
        public bool RSIsOpen()
        {
            bool rsisopen;
            try
            {
                rsisopen = RS232Port.IsOpen;
            }
            catch (Exception)
            {
                return false;
            }
            return rsisopen;
        }

        /// <summary>
        /// Close Port
        /// </summary>
        /// <senario>
        /// 1. Confirms the serial port is open
        /// 2. Close the serial port
        /// </senario>
        public void RSClose()
        {
            //Confirm Serialport is open
            if (RS232Port.IsOpen == true)
            {
                // ReRegisterForFinalize undoes the SuppressFinalize in RSOpen so the stream is
                // finalized again once the port is released.
                try
                {
                    //Re-register the port's stream for finalization
                    GC.ReRegisterForFinalize(RS232Port.BaseStream);
                    //Close the serial port 
                    RS232Port.Dispose();
                    RS232Port.Close();
                }
                catch
                {
                    // Do Nothing
                }

            }

        }

        /// <summary>
        /// Only disposes an open port; a closed port is left as it is.
        /// </summary>
        public void RSDispose()
        {
            try
            {
                //Confirm Serialport is open
                if (RS232Port.IsOpen == true)
                {
                    RS232Port.Dispose();
                }
            }
            catch (Exception)
            {
            }

        }
        #endregion
    }
}
