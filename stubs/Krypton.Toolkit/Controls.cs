// Stand-in for Krypton.Toolkit (the NuGet package is not served on this machine).
// Written from what ParkingCapture's forms call; it is not the maker's code. Every control is the
// plain WinForms control underneath, so text, values, input and events really work. No palettes,
// no custom chrome: the Krypton-only members below only hand on to the plain control's own ones.
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Krypton.Toolkit;

public class KryptonForm : Form
{
}

public class KryptonPanel : Panel, ISupportInitialize
{
    // The forms' designer code brackets panels (and the split container's panels) with these.
    public void BeginInit() { }
    public void EndInit() { }
}

public class KryptonButton : Button
{
    public KryptonButton() => Values = new ButtonValues(this);

    public ButtonValues Values { get; }
}

public class KryptonLabel : Label
{
    public KryptonLabel()
    {
        AutoSize = true;   // Krypton labels size to their text; callers switch this off where they want a fixed box
        Values = new TextValues(this);
        StateCommon = new LabelState(this);
    }

    public TextValues Values { get; }
    public LabelState StateCommon { get; }
}

public class KryptonCheckBox : CheckBox
{
    public KryptonCheckBox()
    {
        AutoSize = true;
        Values = new TextValues(this);
    }

    public TextValues Values { get; }
}

public class KryptonTextBox : TextBox
{
    private const int WM_PAINT = 0x000F;

    public KryptonTextBox() => CueHint = new CueHint(this);

    public CueHint CueHint { get; }

    // The hint is drawn over the empty box after the box has painted itself (the native cue banner
    // does not exist under Mono, so it is drawn here on every platform).
    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        if (m.Msg == WM_PAINT && TextLength == 0 && !string.IsNullOrEmpty(CueHint.CueHintText))
        {
            using var g = CreateGraphics();
            var r = ClientRectangle;
            r.Inflate(-2, 0);
            TextRenderer.DrawText(g, CueHint.CueHintText, Font, r, SystemColors.GrayText, BackColor,
                TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis |
                (Multiline ? TextFormatFlags.Top | TextFormatFlags.WordBreak : TextFormatFlags.VerticalCenter));
        }
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Invalidate();
    }
}

public class KryptonComboBox : ComboBox, ISupportInitialize
{
    void ISupportInitialize.BeginInit() { }
    void ISupportInitialize.EndInit() { }
}

public class KryptonNumericUpDown : NumericUpDown
{
}

public class KryptonListView : ListView
{
}

public class KryptonSplitContainer : SplitContainer
{
    // Panel1/Panel2 are Krypton panels (the designer calls BeginInit/EndInit on them), each filling
    // the split container's own panel, so whatever is added to them is laid out by the splitter.
    public KryptonSplitContainer()
    {
        Panel1 = new KryptonPanel { Dock = DockStyle.Fill };
        Panel2 = new KryptonPanel { Dock = DockStyle.Fill };
        base.Panel1.Controls.Add(Panel1);
        base.Panel2.Controls.Add(Panel2);
    }

    public new KryptonPanel Panel1 { get; }
    public new KryptonPanel Panel2 { get; }
}

/// <summary>Groups check buttons in Krypton; here it only takes part in the designer's init calls.</summary>
public class KryptonCheckSet : Component, ISupportInitialize
{
    public KryptonCheckSet(IContainer container) => container.Add(this);

    void ISupportInitialize.BeginInit() { }
    void ISupportInitialize.EndInit() { }
}

/// <summary>Holds the program-wide look settings; nothing here paints with them.</summary>
public class KryptonManager : Component
{
    private static PaletteMode s_paletteMode;
    private static bool s_applyToolstrips;

    public PaletteMode GlobalPaletteMode { get => s_paletteMode; set => s_paletteMode = value; }
    public bool GlobalApplyToolstrips { get => s_applyToolstrips; set => s_applyToolstrips = value; }
}

public enum PaletteMode
{
    MicrosoftOffice2016DarkGray,
}

public static class KryptonMessageBox
{
    public static DialogResult Show(IWin32Window owner, string text, string caption) =>
        MessageBox.Show(owner, text, caption);
}
