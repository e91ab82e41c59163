using System.Windows.Forms;

namespace ObriDex;

internal sealed class NoArrowComboBox : ComboBox
{
    protected override void WndProc(ref Message m)
    {
        // Keyboard can change the value without opening the popup list. Reject it outright.
        if (m.Msg == 0x100 || m.Msg == 0x104)
        {
            int key = m.WParam.ToInt32();
            if (key == 37 || key == 38 || key == 39 || key == 40) // arrow keys
                return;
        }

        base.WndProc(ref m);
    }
}
