/*
 * Shows a fixed-size dialog that signs in through ServerClient.LoginUserAsync with the typed email
 * and password. On success it fills the Email, Password and Token properties and closes with OK.
 * On failure the error message stays in the status label and the form stays open for another try.
 * AutoLogin is read straight from the checkbox.
 */
using Krypton.Toolkit;

namespace ParkingCapture;

/// <summary>
/// 운영자 로그인 창 — 이메일/비밀번호로 서버에 로그인해 토큰을 받습니다.
/// 성공하면 Email/Password/Token/AutoLogin을 넘기고 OK로 닫히며, 실패 사유는 창 안에 표시하고 그대로 둡니다.
/// </summary>
public class LoginForm : KryptonForm
{
    private readonly string _serverUrl;

    private KryptonLabel lblEmail;
    private KryptonTextBox txtEmail;
    private KryptonLabel lblPassword;
    private KryptonTextBox txtPassword;
    private KryptonCheckBox chkAutoLogin;
    private KryptonButton btnLogin;
    private KryptonButton btnCancel;
    private KryptonLabel lblStatus;

    public string Email { get; private set; } = "";
    public string Password { get; private set; } = "";
    public string Token { get; private set; } = "";
    public bool AutoLogin => chkAutoLogin.Checked;

    public LoginForm(string serverUrl, string email, bool autoLogin)
    {
        InitializeComponent();
        _serverUrl = serverUrl;
        txtEmail.Text = email;
        chkAutoLogin.Checked = autoLogin;
        UiTheme.Apply(this);
        // When an email is already filled in, focus starts on the password box.
        if (!string.IsNullOrEmpty(email)) ActiveControl = txtPassword;
    }

    private async void BtnLogin_Click(object? sender, EventArgs e)
    {
        var email = txtEmail.Text.Trim();
        var pwd = txtPassword.Text;
        if (email == "" || pwd == "") { SetStatus("이메일과 비밀번호를 입력하세요.", true); return; }
        // The button is disabled during the await so a second click cannot start a second login.
        btnLogin.Enabled = false;
        SetStatus("로그인 중…", false);
        try
        {
            Token = await new ServerClient(_serverUrl).LoginUserAsync(email, pwd);
            Email = email;
            Password = pwd;
            // The properties are filled before DialogResult is set, because setting it closes the
            // modal dialog and the caller reads them afterwards.
            DialogResult = DialogResult.OK;
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, true);
            btnLogin.Enabled = true;
        }
    }

    private void SetStatus(string msg, bool error)
    {
        lblStatus.StateCommon.ShortText.Color1 = error ? Color.Firebrick : UiTheme.SubText;
        lblStatus.Text = msg;
    }

    private void InitializeComponent()
    {
        lblEmail = new KryptonLabel { Location = new Point(16, 18), Size = new Size(90, 29), Values = { Text = "이메일" } };
        txtEmail = new KryptonTextBox { Location = new Point(110, 16), Size = new Size(280, 31), TabIndex = 0 };
        txtEmail.CueHint.CueHintText = "operator@example.com";
        lblPassword = new KryptonLabel { Location = new Point(16, 58), Size = new Size(90, 29), Values = { Text = "비밀번호" } };
        txtPassword = new KryptonTextBox { Location = new Point(110, 56), Size = new Size(280, 31), TabIndex = 1, UseSystemPasswordChar = true };
        chkAutoLogin = new KryptonCheckBox { Location = new Point(110, 96), Size = new Size(280, 26), TabIndex = 2, Values = { Text = "자동 로그인 (이 PC에 비밀번호 저장)" } };
        btnLogin = new KryptonButton { Location = new Point(110, 132), Size = new Size(136, 38), TabIndex = 3, Values = { Text = "로그인" } };
        btnLogin.Click += BtnLogin_Click;
        btnCancel = new KryptonButton { Location = new Point(254, 132), Size = new Size(136, 38), TabIndex = 4, DialogResult = DialogResult.Cancel, Values = { Text = "취소" } };
        lblStatus = new KryptonLabel { Location = new Point(16, 180), Size = new Size(374, 40), Values = { Text = "" } };
        SuspendLayout();
        Controls.AddRange(new Control[] { lblEmail, txtEmail, lblPassword, txtPassword, chkAutoLogin, btnLogin, btnCancel, lblStatus });
        AcceptButton = btnLogin;
        CancelButton = btnCancel;
        ClientSize = new Size(408, 228);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Text = "그린주차 로그인";
        ResumeLayout(false);
    }
}
