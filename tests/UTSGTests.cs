using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using DRAVALIN.Device;
using Xunit;

// The tests share one serial line and one board.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DRAVALIN.Device.Tests
{
    /// <summary>
    /// Run through stubs/run.sh: the board stand-in answers on the other side of DRIVER_SIDE.
    /// </summary>
    public class UTSGTests
    {
        private const string DRIVER_SIDE = "/tmp/utsg-line/driver";
        private readonly List<string> m_Replies = new List<string>();

        /// <summary>
        /// Builds a fresh settings element on each call; two tests load its text into an
        /// XmlDocument to get the XmlElement form.
        /// </summary>
        private static XElement NewSettings(string strPort)
        {
            return new XElement("Device", new XElement("SpecificAtt", new XAttribute("COMPort", strPort),
                new XAttribute("BaudRate", 19200), new XAttribute("Parity", 0), new XAttribute("DataBits", 8),
                new XAttribute("StopBits", 1), new XAttribute("ReadTimeout", 1000)));
        }

        // As a host joins it: the settings element handed in, LoadSetting, Initiate.
        private UTSG NewDevice(object aElement)
        {
            UTSG pDevice = new UTSG();
            // Locked because AssertReply reads and clears the list from the test thread.
            pDevice.OnResponseFinish = (strMessage, nID) => { lock (m_Replies) m_Replies.Add(strMessage); };
            pDevice.Element = aElement;
            pDevice.LoadSetting();
            Assert.True(pDevice.Initiate());
            return pDevice;
        }

        private void AssertReply(string strExpected)
        {
            // SpinUntil gives up after two seconds without failing, and the Assert.Contains below
            // then fails and shows the collected replies. Clearing also drops any earlier replies
            // that no check asked for.
            SpinWait.SpinUntil(() => { lock (m_Replies) return m_Replies.Contains(strExpected); }, 2000);
            lock (m_Replies)
            {
                Assert.Contains(strExpected, m_Replies);
                m_Replies.Clear();
            }
        }

        [Fact]
        public void SGWritesAndReadsComeBackWithTheirLabels()
        {
            UTSG pDevice = NewDevice(NewSettings(DRIVER_SIDE));
            try
            {
                Assert.True(pDevice.Connect());
                pDevice.SG_ClearData();
                AssertReply("ACK.");
                pDevice.SG_Resolution(UTSG.SG_WRITE, 1000);
                // A read after a write reports the label and the written value; for example,
                // writing 1000 gives "Resolution: 1000".
                pDevice.SG_Resolution(UTSG.SG_READ, 0);
                AssertReply("Resolution: 1000");
                pDevice.SG_Multiple(UTSG.SG_WRITE, 4);
                pDevice.SG_Multiple(UTSG.SG_READ, 0);
                AssertReply("SG_Multi: 4");
                pDevice.SG_LineTriggerLength(UTSG.SG_WRITE, 2048);
                pDevice.SG_LineTriggerLength(UTSG.SG_READ, 0);
                AssertReply("SG_LineTriggerLength: 2048");
                // Start position takes a channel: writing 3000 to channel 2 reads back as "CCD 2
                // start position 3000".
                pDevice.SG_StartPosition(UTSG.SG_WRITE, 2, 3000);
                pDevice.SG_StartPosition(UTSG.SG_READ, 2, 0);
                AssertReply("CCD 2 start position 3000");
                pDevice.SendCommandToSG(UTSG.SG_READ, UTSG.SG_PAGE_CHANNEL, 0);
                AssertReply("SG_PageChannel: 0");
                pDevice.SG_TriggerDir(UTSG.SG_WRITE, UTSG.SG_POSITIVE);
                // SG_POSITIVE reads back as 1.
                pDevice.SG_TriggerDir(UTSG.SG_READ, 0);
                AssertReply("SG_TriggerDir: 1");
                pDevice.SG_ClearPosition(UTSG.SG_WRITE, 7);
                pDevice.SG_ClearPosition(UTSG.SG_READ, 0);
                AssertReply("SG Position: 7");

                // After ClearData, the resolution written above reads back as 0. The unawaited ACK
                // from this call is swept away by the next AssertReply's Clear.
                pDevice.SG_ClearData();
                pDevice.SG_Resolution(UTSG.SG_READ, 0);
                AssertReply("Resolution: 0");
            }
            finally
            {
                pDevice.Dispose();
            }
        }

        [Fact]
        public void StatusPollGivesTheBoardsFanSpeedsAndReconnectWorks()
        {
            UTSG pDevice = NewDevice(NewSettings(DRIVER_SIDE));
            ManualResetEvent pResult = new ManualResetEvent(false);
            string strRead = "";
            pDevice.OnGetResult = (strMessage, nID) => pResult.Set();
            pDevice.OnReadData = (strMessage, nID) => strRead += strMessage;
            try
            {
                Assert.True(pDevice.Connect());
                pDevice.SetStatus();
                // Fails the test if no status result arrives within three seconds.
                Assert.True(pResult.WaitOne(3000));
                // The speeds stubs/run.sh gives the board.
                Assert.Equal(new[] { 1200, 1350, 1500, 1650 }, new[] { pDevice.GetFanSpeed(1), pDevice.GetFanSpeed(2), pDevice.GetFanSpeed(3), pDevice.GetFanSpeed(4) });
                // Fan numbers outside 1 to 4 give 0.
                Assert.Equal(0, pDevice.GetFanSpeed(0));
                Assert.Equal(0, pDevice.GetFanSpeed(5));
                // OnReadData receives the raw text, in which the first two speeds appear in order.
                Assert.Contains("1200 1350", strRead);

                pDevice.DisConnect();
                // DisConnect also resets the held speeds to 0, and the same device can then
                // connect again.
                Assert.Equal(0, pDevice.GetFanSpeed(1));
                Assert.True(pDevice.Connect());
                pDevice.SG_Multiple(UTSG.SG_WRITE, 9);
                pDevice.SG_Multiple(UTSG.SG_READ, 0);
                AssertReply("SG_Multi: 9");
            }
            finally
            {
                pDevice.Dispose();
            }
        }

        [Fact]
        public void ConnectToAMissingPortFailsAndLogsAWarning()
        {
            string strLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UTSG.log");
            UTSG pDevice = NewDevice(NewSettings("/tmp/utsg-line/missing"));
            // The log only grows, so its lines are counted before the connect in order to find the
            // new one.
            int nBefore = File.Exists(strLog) ? File.ReadAllLines(strLog).Length : 0;
            try
            {
                // A missing port makes Connect return false rather than throw, and adds exactly
                // one WARNING line.
                Assert.False(pDevice.Connect());
                string[] pLines = File.ReadAllLines(strLog);
                Assert.Equal(nBefore + 1, pLines.Length);
                Assert.Contains("\tWARNING\t", pLines[nBefore]);
            }
            finally
            {
                pDevice.Dispose();
            }
        }

        [Fact]
        public void SavedSettingsLoadBackFromXmlElementAndXElement()
        {
            XmlDocument pDoc = new XmlDocument();
            pDoc.LoadXml(NewSettings(DRIVER_SIDE).ToString());
            // The same round-trip runs once with an XmlElement and once with an XElement.
            foreach (object pElement in new object[] { pDoc.DocumentElement, NewSettings(DRIVER_SIDE) })
            {
                UTSG pSaved = NewDevice(pElement);
                Assert.True(pSaved.SetParameter("COMPort", "/dev/ttyS5"));
                pSaved.SetParameter("BaudRate", 9600);
                pSaved.SetParameter("Parity", 2);
                pSaved.SetParameter("DataBits", 7);
                pSaved.SetParameter("StopBits", 2);
                // The timeout is set through the property, yet it is saved and loaded as
                // "ReadTimeout".
                pSaved.ReadTimeOut = 500;
                Assert.False(pSaved.SetParameter("Unknown", 1));
                pSaved.SaveSetting();
                pSaved.Dispose();

                // A new device on the same element reads back what SaveSetting wrote.
                UTSG pLoaded = NewDevice(pElement);
                Object pValue = null;
                Assert.False(pLoaded.GetParameter("Unknown", ref pValue));
                string strValues = "";
                foreach (string strName in new[] { "COMPort", "BaudRate", "Parity", "DataBits", "StopBits", "ReadTimeout" })
                {
                    Assert.True(pLoaded.GetParameter(strName, ref pValue));
                    strValues += pValue + " ";
                }
                Assert.Equal("/dev/ttyS5 9600 2 7 2 500 ", strValues);
                pLoaded.Dispose();
            }
        }

        [Fact]
        public void SetupFormAppliesEditedValuesAndSwitchesButtons()
        {
            XmlDocument pDoc = new XmlDocument();
            pDoc.LoadXml(NewSettings(DRIVER_SIDE).ToString());
            UTSG pDevice = NewDevice(pDoc.DocumentElement);
            Form pForm = (Form)pDevice.GetSetupForm();
            // Finds a direct child control by its Name; a missing name throws when [0] is indexed.
            Func<string, Control> Find = strName => pForm.Controls.Find(strName, false)[0];
            try
            {
                pForm.Show();
                // The field already shows the loaded port when the form is shown.
                Assert.Equal(DRIVER_SIDE, Find("COMPort").Text);
                Find("BaudRate").Text = "9600";
                ((Button)Find("Apply")).PerformClick();
                // Apply writes the edited text into the BaudRate attribute of the XmlElement's
                // SpecificAtt child.
                Assert.Equal("9600", ((XmlElement)pDoc.DocumentElement.SelectSingleNode("SpecificAtt")).GetAttribute("BaudRate"));

                ((Button)Find("Connect")).PerformClick();
                // Connect takes the fields' values first, so the edited 9600 becomes the port's
                // baud rate.
                Assert.True(pDevice.IsOpen);
                Assert.Equal(9600, pDevice.BaudRate);
                // Once connected, the Connect button and the fields are locked and Disconnect is
                // enabled; disconnecting reverses this.
                Assert.False(Find("Connect").Enabled);
                Assert.False(Find("BaudRate").Enabled);
                Assert.True(Find("Disconnect").Enabled);

                ((Button)Find("Disconnect")).PerformClick();
                Assert.False(pDevice.IsOpen);
                Assert.True(Find("Connect").Enabled);
                Assert.False(Find("Disconnect").Enabled);
            }
            finally
            {
                pDevice.Dispose();
            }
        }
    }
}
