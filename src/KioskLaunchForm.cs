/*
 * Lets staff open the customer self-service kiosk page for one of their parking lots. The
 * constructor fills the lot list, and the button handler asks the server for a kiosk token using
 * the chosen lot, free minutes and optional merchant name. The token is appended to the kiosk URL
 * fragment and opened in the default browser; errors are shown in the status label.
 */
using Krypton.Toolkit;

namespace ParkingCapture;

/// <summary>
/// 손님 셀프 정산 키오스크(웹) 열기. 내 소속 주차면을 콤보박스로 선택 → 키오스크
/// 토큰 발급 → 기본 브라우저로 /kiosk#t=&lt;token&gt; 오픈.
/// 손님이 보는 화면(태블릿·PC)에 켜두면 손님이 차량번호 입력 후 스스로 무료시간을 받습니다.
/// </summary>
public class KioskLaunchForm : KryptonForm
{
    private readonly string _serverUrl;
    private readonly string _userToken;

    private System.ComponentModel.IContainer? components = null;
    private KryptonLabel lblIntro;
    private KryptonLabel lblLot;
    private KryptonComboBox cboLot;
    private KryptonLabel lblMin;
    private KryptonNumericUpDown numMinutes;
    private KryptonLabel lblMerchant;
    private KryptonTextBox txtMerchant;
    private KryptonButton btnOpen;
    private KryptonLabel lblStatus;

    public KioskLaunchForm(string serverUrl, string userToken, List<MyLotDto> lots)
    {
        InitializeComponent();
        // Trimming the trailing slash keeps the later "/kiosk" concatenation from producing a
        // double slash.
        _serverUrl = serverUrl.TrimEnd('/');
        _userToken = userToken;
        foreach (var lot in lots) cboLot.Items.Add(lot);
        if (cboLot.Items.Count > 0) cboLot.SelectedIndex = 0;
        UiTheme.Apply(this);
    }

    private async void BtnOpen_Click(object? sender, EventArgs e)
    {
        if (cboLot.SelectedItem is not MyLotDto lot) { SetStatus("주차면을 선택하세요.", true); return; }
        // Disabled during the request so a double click cannot issue two tokens; it is re-enabled
        // only on failure.
        btnOpen.Enabled = false;
        SetStatus("키오스크 토큰 발급 중…", false);
        try
        {
            var minutes = (int)numMinutes.Value;
            var merchant = txtMerchant.Text.Trim();
            var tok = await new ServerClient(_serverUrl).IssueKioskTokenAsync(_userToken, lot.Id, minutes, merchant);
            // The token is escaped because it goes into the URL fragment.
            var url = _serverUrl + "/kiosk#t=" + Uri.EscapeDataString(tok.Token);
            MonoShell.Open(url);
            SetStatus($"'{tok.LotName}' 키오스크를 브라우저로 열었습니다 (무료 {tok.FreeMinutes}분).", false);
            // Setting DialogResult closes the form when it is shown modally.
            DialogResult = DialogResult.OK;
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, true);
            btnOpen.Enabled = true;
        }
    }

    private void SetStatus(string msg, bool error)
    {
        lblStatus.StateCommon.ShortText.Color1 = error ? System.Drawing.Color.Firebrick : UiTheme.SubText;
        lblStatus.Text = msg;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        lblIntro = new KryptonLabel();
        lblLot = new KryptonLabel();
        cboLot = new KryptonComboBox();
        lblMin = new KryptonLabel();
        numMinutes = new KryptonNumericUpDown();
        lblMerchant = new KryptonLabel();
        txtMerchant = new KryptonTextBox();
        btnOpen = new KryptonButton();
        lblStatus = new KryptonLabel();
        ((System.ComponentModel.ISupportInitialize)cboLot).BeginInit();
        SuspendLayout();
        //
        // lblIntro
        //
        lblIntro.Location = new System.Drawing.Point(16, 14);
        lblIntro.Name = "lblIntro";
        lblIntro.Size = new System.Drawing.Size(524, 53);
        lblIntro.TabIndex = 0;
        lblIntro.Values.Text = "손님이 보는 화면(태블릿·PC)에 열어두세요. 손님이 차량번호만\n입력하면 스스로 무료시간을 받습니다.";
        //
        // lblLot
        //
        lblLot.Location = new System.Drawing.Point(16, 70);
        lblLot.Name = "lblLot";
        lblLot.Size = new System.Drawing.Size(90, 29);
        lblLot.TabIndex = 1;
        lblLot.Values.Text = "주차면";
        //
        // cboLot
        //
        cboLot.DropDownStyle = ComboBoxStyle.DropDownList;
        cboLot.Location = new System.Drawing.Point(138, 68);
        cboLot.Name = "cboLot";
        cboLot.Size = new System.Drawing.Size(302, 30);
        cboLot.TabIndex = 2;
        //
        // lblMin
        //
        lblMin.Location = new System.Drawing.Point(16, 112);
        lblMin.Name = "lblMin";
        lblMin.Size = new System.Drawing.Size(116, 29);
        lblMin.TabIndex = 3;
        lblMin.Values.Text = "무료시간(분)";
        //
        // numMinutes
        //
        numMinutes.Increment = 1m;
        numMinutes.Location = new System.Drawing.Point(138, 110);
        numMinutes.Maximum = 1440m;
        numMinutes.Minimum = 1m;
        numMinutes.Name = "numMinutes";
        numMinutes.Size = new System.Drawing.Size(102, 30);
        numMinutes.TabIndex = 4;
        numMinutes.Value = 60m;
        //
        // lblMerchant
        //
        lblMerchant.Location = new System.Drawing.Point(16, 156);
        lblMerchant.Name = "lblMerchant";
        lblMerchant.Size = new System.Drawing.Size(116, 29);
        lblMerchant.TabIndex = 5;
        lblMerchant.Values.Text = "업체명(선택)";
        //
        // txtMerchant
        //
        txtMerchant.CueHint.CueHintText = "예: 즐거운식당";
        txtMerchant.Location = new System.Drawing.Point(138, 154);
        txtMerchant.Name = "txtMerchant";
        txtMerchant.Size = new System.Drawing.Size(302, 31);
        txtMerchant.TabIndex = 6;
        //
        // btnOpen
        //
        btnOpen.Location = new System.Drawing.Point(138, 198);
        btnOpen.Name = "btnOpen";
        btnOpen.Size = new System.Drawing.Size(302, 40);
        btnOpen.TabIndex = 7;
        btnOpen.Values.DropDownArrowColor = System.Drawing.Color.Empty;
        btnOpen.Values.Text = "🅿 키오스크 열기 (브라우저)";
        btnOpen.Click += BtnOpen_Click;
        //
        // lblStatus
        //
        lblStatus.Location = new System.Drawing.Point(16, 250);
        lblStatus.Name = "lblStatus";
        lblStatus.Size = new System.Drawing.Size(430, 40);
        lblStatus.TabIndex = 8;
        lblStatus.Values.Text = "";
        //
        // KioskLaunchForm
        //
        AcceptButton = btnOpen;
        ClientSize = new System.Drawing.Size(460, 300);
        Controls.Add(lblIntro);
        Controls.Add(lblLot);
        Controls.Add(cboLot);
        Controls.Add(lblMin);
        Controls.Add(numMinutes);
        Controls.Add(lblMerchant);
        Controls.Add(txtMerchant);
        Controls.Add(btnOpen);
        Controls.Add(lblStatus);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "KioskLaunchForm";
        StartPosition = FormStartPosition.CenterParent;
        Text = "손님 셀프 키오스크 열기";
        ((System.ComponentModel.ISupportInitialize)cboLot).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
