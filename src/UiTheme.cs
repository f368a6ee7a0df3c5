namespace ParkingCapture;

/// <summary>
/// 앱 공통 테마 — 어두운 배경(메인 화면의 초록/빨강 상태색 기준)을 폼과 그 안의 컨트롤에 적용.
/// InitDarkMode() 전에는 시스템 색을 그대로 씁니다.
/// </summary>
public static class UiTheme
{
    private static bool _dark;
    private static readonly Color Back = Color.FromArgb(32, 33, 36);
    private static readonly Color Field = Color.FromArgb(45, 47, 52);
    private static readonly Color ButtonBack = Color.FromArgb(58, 61, 68);
    private static readonly Color Text = Color.FromArgb(232, 234, 237);

    /// <summary>보조 설명 글자색(흐린 회색).</summary>
    public static Color SubText => _dark ? Color.FromArgb(154, 160, 166) : SystemColors.GrayText;

    /// <summary>프로그램 시작 시 한 번 — 이후 Apply가 어두운 색을 씁니다.</summary>
    public static void InitDarkMode() => _dark = true;

    /// <summary>폼(또는 컨트롤)과 그 하위 컨트롤 전체에 테마 색 적용. 미리보기(PictureBox)는 건드리지 않음.</summary>
    public static void Apply(Control root)
    {
        // Before InitDarkMode nothing changes. A PictureBox and everything inside it keep their
        // own colours.
        if (!_dark || root is PictureBox) return;
        switch (root)
        {
            case TextBoxBase or ComboBox or ListView or NumericUpDown or ListBox:
                root.BackColor = Field; root.ForeColor = Text; break;
            // CheckBox and RadioButton derive from ButtonBase. They are excluded here, so they
            // keep the parent's background.
            case ButtonBase and not CheckBox and not RadioButton:
                root.BackColor = ButtonBack; root.ForeColor = Text; break;
            case Form or Panel or SplitContainer or GroupBox or TabPage:
                root.BackColor = Back; root.ForeColor = Text; break;
        }
        // This recurses even for types the switch skips, so containers nested in unmatched
        // controls are still reached.
        foreach (Control c in root.Controls) Apply(c);
    }
}
