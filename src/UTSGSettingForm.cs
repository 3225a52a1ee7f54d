using System;
using System.Windows.Forms;

namespace DRAVALIN.Device
{
    /// <summary>
    /// Setup form of UTSG: shows the six serial settings, hands edited values back to the device,
    /// applies them to the settings element and connects or disconnects the port.
    /// </summary>
    public class UTSGSettingForm : Form, iSetupForm
    {
        public delegate void DelegateOnApply();

        // One field each, named by the setting's attribute name, the name GetParameter and
        // SetParameter take.
        private static readonly string[] PARAMETER_NAMES = { "COMPort", "BaudRate", "Parity", "DataBits", "StopBits", "ReadTimeout" };

        private UTSG m_Device;
        private TextBox[] m_Fields;
        private Button m_btnApply;
        private Button m_btnConnect;
        private Button m_btnDisconnect;
        private DelegateOnApply m_OnApplySetting = null;

        public UTSGSettingForm(UTSG aDevice)
        {
            m_Device = aDevice;
            this.Text = "SG Setting";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.ClientSize = new System.Drawing.Size(280, 230);

            m_Fields = new TextBox[PARAMETER_NAMES.Length];
            for (int i = 0; i < PARAMETER_NAMES.Length; i++)
            {
                Label pLabel = new Label();
                pLabel.Text = PARAMETER_NAMES[i];
                pLabel.SetBounds(12, 15 + 30 * i, 90, 20);
                m_Fields[i] = new TextBox();
                m_Fields[i].Name = PARAMETER_NAMES[i];
                m_Fields[i].SetBounds(110, 12 + 30 * i, 158, 20);
                this.Controls.Add(pLabel);
                this.Controls.Add(m_Fields[i]);
            }

            m_btnApply = this.AddButton("Apply", 12, (sender, e) => { if (m_OnApplySetting != null) m_OnApplySetting(); });
            m_btnConnect = this.AddButton("Connect", 98, (sender, e) =>
            {
                this.CollectionParameter();
                m_Device.Initiate();
                m_Device.Connect();
            });
            m_btnDisconnect = this.AddButton("Disconnect", 184, (sender, e) => m_Device.DisConnect());
            this.SwitchUI(false);
        }

        public DelegateOnApply OnApplySetting { set { this.m_OnApplySetting = value; } }

        /// <summary>
        /// Shows the values the device keeps.
        /// </summary>
        public void RefleshParameter()
        {
            for (int i = 0; i < PARAMETER_NAMES.Length; i++)
            {
                Object pValue = null;
                if (m_Device.GetParameter(PARAMETER_NAMES[i], ref pValue))
                    m_Fields[i].Text = Convert.ToString(pValue);
            }
        }

        /// <summary>
        /// Hands the shown values back to the device.
        /// </summary>
        public void CollectionParameter()
        {
            for (int i = 0; i < PARAMETER_NAMES.Length; i++)
            {
                m_Device.SetParameter(PARAMETER_NAMES[i], m_Fields[i].Text);
            }
        }

        /// <summary>
        /// Connected: settings and Connect are locked and Disconnect is enabled; otherwise the
        /// reverse.
        /// </summary>
        public void SwitchUI(bool bConnected)
        {
            foreach (TextBox pField in m_Fields)
                pField.Enabled = !bConnected;
            m_btnConnect.Enabled = !bConnected;
            m_btnDisconnect.Enabled = bConnected;
        }

        private Button AddButton(string strText, int nLeft, EventHandler aOnClick)
        {
            Button pButton = new Button();
            pButton.Name = strText;
            pButton.Text = strText;
            pButton.SetBounds(nLeft, 192, 80, 26);
            pButton.Click += aOnClick;
            this.Controls.Add(pButton);
            return pButton;
        }
    }
}
