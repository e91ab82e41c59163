using System.Windows.Forms;

namespace ObriDex;

internal sealed class NoArrowComboBox : ComboBox
{
    protected override void WndProc(ref Message m)
    {
        // Keyboard can change the value without opening the popup list. Reject it outright.
        if (m.Msg == 0x100 || m.Msg == 0x104)
        {
            // For key-down messages WParam holds the virtual-key code, which maps directly onto
            // Keys.
            Keys key = (Keys)m.WParam.ToInt32();
            if (key == Keys.Left || key == Keys.Up || key == Keys.Right || key == Keys.Down)
                return;
        }

        base.WndProc(ref m);
    }
}
