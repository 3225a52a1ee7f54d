/*
 * Opens a serial line and reads it on a background thread that runs from Open until Close. The
 * caller's thread and the reader share only m_bReading and the port. Close clears the flag, then
 * joins the thread before closing the port, so no read runs on a closed port. Each read's bytes go
 * to OnResponseByte and then, decoded as ASCII, to OnResponse, both on the reader thread. A read
 * that times out goes to OnTimeOut instead.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace DRAVALIN.Connect
{
    /// <summary>
    /// Serial port wrapper over System.IO.Ports.SerialPort. Mono never raises DataReceived, so
    /// after Open a background thread reads: all that has arrived by each read goes on as one
    /// chunk, as bytes to OnResponseByte and as text to OnResponse.
    /// </summary>
    public class UTRS232
    {
        public delegate void DelegateOnNotify(string aMessage);
        public delegate void DelegateOnNotifyByte(Byte[] aMessage);

        private SerialPort m_SerialPort;
        private Thread m_ReadThread = null;
        /// <summary>
        /// Close writes this on the caller's thread and ReadLoop polls it; volatile makes the loop
        /// see the change.
        /// </summary>
        private volatile bool m_bReading = false;
        /// <summary>
        /// All three handlers run on the reader thread, not on the thread that opened the port.
        /// </summary>
        private DelegateOnNotify m_OnResponse = null;
        private DelegateOnNotify m_OnTimeOut = null;
        private DelegateOnNotifyByte m_OnResponseByte = null;

        public UTRS232()
        {
            m_SerialPort = new SerialPort();
        }

        public DelegateOnNotify OnResponse { set { this.m_OnResponse = value; } }

        public DelegateOnNotify OnTimeOut { set { this.m_OnTimeOut = value; } }

        public DelegateOnNotifyByte OnResponseByte { set { this.m_OnResponseByte = value; } }

        #region Property
        public string PortName
        {
            set { m_SerialPort.PortName = value; }
            get { return m_SerialPort.PortName; }
        }

        public int BaudRate
        {
            set { m_SerialPort.BaudRate = value; }
            get { return m_SerialPort.BaudRate; }
        }

        public Parity Parity
        {
            set { m_SerialPort.Parity = value; }
            get { return m_SerialPort.Parity; }
        }

        public int DataBits
        {
            set { m_SerialPort.DataBits = value; }
            get { return m_SerialPort.DataBits; }
        }

        public StopBits StopBits
        {
            set { m_SerialPort.StopBits = value; }
            get { return m_SerialPort.StopBits; }
        }

        /// <summary>
        /// Bounds how long each Read blocks, and so how long Close can wait in Join.
        /// </summary>
        public int ReadTimeOut
        {
            set { m_SerialPort.ReadTimeout = value; }
            get { return m_SerialPort.ReadTimeout; }
        }

        public bool DtrEnable
        {
            set { m_SerialPort.DtrEnable = value; }
        }

        public bool RtsEnable
        {
            set { m_SerialPort.RtsEnable = value; }
        }

        public bool IsOpen
        {
            get { return m_SerialPort.IsOpen; }
        }
        #endregion

        #region functions
        public void Open()
        {
            m_SerialPort.Open();
            // The flag is set before the thread starts so the loop does not exit at once; if Open
            // throws, no thread is started.
            m_bReading = true;
            m_ReadThread = new Thread(ReadLoop);
            m_ReadThread.IsBackground = true;
            m_ReadThread.Start();
        }

        /// <summary>
        /// Ends the reader thread, which notices within one ReadTimeOut, then closes the port.
        /// </summary>
        public void Close()
        {
            m_bReading = false;
            if (null != m_ReadThread)
            {
                m_ReadThread.Join();
                m_ReadThread = null;
            }
            m_SerialPort.Close();
        }

        public void Dispose()
        {
            this.Close();
            m_SerialPort.Dispose();
        }

        public void Clear()
        {
            m_SerialPort.DiscardInBuffer();
            m_SerialPort.DiscardOutBuffer();
        }

        public void Write(Byte[] aData)
        {
            m_SerialPort.Write(aData, 0, aData.Length);
        }

        public void Send(string aText)
        {
            this.Write(Encoding.ASCII.GetBytes(aText));
        }

        private void ReadLoop()
        {
            // A read returns at most 4096 bytes, and chunks follow arrival rather than messages:
            // one reply may be split across chunks, or two replies may share one.
            Byte[] pBuffer = new Byte[4096];
            while (m_bReading)
            {
                int nCount;
                try
                {
                    nCount = m_SerialPort.Read(pBuffer, 0, pBuffer.Length);
                }
                catch (TimeoutException)
                {
                    // During Close the flag is already false, so the timeout that ends the last
                    // read is not reported.
                    if (m_bReading && m_OnTimeOut != null)
                        m_OnTimeOut("Read timeout on " + m_SerialPort.PortName);
                    continue;
                }
                // Copies exactly nCount bytes, because the next read overwrites pBuffer.
                Byte[] pChunk = new Byte[nCount];
                Array.Copy(pBuffer, pChunk, nCount);
                if (m_OnResponseByte != null)
                    m_OnResponseByte(pChunk);
                if (m_OnResponse != null)
                    m_OnResponse(Encoding.ASCII.GetString(pChunk));
            }
        }
        #endregion
    }
}
