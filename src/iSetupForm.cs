using System.Windows.Forms;

namespace DRAVALIN.Device
{
    /// <summary>
    /// The setup form a device hands the host through GetSetupForm.
    /// </summary>
    public interface iSetupForm
    {
        DialogResult ShowDialog();
    }
}
