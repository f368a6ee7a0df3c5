// Stand-in for Krypton.Toolkit (the NuGet package is not served on this machine).
// Written from what ParkingCapture's forms call; it is not the maker's code.
// The small value objects the forms reach through (.Values, .StateCommon, .CueHint); each one reads
// and writes the owning plain control.
using System.Drawing;
using System.Windows.Forms;

namespace Krypton.Toolkit;

/// <summary><c>control.Values.Text</c> is the control's own Text.</summary>
public class TextValues
{
    private readonly Control _owner;

    internal TextValues(Control owner) => _owner = owner;

    public string Text { get => _owner.Text; set => _owner.Text = value; }
}

public class ButtonValues : TextValues
{
    internal ButtonValues(Control owner) : base(owner) { }

    /// <summary>Kept as set; plain buttons have no drop-down arrow to colour.</summary>
    public Color DropDownArrowColor { get; set; }
}

/// <summary><c>label.StateCommon.ShortText.Color1</c> is the label's ForeColor.</summary>
public class LabelState
{
    internal LabelState(Control owner) => ShortText = new TextColor(owner);

    public TextColor ShortText { get; }
}

public class TextColor
{
    private readonly Control _owner;

    internal TextColor(Control owner) => _owner = owner;

    public Color Color1 { get => _owner.ForeColor; set => _owner.ForeColor = value; }
}

/// <summary>The grey hint a <see cref="KryptonTextBox"/> shows while it is empty.</summary>
public class CueHint
{
    private readonly Control _owner;
    private string _text = "";

    internal CueHint(Control owner) => _owner = owner;

    public string CueHintText
    {
        get => _text;
        set { _text = value ?? ""; _owner.Invalidate(); }
    }
}
