using System.Windows.Forms;

namespace ParkingCapture;

/// <summary>
/// ROI 편집기의 그림 면. 방향키·Delete 가 포커스 이동 등으로 가로채이지 않도록
/// 입력키로 처리한다.
/// </summary>
public sealed class EditorCanvas : Panel
{
    public EditorCanvas()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        // Makes the panel focusable so it receives key events.
        SetStyle(ControlStyles.Selectable, true);
        TabStop = true;
    }

    protected override bool IsInputKey(Keys keyData)
    {
        // Modifiers are masked off, so Shift or Ctrl with an arrow also counts.
        Keys k = keyData & Keys.KeyCode;
        if (k is Keys.Up or Keys.Down or Keys.Left or Keys.Right or Keys.Delete)
            return true;
        return base.IsInputKey(keyData);
    }
}
