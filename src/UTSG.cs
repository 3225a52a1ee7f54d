/*
 * Sends commands to a sensor over a serial link and turns its byte replies into labelled text. It
 * also polls a text "status" reply for up to four fan speeds. Port settings are loaded from and
 * saved to a "SpecificAtt" XML child, copied onto the UTRS232 port by Initiate, and the port is
 * opened by Connect. Every sensor method sends through SendCommandToSG, which records the command;
 * ReadSGData later labels the byte reply with that recorded command, so one reply should arrive
 * before the next command is sent. Text replies land in HandleOnResponse, and a 20 ms timer parses
 * them into fan speeds.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using DRAVALIN.Connect;
using DRAVALIN.CommonUtility;
using DRAVALIN.Diagnostics;
using System.Threading;
namespace DRAVALIN.Device
{   
	public class UTSG : UTBaseDevice
	{
        #region sensor define
        public const byte SG_PAGE_CHANNEL = 0x58; // change reader page or channel
        /// <summary>
        /// First byte of every command frame; SG_END (0x55) is the last, with RW, command and four
        /// value bytes between them.
        /// </summary>
        public const byte SG_START = 0xAA;
        public const byte SG_WRITE = 0x60; // set SG parameter
        public const byte SG_READ = 0x70; // read SG parameter
        public const byte SG_CLEARALL = 0x8A;
        public const byte SG_COUNTER = 0x30; // position counter
        public const byte SG_DIRFLAG = 0x40; // trigger moving direction
        public const byte SG_POSITIVE = 0x01;
        public const byte SG_NEGATIVE = 0x00;
        public const byte SG_NODATA = 0x00;
        public const byte SG_END = 0x55;
        public const byte SG_RC = 0x50; // resolution
        public const byte SG_Multi = 0x51; // multi-sample filter
        public const byte SG_LineTrigger = 0x56;
        /// <summary>
        /// For example, scan page 2 is addressed with command 0xC2, and ReadSGData reverses this to
        /// print "CCD 2".
        /// </summary>
        public const byte SG_OTHER = 0xC0; // SG_OTHER + ScanID, start position
        public const byte SG_PF = 0x25;
        #endregion

        public virtual string ReadData
        {
            get { return m_ReadData; }
        }

        public delegate void DelegateOnNotify(string aMessage);
        /// <summary>
        /// The int argument receives m_nDriverID, so one handler shared by several UTSG instances
        /// can tell them apart.
        /// </summary>
        public delegate void DelegateOnReadData(string aMessage, int SG_ID);
        public virtual DelegateOnNotify OnResponse { set { this.m_OnResponse = value; } } 

        public virtual DelegateOnNotify OnShowMessage { set { this.m_OnShowMessage = value; } }

        #region Fields
        private string m_PortName;
        private int m_BaudRate;
        private int m_Parity;
        private int m_DataBits;
        private int m_StopBits;
        private int m_ReadTimeout;
        /// <summary>
        /// Unlike m_ReadTimeout, which goes to the port, this bounds only the status poll in
        /// HandleOnStatusTimer.
        /// </summary>
        private int m_Timeout;

        private int m_Count;
        /// <summary>
        /// Holds the speeds of fans 1 to 4, filled in reply order by HandleOnStatusTimer and read
        /// back one-based by GetFanSpeed.
        /// </summary>
        private int[] m_FanSpeed;
        /// <summary>
        /// Tick count taken when a status poll starts; the timer handler compares it against
        /// m_Timeout.
        /// </summary>
        private long m_Time;
        #endregion
        private UTRS232 m_SerialPort;
        private DelegateOnReadData m_DelegateOnReadData;
        private DelegateOnReadData m_DelegateOnGetResult;
        //Response event.
        private DelegateOnNotify m_OnResponse = null;
        private DelegateOnNotify m_OnShowMessage = null;
        private DelegateOnReadData m_OnResponseFinish;
        private UTSGSettingForm m_SettingForm;
        protected string m_ReadData = "";
        /// <summary>
        /// Ticks every 20 ms while a status poll is open; it is enabled only by SetStatus and
        /// disabled by the handler when the poll ends.
        /// </summary>
        private System.Timers.Timer m_StatusTimer;
        public int m_nDriverID; // multiple Driver ID in same process
        private readonly string ELEMENT_SPECIFICATT_COMPORT = "COMPort";

        private readonly string ELEMENT_SPECIFICATT_BAUDRATE = "BaudRate";

        private readonly string ELEMENT_SPECIFICATT_PARITY = "Parity";

        private readonly string ELEMENT_SPECIFICATT_DATABITS = "DataBits";

        private readonly string ELEMENT_SPECIFICATT_STOPBITS = "StopBits";

        private readonly string ELEMENT_SPECIFICATT_READTIMEOUT = "ReadTimeout";

        /// <summary>
        /// Written by each SendCommandToSG call and read by ReadSGData to decide how to label the
        /// next byte reply.
        /// </summary>
        private byte SGCommand;
		#region constructor

        public UTSG()
		{
			// These defaults stay in force when LoadSetting finds no settings element or the
			// element fails to parse before a field is reached.
			this.m_PortName = "COM3";
			this.m_BaudRate = 19200;
			this.m_Parity = 0;
			this.m_DataBits = 8;
			this.m_StopBits = 0;
			this.m_ReadTimeout = 1000;
			this.m_Timeout = 1000;
			this.m_FanSpeed = new int[4];

            m_DelegateOnReadData = null;
            m_OnResponse = null;
            m_OnShowMessage = null;

            m_ReadData = "";

            m_SerialPort = new UTRS232();

            // Without a SynchronizingObject, Elapsed runs on a thread-pool thread, so the status
            // callbacks are not on the UI thread.
            m_StatusTimer = new System.Timers.Timer();
            m_StatusTimer.Interval = 20;
            m_StatusTimer.Enabled = false;
            m_StatusTimer.Elapsed += HandleOnStatusTimer;

            SGCommand = 0x00;
            m_SerialPort.OnResponseByte = new UTRS232.DelegateOnNotifyByte(ReadSGData);

            // The form is created before LoadSetting so that the RefleshParameter call at the end
            // of LoadSetting updates it with the loaded values.
            m_SettingForm = new UTSGSettingForm(this);
            m_SettingForm.OnApplySetting = this.SaveSetting;
            this.LoadSetting();

            m_OnResponseFinish = null;
            m_nDriverID = 0;
        }

        ~UTSG()
        {
            // Dispose clears m_SerialPort, so a second call from here after an explicit Dispose
            // skips the port and form cleanup.
            this.Dispose();
        }
        #endregion

        #region
        public override void Dispose()
        {
            // The timer is stopped first so that a status tick cannot run while the port is being
            // torn down.
            m_StatusTimer.Enabled = false;
            if (null != m_SerialPort)
            {
                m_SerialPort.Close();
                if (null != m_SettingForm)
                {
                    m_SettingForm.Dispose();
                }
                m_SettingForm = null;
                m_SerialPort.Dispose();
                m_SerialPort = null;
            }
            base.Dispose();

        }
        #endregion

        /// <summary>
        /// Read/Write Sensor
        /// </summary>
        /// <param name="RW">SG_READ= 0x70 : Read from Sensor; SG_WRITE = 0x60 : Write to Sensor</param>
        /// <param name="Command">Command code, e.g. SG_COUNTER, SG_RC, SG_Multi, SG_LineTrigger</param>
        /// <param name="Position">value</param>
        public unsafe void SendCommandToSG(byte RW, byte Command, int Position)
        {
            // Recorded before any byte goes out so that ReadSGData labels the reply with this
            // command.
            SGCommand = Command;

            // The frame goes out one byte per Write call: header, RW, command, four value bytes
            // and tail, eight bytes in total.
            Byte[] WriteData = new Byte[1];

            WriteData[0] = SG_START;	// Header
            this.m_SerialPort.Write(WriteData);

            WriteData[0] = RW;	// 讀/寫
            this.m_SerialPort.Write(WriteData);

            WriteData[0] = Command;	// Command
            this.m_SerialPort.Write(WriteData);

            // On a little-endian machine, offset 3 is the most significant byte, so the value is
            // sent high byte first; for example, 400 (0x00000190) goes out as 00 00 01 90.
            int* pI = &Position;
            WriteData[0] = *((byte*)pI + 3);
            this.m_SerialPort.Write(WriteData);

            WriteData[0] = *((byte*)pI + 2);
            this.m_SerialPort.Write(WriteData);

            WriteData[0] = *((byte*)pI + 1);
            this.m_SerialPort.Write(WriteData);

            WriteData[0] = *((byte*)pI);
            this.m_SerialPort.Write(WriteData);

            WriteData[0] = SG_END;	// TAIL
            this.m_SerialPort.Write(WriteData);

            // Reads and clears wait 30 ms here; the wrapper methods add 100 ms more for reads, so
            // a read blocks the caller about 130 ms.
            if (RW != SG_WRITE)
            {
                // 讀系統參數一定時間沒響應會鎖住
                // 加Sleep時間不會，函數裡沒有任何地方再去要求延時
                // 但是這樣會減慢SG連續發送速度，最好能區分讀系統參數，才Sleep，讀的時候一定要注意需要多久Sleep
                System.Threading.Thread.Sleep(30);
            }
        }

        unsafe private void ReadSGData(Byte[] ResponseMsg)
        {
            //  如果有資料作一些動作 
            string strReturn = "";
            // Every byte is checked and nothing stops the loop, so when several 0x20 bytes are
            // present the last one decides strReturn.
            for (int i = 0; i < ResponseMsg.Length; ++i)
            {
                if (ResponseMsg[i] == 0x20)
                {
                    // At least four bytes must come before the 0x20 marker to form a value; a
                    // marker nearer the start is taken as a bare acknowledgement.
                    if (i >= 4)
                    {
                        // The four bytes before the marker are assembled high byte first,
                        // mirroring the send order; for example, 00 00 01 90 20 gives Point = 400.
                        int Point = 0;
                        int* pPoint = &Point;
                        *((byte*)pPoint + 0) = ResponseMsg[i - 1];
                        *((byte*)pPoint + 1) = ResponseMsg[i - 2];
                        *((byte*)pPoint + 2) = ResponseMsg[i - 3];
                        *((byte*)pPoint + 3) = ResponseMsg[i - 4];
                        if (SGCommand == SG_COUNTER)
                            strReturn = "SG Position: " + Point.ToString();
                        else if (SGCommand == SG_RC)
                            strReturn = "Resolution: " + Point.ToString();
                        else if (SGCommand == SG_Multi)
                            strReturn = "SG_Multi: " + Point.ToString();
                        else if (SGCommand == SG_LineTrigger)
                            strReturn = "SG_LineTriggerLength: " + Point.ToString();
                        else if (SGCommand == SG_DIRFLAG)
                            strReturn = "SG_TriggerDir: " + Point.ToString();
                        else if (SGCommand == SG_PAGE_CHANNEL)
                            strReturn = "SG_PageChannel: " + Point.ToString();
                        else
                            strReturn = "CCD " + (SGCommand - SG_OTHER) + " start position " + Point.ToString();
                    }
                    else
                    {
                        strReturn = "ACK.";
                    }
                }
            }

            // The callback runs even when no 0x20 byte was found, in which case it receives an
            // empty string.
            if (m_OnResponseFinish != null)
            {
                m_OnResponseFinish(strReturn, this.m_nDriverID);
            }
        }

        /// <summary>
        /// RW selects the direction: SG_WRITE sets the resolution to nResolution, and any other
        /// value reads it, with the reply arriving through ReadSGData.
        /// </summary>
        public void SG_Resolution(byte RW, int nResolution)
        {
            SendCommandToSG(RW, SG_RC, nResolution);
            if (RW != SG_WRITE)
            {
                System.Threading.Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Same pattern as SG_Resolution, using the multi-sample filter command.
        /// </summary>
        public void SG_Multiple(byte RW, int nMultiple)
        {
            SendCommandToSG(RW, SG_Multi, nMultiple);
            if (RW != SG_WRITE)
            {
                System.Threading.Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Same pattern as SG_Resolution, using the line-trigger command.
        /// </summary>
        public void SG_LineTriggerLength(byte RW, int nLineTrigger)
        {
            SendCommandToSG(RW, SG_LineTrigger, nLineTrigger);
            if (RW != SG_WRITE)
            {
                System.Threading.Thread.Sleep(100);
            }
        }
        
        /// <summary>
        /// 設定/讀取啟始位置
        /// </summary>
        /// <param name="RW">SG_READ= 0x70 : Read from Sensor; SG_WRITE = 0x60 : Write to Sensor</param>
        /// <param name="ScanID">Scan Page</param>
        /// <param name="TriggerPos">Trigger Position</param>
        public void SG_StartPosition(byte RW, byte ScanID, int TriggerPos)
        {
            // to WRITE
            if (RW == SG_WRITE)
            {
                // A write first sends a separate frame that selects page/channel 0; the
                // start-position frame follows, so each write sends two frames in that order.
                this.SendCommandToSG(RW, SG_PAGE_CHANNEL, 0); // ch0
            }

            // The byte cast keeps only the low eight bits: ScanID 0 to 63 maps to 0xC0 to 0xFF,
            // and ScanID 64 would wrap to 0x00.
            SendCommandToSG(RW, (byte)(SG_OTHER + ScanID), TriggerPos);
            if (RW != SG_WRITE)
            {
                System.Threading.Thread.Sleep(100);
            }
        }

        // Trigger flag moving direction
        public void SG_TriggerDir(byte RW, byte Dir)
        {
            // Dir is widened to int, so the value bytes are 00 00 00 followed by Dir, for example
            // 00 00 00 01 for SG_POSITIVE.
            SendCommandToSG(RW, SG_DIRFLAG, Dir);
            if (RW != SG_WRITE)
            {
                System.Threading.Thread.Sleep(100);
            }
        }

        /// <param name="RW">SG_READ= 0x70 : Read from Sensor; SG_WRITE = 0x60 : Write to Sensor</param>
        public void SG_ClearPosition(byte RW, int nPos)
        {
            // Sends the position-counter command, so writing nPos sets the counter to that value.
            SendCommandToSG(RW, SG_COUNTER, nPos);
            if (RW != SG_WRITE)
            {
                System.Threading.Thread.Sleep(100);
            }
        }

        public void SG_ClearData()
        {
            // SG_CLEARALL is sent both as the read/write byte and as the command, with no data;
            // the 100 ms wait is always taken here.
            SendCommandToSG(SG_CLEARALL, SG_CLEARALL, SG_NODATA);
            // Because SG_CLEARALL is not SG_WRITE, SendCommandToSG has already waited 30 ms before
            // this sleep.
            System.Threading.Thread.Sleep(100);
        }


        #region functions
        public override bool Initiate()
        {
            bool bRet = false;
            // Recreates the port after a Dispose so that Initiate can be called again on this
            // instance.
            if (null == this.m_SerialPort)
                this.m_SerialPort = new UTRS232();
            if (null != this.m_SerialPort)
            {
                this.m_SerialPort.PortName = this.m_PortName;
                this.m_SerialPort.BaudRate = this.m_BaudRate;
                this.m_SerialPort.Parity = (Parity)m_Parity;
                this.m_SerialPort.DataBits = this.m_DataBits;
                try
                {
                    // Any exception from setting the stop bits, for example from an int value that
                    // does not match a valid StopBits member, is swallowed so that the rest of the
                    // set-up still runs.
                    this.m_SerialPort.StopBits = (StopBits)m_StopBits;
                }
                catch
                {

                }
                this.m_SerialPort.ReadTimeOut = this.m_ReadTimeout;
                this.m_SerialPort.OnResponse = new UTRS232.DelegateOnNotify(HandleOnResponse);
                this.m_SerialPort.OnTimeOut = new UTRS232.DelegateOnNotify(HandleOnTimeOut);
                // The byte handler is set again here alongside the text and timeout handlers, so
                // every handler is wired whenever the port was recreated above.
                this.m_SerialPort.OnResponseByte = new UTRS232.DelegateOnNotifyByte(ReadSGData);
                this.m_SerialPort.DtrEnable = true;
                this.m_SerialPort.RtsEnable = true;
                // The result of the base class decides success; a failure is logged as a warning
                // and also shown through m_OnShowMessage when one is set.
                bRet = base.Initiate();

                if (!bRet)
                {
                    UtLogHandler.Instance().HandleWarning(new UtException("Reader initial fail"), null);
                    if (m_OnShowMessage != null)
                    {
                        m_OnShowMessage("Reader initial fail");
                    }
                }
            }
            return bRet;
        }

        public override bool GetParameter(string aParameter, ref Object aValue)
        {
            // Keys are matched by exact, case-sensitive string; any other key is passed to the
            // base class.
            if (aParameter == ELEMENT_SPECIFICATT_COMPORT)
            {
                aValue = this.m_PortName;
                return true;
            }
            else if (aParameter == ELEMENT_SPECIFICATT_BAUDRATE)
            {
                aValue = this.m_BaudRate;
                return true;
            }
            else if (aParameter == ELEMENT_SPECIFICATT_PARITY)
            {
                aValue = this.m_Parity;
                return true;
            }
            else if (aParameter == ELEMENT_SPECIFICATT_DATABITS)
            {
                aValue = this.m_DataBits;
                return true;
            }
            else if (aParameter == ELEMENT_SPECIFICATT_STOPBITS)
            {
                aValue = this.m_StopBits;
                return true;
            }
            else if (aParameter == ELEMENT_SPECIFICATT_READTIMEOUT)
            {
                aValue = this.m_ReadTimeout;
                return true;
            }
            return base.GetParameter(aParameter, ref aValue);
        }

        public override bool SetParameter(string aParameter, Object aValue)
        {
            // Only the stored field changes here, not the port; the new value reaches the port on
            // the next Initiate and is persisted by SaveSetting.
            if (aParameter == ELEMENT_SPECIFICATT_COMPORT)
            {
                this.m_PortName = Convert.ToString(aValue);
                return true;
            }
            else if (aParameter == ELEMENT_SPECIFICATT_BAUDRATE)
            {
                // Convert.ToInt32 throws on text that is not a number, and that exception reaches
                // the caller.
                this.m_BaudRate = Convert.ToInt32(aValue);
                return true;
            }
            else if (aParameter == ELEMENT_SPECIFICATT_PARITY)
            {
                this.m_Parity = Convert.ToInt32(aValue);
                return true;
            }
            else if (aParameter == ELEMENT_SPECIFICATT_DATABITS)
            {
                this.m_DataBits = Convert.ToInt32(aValue);
                return true;
            }
            else if (aParameter == ELEMENT_SPECIFICATT_STOPBITS)
            {
                this.m_StopBits = Convert.ToInt32(aValue);
                return true;
            }
            else if (aParameter == ELEMENT_SPECIFICATT_READTIMEOUT)
            {
                this.m_ReadTimeout = Convert.ToInt32(aValue);
                return true;
            }
            return base.SetParameter(aParameter, aValue);
        }

        public virtual bool Connect()
        {
            bool bRet = false;
            if (null != this.m_SerialPort)
            {
                // An already open port returns true at once, without clearing it or switching the
                // form.
                if (!m_SerialPort.IsOpen)
                {
                    try
                    {
                        m_SerialPort.Open();
                        // Clear runs right after Open so that the first reply read is not mixed
                        // with bytes left from before.
                        this.Clear();
                        bRet = m_SerialPort.IsOpen;
                        m_SettingForm.SwitchUI(bRet);
                    }
                    catch (Exception origEx)
                    {
                        // A failed Open is only logged; bRet stays false and the form is not
                        // switched.
                        UtLogHandler.Instance().HandleWarning(new UtException(origEx.GetBaseException().ToString()), null);
                    }
                }
                else
                {
                    bRet = true;
                }

            }
            return bRet;
        }

        public virtual void DisConnect()
        {
            if (null != this.m_SerialPort && m_SerialPort.IsOpen)
            {
                this.m_SerialPort.Close();
                // The form is switched back only when a port was actually open and has been
                // closed.
                this.m_SettingForm.SwitchUI(false);
            }
        }

        public virtual void Clear()
        {
            if (null != this.m_SerialPort)
            {
                this.m_SerialPort.Clear();
            }
        }

        public void LoadSetting()
        {
            // m_Element comes from the base class and may be either an XmlElement or an XElement;
            // only its "SpecificAtt" child is read, and a missing child loads nothing.
            if (null != m_Element)
            {
                XmlElement pXmlElement = m_Element as XmlElement;
                if (null != pXmlElement)
                {
                    this.LoadSpecificAttribute(pXmlElement.SelectSingleNode("SpecificAtt") as XmlElement);
                }
                else
                {
                    XElement pXElement = m_Element as XElement;
                    if (null != pXElement)
                    {
                        this.LoadSpecificAttribute(pXElement.Element("SpecificAtt"));
                    }
                }
            }
            if (null != m_SettingForm)
            {
                // Runs even when nothing was loaded, so the form always shows the current fields.
                m_SettingForm.RefleshParameter();
            }
        }

        public void SaveSetting()
        {
            // Values are taken from the form only while it is visible; otherwise the fields saved
            // are the ones already stored.
            if (null != m_SettingForm && m_SettingForm.Visible)
            {
                m_SettingForm.CollectionParameter();
            }
            if (null != m_Element)
            {
                XmlElement pXmlElement = m_Element as XmlElement;
                if (null != pXmlElement)
                {
                    // A missing "SpecificAtt" child makes UpdateSpecificAttribute receive null and
                    // write nothing.
                    pXmlElement = pXmlElement.SelectSingleNode("SpecificAtt") as XmlElement;
                    this.UpdateSpecificAttribute(pXmlElement);
                }
                else
                {
                    XElement pXElement = m_Element as XElement;
                    if (null != pXElement)
                    {
                        this.UpdateSpecificAttribute(pXElement.Element("SpecificAtt"));
                    }
                }
            }
        }

        public override iSetupForm GetSetupForm()
        {
            // Creates a fresh form after Dispose has cleared the old one, but the new form has no
            // OnApplySetting handler.
            if (null == m_SettingForm)
                m_SettingForm = new UTSGSettingForm(this);

            return m_SettingForm;
        }
        #endregion

        #region Property
        public string PortName
        {
            set
            {
                // Each setter writes both the port and the stored field so that SaveSetting
                // persists what the port uses; the getters read from the port itself.
                this.m_SerialPort.PortName = value;
                this.m_PortName = value;
            }

            get { return m_SerialPort.PortName; }
        }

        public int BaudRate
        {
            set
            {
                this.m_SerialPort.BaudRate = value;
                this.m_BaudRate = value;
            }

            get { return m_SerialPort.BaudRate; }
        }

        public Parity Parity
        {
            set
            {
                this.m_SerialPort.Parity = value;
                this.m_Parity = (int)value;
            }

            get { return m_SerialPort.Parity; }
        }

        public int DataBits
        {
            set
            {
                this.m_SerialPort.DataBits = value;
                this.m_DataBits = value;
            }

            get { return m_SerialPort.DataBits; }
        }

        public StopBits StopBits
        {
            set
            {
                this.m_SerialPort.StopBits = value;
                this.m_StopBits = (int)value;
            }

            get { return m_SerialPort.StopBits; }
        }

        public int ReadTimeOut
        {
            set
            {
                this.m_SerialPort.ReadTimeOut = value;
                this.m_ReadTimeout = value;
            }

            get { return m_SerialPort.ReadTimeOut; }
        }

        public bool IsOpen
        {
            get { return m_SerialPort.IsOpen; }
        }
        #endregion

        public DelegateOnReadData OnReadData { set { this.m_DelegateOnReadData = value; } }

        public DelegateOnReadData OnGetResult { set { this.m_DelegateOnGetResult = value; } }

        public DelegateOnReadData OnResponseFinish { set { this.m_OnResponseFinish = value; } }

        /// <summary>
        /// Starts a status poll: it resets the buffer and all fan speeds, starts the timer, and
        /// sends "status" with a carriage return. Nothing happens when the port is closed.
        /// </summary>
        public void SetStatus()
        {
            string strCommand = "status" + "\r";

            if ((m_SerialPort != null) && (m_SerialPort.IsOpen))
            {
                // The start time is taken before the send so that the m_Timeout window covers the
                // whole reply.
                m_Time = Environment.TickCount;
                m_StatusTimer.Enabled = true;
                m_Count = 0;
                m_ReadData = "";
                for (int i = 0; i < m_FanSpeed.Length; i++)
                {
                    m_FanSpeed[i] = 0;
                }

                m_SerialPort.Send(strCommand);
            }
        }

        /// <summary>
        /// index is one-based: 1 reads m_FanSpeed[0] and 4 reads m_FanSpeed[3]. An index of 0 or 5,
        /// or a closed port, returns 0.
        /// </summary>
        public int GetFanSpeed(int index)
        {
            if ((m_SerialPort != null) && (m_SerialPort.IsOpen))
            {
                index = index - 1;
                if ((index < m_FanSpeed.Length) && (index >= 0))
                    return m_FanSpeed[index];
                else
                    return 0;
            }
            else
                return 0;
        }

        #region Response handle

        private void HandleOnResponse(string aMessage)
        {
            // A reply containing "No such" starts a new poll, which empties m_ReadData first, so
            // that message becomes the start of the new buffer.
            if (aMessage.Contains("No such")) SetStatus();

            // The text is kept for the status timer to parse, and it is also passed raw to both
            // text callbacks.
            this.m_ReadData += aMessage;

            if (this.m_OnResponse != null)
                this.m_OnResponse(aMessage);

            if (this.m_DelegateOnReadData != null)
                this.m_DelegateOnReadData(aMessage, this.m_nDriverID);
        }

        /// <summary>
        /// Ends the status poll once the reply ends with "\n" or m_Timeout ms have passed: the whole
        /// numbers in the reply are the speeds of fan 1, 2, ... in order.
        /// </summary>
        private void HandleOnStatusTimer(object sender, System.Timers.ElapsedEventArgs e)
        {
            // A tick queued before the poll ended finds the timer stopped.
            if (!m_StatusTimer.Enabled || (!m_ReadData.EndsWith("\n") && Environment.TickCount - m_Time < m_Timeout))
                return;
            m_StatusTimer.Enabled = false;
            m_Count = 0;
            // For example, the reply "1200 1300 0 950\r\n" gives speeds 1200, 1300, 0 and 950 for
            // fans 1 to 4. Tokens that are not numbers are skipped, and numbers past the fourth
            // are dropped.
            foreach (string strValue in m_ReadData.Split(new char[] { ' ', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int nValue;
                if (m_Count < m_FanSpeed.Length && int.TryParse(strValue, out nValue))
                    m_FanSpeed[m_Count++] = nValue;
            }
            // The callback receives the whole raw reply, not the parsed speeds, and it runs on the
            // timer thread.
            if (m_DelegateOnGetResult != null)
                m_DelegateOnGetResult(m_ReadData, m_nDriverID);
        }

        private void HandleOnTimeOut(string aMessage)
        {
        }
        #endregion

        #region setting
        /// <summary>
        /// 載入特殊設定
        /// </summary>
        /// <param name="pXmlElement"></param>
        protected override bool LoadSpecificAttribute(XmlElement pXmlElement)
        {
            bool bRet = false;
            if (null != pXmlElement)
            {
                try
                {
                    // GetAttribute returns an empty string for a missing attribute, and
                    // Convert.ToInt32 throws on it. Fields assigned before the failure keep their
                    // new values, and the method returns false.
                    m_PortName = pXmlElement.GetAttribute(ELEMENT_SPECIFICATT_COMPORT);
                    m_BaudRate = Convert.ToInt32(pXmlElement.GetAttribute(ELEMENT_SPECIFICATT_BAUDRATE));
                    m_Parity = Convert.ToInt32(pXmlElement.GetAttribute(ELEMENT_SPECIFICATT_PARITY));
                    m_DataBits = Convert.ToInt32(pXmlElement.GetAttribute(ELEMENT_SPECIFICATT_DATABITS));
                    m_StopBits = Convert.ToInt32(pXmlElement.GetAttribute(ELEMENT_SPECIFICATT_STOPBITS));
                    m_ReadTimeout = Convert.ToInt32(pXmlElement.GetAttribute(ELEMENT_SPECIFICATT_READTIMEOUT));
                    bRet = true;
                }
                catch (Exception origEx)
                {
                    UtLogHandler.Instance().HandleLog(LOG_TYPE.WARNING, new UtException(origEx.GetBaseException().ToString()), null);
                }

            }
            return bRet;
        }

        /// <summary>
        /// 更新特殊設定
        /// </summary>
        /// <param name="pXmlElement"></param>
        protected override bool UpdateSpecificAttribute(XmlElement pXmlElement)
        {
            bool bRet = false;
            if (null != pXmlElement)
            {
                pXmlElement.SetAttribute(ELEMENT_SPECIFICATT_COMPORT, m_PortName);
                pXmlElement.SetAttribute(ELEMENT_SPECIFICATT_BAUDRATE, m_BaudRate.ToString());
                pXmlElement.SetAttribute(ELEMENT_SPECIFICATT_PARITY, m_Parity.ToString());
                pXmlElement.SetAttribute(ELEMENT_SPECIFICATT_DATABITS, m_DataBits.ToString());
                pXmlElement.SetAttribute(ELEMENT_SPECIFICATT_STOPBITS, m_StopBits.ToString());
                pXmlElement.SetAttribute(ELEMENT_SPECIFICATT_READTIMEOUT, m_ReadTimeout.ToString());
                bRet = true;
            }
            return bRet;
        }
        protected override bool LoadSpecificAttribute(XElement pXElement)
        {
            bool bRet = false;
            if (null != pXElement)
            {
                try
                {
                    // A missing attribute makes Attribute return null, and reading Value then
                    // throws; the exception is caught, and fields already assigned keep their new
                    // values.
                    m_PortName = pXElement.Attribute(ELEMENT_SPECIFICATT_COMPORT).Value;
                    m_BaudRate = Convert.ToInt32(pXElement.Attribute(ELEMENT_SPECIFICATT_BAUDRATE).Value);
                    m_Parity = Convert.ToInt32(pXElement.Attribute(ELEMENT_SPECIFICATT_PARITY).Value);
                    m_DataBits = Convert.ToInt32(pXElement.Attribute(ELEMENT_SPECIFICATT_DATABITS).Value);
                    m_StopBits = Convert.ToInt32(pXElement.Attribute(ELEMENT_SPECIFICATT_STOPBITS).Value);
                    m_ReadTimeout = Convert.ToInt32(pXElement.Attribute(ELEMENT_SPECIFICATT_READTIMEOUT).Value);
                    bRet = true;
                }
                catch (Exception origEx)
                {
                    UtLogHandler.Instance().HandleLog(LOG_TYPE.WARNING, new UtException(origEx.GetBaseException().ToString()), null);
                }

            }
            return bRet;
        }

        /// <summary>
        /// 把XlinqToXml
        /// </summary>
        /// <param name="pXElement"></param>
        protected XmlElement XtoXml(XElement pXElement)
        {
            if (pXElement == null)
                return null;

            XmlElement xEle = null;
            XmlReader reader = null;
            try
            {
                // The XElement is read through a reader into a new XmlDocument, so the result is a
                // separate copy: changes to it do not reach the XElement. Any failure returns
                // null.
                reader = pXElement.CreateReader();
                XmlDocument xDoc = new XmlDocument();
                xEle = xDoc.ReadNode(reader)
                    as XmlElement;
            }
            catch
            {
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }
            return xEle;
        }

        /// <summary>
        /// 更新特殊設定
        /// </summary>
        /// <param name="pXElement"></param>
        protected override bool UpdateSpecificAttribute(XElement pXElement)
        {
            bool bRet = false;
            if (null != pXElement)
            {
                // SetAttributeValue stores the numbers as their string forms, which the loaders
                // then parse back with Convert.ToInt32.
                pXElement.SetAttributeValue(ELEMENT_SPECIFICATT_COMPORT, m_PortName);
                pXElement.SetAttributeValue(ELEMENT_SPECIFICATT_BAUDRATE, m_BaudRate);
                pXElement.SetAttributeValue(ELEMENT_SPECIFICATT_PARITY, m_Parity);
                pXElement.SetAttributeValue(ELEMENT_SPECIFICATT_DATABITS, m_DataBits);
                pXElement.SetAttributeValue(ELEMENT_SPECIFICATT_STOPBITS, m_StopBits);
                pXElement.SetAttributeValue(ELEMENT_SPECIFICATT_READTIMEOUT, m_ReadTimeout);
                bRet = true;
            }

            return bRet;
        }


        #endregion
    }
}
