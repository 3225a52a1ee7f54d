// A host's part: loads the device's settings from example/UTSG.xml, drives one UTSG through its
// jobs and saves the settings back. Usage (from the repository root):
// Example.exe [--setup] [RESOLUTION [MULTI [LINE_TRIGGER [START_POSITION]]]]
using System;
using System.Threading;
using System.Xml;
using DRAVALIN.Device;

namespace DRAVALIN.Example
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // The settings file is read here and written back at the end, so a run keeps whatever
            // the device stored in its element.
            const string strFile = "example/UTSG.xml";
            // The --setup flag may appear anywhere and every other argument counts by position.
            // For example, "Example.exe 2000 --setup 8" leaves values as {"2000", "8"}, which
            // gives resolution 2000 and multiple 8.
            bool bSetup = Array.IndexOf(args, "--setup") >= 0;
            string[] values = Array.FindAll(args, s => s != "--setup");
            // Value(i, d) returns the i-th positional argument, or d when fewer were given; an
            // argument that is not a number makes int.Parse throw.
            Func<int, int, int> Value = (i, nDefault) => i < values.Length ? int.Parse(values[i]) : nDefault;

            XmlDocument pDoc = new XmlDocument();
            pDoc.Load(strFile);
            UTSG pDevice = new UTSG();
            // The status callback below sets this, so the main thread can wait for the answer to
            // SetStatus.
            ManualResetEvent pStatusDone = new ManualResetEvent(false);
            pDevice.OnResponseFinish = (strMessage, nID) => Console.WriteLine("SG " + nID + ": " + strMessage);
            pDevice.OnGetResult = (strMessage, nID) => { Console.WriteLine("Status: " + strMessage.Trim()); pStatusDone.Set(); };
            pDevice.OnShowMessage = strMessage => Console.WriteLine(strMessage);
            // The element is handed in before LoadSetting, which reads the device's settings from
            // it.
            pDevice.Element = pDoc.DocumentElement;
            pDevice.LoadSetting();
            pDevice.Initiate();
            Console.WriteLine("Connect: " + pDevice.Connect());
            if (bSetup)
                pDevice.GetSetupForm().ShowDialog();

            // Commands go out only if Connect left the port open, but the settings are saved
            // either way.
            if (pDevice.IsOpen)
            {
                // Each write is followed by a read of the same setting, and its labelled reply
                // arrives through OnResponseFinish.
                pDevice.SG_Resolution(UTSG.SG_WRITE, Value(0, 1000));
                pDevice.SG_Resolution(UTSG.SG_READ, 0);
                pDevice.SG_Multiple(UTSG.SG_WRITE, Value(1, 4));
                pDevice.SG_Multiple(UTSG.SG_READ, 0);
                pDevice.SG_LineTriggerLength(UTSG.SG_WRITE, Value(2, 16384));
                pDevice.SG_LineTriggerLength(UTSG.SG_READ, 0);
                pDevice.SG_StartPosition(UTSG.SG_WRITE, 1, Value(3, 5000));
                pDevice.SG_StartPosition(UTSG.SG_READ, 1, 0);
                pDevice.SG_TriggerDir(UTSG.SG_WRITE, UTSG.SG_POSITIVE);
                pDevice.SG_TriggerDir(UTSG.SG_READ, 0);
                pDevice.SG_ClearPosition(UTSG.SG_READ, 0);
                pDevice.SG_ClearPosition(UTSG.SG_WRITE, 0);
                pDevice.SG_ClearData();
                pDevice.SetStatus();
                // Waits at most three seconds; on timeout the loop below still prints whatever fan
                // speeds the device holds.
                pStatusDone.WaitOne(3000);
                for (int i = 1; i <= 4; i++)
                    Console.WriteLine("Fan " + i + ": " + pDevice.GetFanSpeed(i));
            }

            pDevice.SaveSetting();
            pDoc.Save(strFile);
            pDevice.DisConnect();
            pDevice.Dispose();
            return 0;
        }
    }
}
