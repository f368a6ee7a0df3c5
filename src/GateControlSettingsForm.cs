/*
 * A settings dialog for gate output devices. The constructor copies an AppConfig's GateOutput
 * values into the controls, and Collect reads them back into a new GateOutputConfig. Saving puts
 * that object on the AppConfig passed in. The two test buttons build a GateOutput from the unsaved
 * form values, fire the allow or deny sequence, and show whatever the device logs through its
 * callback.
 */
using System.ComponentModel;
using System.Drawing;
using Krypton.Toolkit;

namespace ParkingCapture;

/// <summary>
/// 게이트 출력장치(차단기·경적·경광등) 제어 전용 설정 창. 채널별 명령은 장비마다 달라
/// 설정화했고, 여기서 값을 편집하고 테스트 버튼으로 검증한다.
/// </summary>
public class GateControlSettingsForm : KryptonForm
{
    private IContainer components;

    private KryptonLabel lblTitle;
    private KryptonCheckBox chkEnabled;

    private KryptonLabel lblTransport;
    private KryptonComboBox cboTransport;
    private KryptonLabel lblTransportNote;

    private KryptonLabel lblSerial;
    private KryptonTextBox txtSerialPort;
    private KryptonLabel lblBaud;
    private KryptonNumericUpDown numBaud;

    private KryptonLabel lblHost;
    private KryptonTextBox txtHost;
    private KryptonLabel lblTcpPort;
    private KryptonNumericUpDown numTcpPort;

    private KryptonLabel lblPulse;
    private KryptonNumericUpDown numBarrierPulse;
    private KryptonLabel lblAlarm;
    private KryptonNumericUpDown numAlarm;

    private KryptonLabel lblChannels;
    private KryptonLabel lblColUse;
    private KryptonLabel lblColOn;
    private KryptonLabel lblColOff;

    private KryptonLabel lblBarrier;
    private KryptonCheckBox chkBarrier;
    private KryptonTextBox txtBarrierOn;
    private KryptonTextBox txtBarrierOff;

    private KryptonLabel lblHorn;
    private KryptonCheckBox chkHorn;
    private KryptonTextBox txtHornOn;
    private KryptonTextBox txtHornOff;

    private KryptonLabel lblBeacon;
    private KryptonCheckBox chkBeacon;
    private KryptonTextBox txtBeaconOn;
    private KryptonTextBox txtBeaconOff;

    private KryptonLabel lblHelp;

    private KryptonButton btnTestAllow;
    private KryptonButton btnTestDeny;
    private KryptonButton btnOk;
    private KryptonButton btnCancel;

    /// <summary>
    /// Holds the caller's AppConfig when the second constructor is used, so saving changes the
    /// caller's object. With the parameterless constructor it is a private blank instance.
    /// </summary>
    private AppConfig _cfg = new();

    /// <summary>
    /// The index order must match the combo items added in the constructor, because the selected
    /// index maps straight to these strings. For example, "tcp" is index 2, which is "네트워크(TCP)".
    /// </summary>
    private static readonly string[] TransportValues = { "null", "serial", "tcp", "http" };

    public GateControlSettingsForm()
    {
        InitializeComponent();
        UiTheme.Apply(this);

        cboTransport.Items.AddRange(new object[] { "드라이런(로그만·테스트)", "시리얼(RS232/USB)", "네트워크(TCP)", "HTTP 스마트릴레이" });
        cboTransport.SelectedIndex = 0;
    }

    public GateControlSettingsForm(AppConfig cfg) : this()
    {
        _cfg = cfg;
        var g = _cfg.GateOutput;
        chkEnabled.Checked = g.Enabled;
        // A null transport counts as "null", and matching ignores case. An unknown value such as
        // "udp" gives -1, which falls back to index 0, the dry run.
        var ti = Array.IndexOf(TransportValues, (g.Transport ?? "null").ToLowerInvariant());
        cboTransport.SelectedIndex = ti >= 0 ? ti : 0;
        txtSerialPort.Text = g.SerialPort;
        // The clamp ranges match the Minimum and Maximum set in InitializeComponent, so a stored
        // value outside them loads as the nearest limit. For example, BaudRate 0 loads as 300.
        numBaud.Value = Math.Clamp(g.BaudRate, 300, 921600);
        txtHost.Text = g.Host;
        numTcpPort.Value = Math.Clamp(g.TcpPort, 1, 65535);
        numBarrierPulse.Value = Math.Clamp(g.BarrierPulseMs, 0, 60000);
        numAlarm.Value = Math.Clamp(g.AlarmMs, 0, 60000);

        LoadChannel(g.Barrier, chkBarrier, txtBarrierOn, txtBarrierOff);
        LoadChannel(g.Horn, chkHorn, txtHornOn, txtHornOff);
        LoadChannel(g.Beacon, chkBeacon, txtBeaconOn, txtBeaconOff);
    }

    private static void LoadChannel(GateChannelCmd c, KryptonCheckBox chk, KryptonTextBox on, KryptonTextBox off)
    {
        chk.Checked = c.Enabled;
        on.Text = c.On;
        off.Text = c.Off;
    }

    /// <summary>
    /// Writes into the channel objects of the config being built, trimming the ON and OFF commands.
    /// </summary>
    private static void SaveChannel(GateChannelCmd c, KryptonCheckBox chk, KryptonTextBox on, KryptonTextBox off)
    {
        c.Enabled = chk.Checked;
        c.On = on.Text.Trim();
        c.Off = off.Text.Trim();
    }

    private GateOutputConfig Collect()
    {
        // A new object is built on each call, so neither tests nor edits touch _cfg until OK. If
        // no item is selected, SelectedIndex is -1, and the clamp turns it into index 0, "null".
        var g = new GateOutputConfig
        {
            Enabled = chkEnabled.Checked,
            Transport = TransportValues[Math.Clamp(cboTransport.SelectedIndex, 0, TransportValues.Length - 1)],
            SerialPort = txtSerialPort.Text.Trim(),
            BaudRate = (int)numBaud.Value,
            Host = txtHost.Text.Trim(),
            TcpPort = (int)numTcpPort.Value,
            BarrierPulseMs = (int)numBarrierPulse.Value,
            AlarmMs = (int)numAlarm.Value,
        };
        SaveChannel(g.Barrier, chkBarrier, txtBarrierOn, txtBarrierOff);
        SaveChannel(g.Horn, chkHorn, txtHornOn, txtHornOff);
        SaveChannel(g.Beacon, chkBeacon, txtBeaconOn, txtBeaconOff);
        return g;
    }

    /// <summary>
    /// Only OK writes back. Cancel and closing the dialog leave _cfg unchanged.
    /// </summary>
    private void btnOk_Click(object? sender, EventArgs e)
    {
        _cfg.GateOutput = Collect();
    }

    private void RunTest(bool deny)
    {
        var g = Collect();
        g.Enabled = true; // 테스트는 채널 사용·전송 방식만 보고 검증 — 사용 체크가 꺼져 있어도 시험할 수 있게
        var msgs = new List<string>();
        try
        {
            // Log lines from the device object are gathered through this callback. The using
            // statement disposes it after the 300 ms wait, which blocks the UI thread.
            using var gate = GateOutput.Create(g, m => msgs.Add(m));
            if (deny) gate.DenyEntry(); else gate.AllowEntry();
            Thread.Sleep(300);
        }
        catch (Exception ex) { msgs.Add("오류: " + ex.Message); }

        KryptonMessageBox.Show(this,
            (deny ? "미정산 경보 테스트" : "정상 입차(개방) 테스트") + "\n\n" +
            (msgs.Count > 0 ? string.Join("\n", msgs) : "(전송 로그 없음 — 채널 사용/명령을 확인하세요)"),
            "게이트 출력 테스트");
    }

    private void btnTestAllow_Click(object? sender, EventArgs e) => RunTest(false);
    private void btnTestDeny_Click(object? sender, EventArgs e) => RunTest(true);

    protected override void Dispose(bool disposing)
    {
        // components is the container created first in InitializeComponent.
        if (disposing && (components != null)) components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// The numeric ranges set here must stay in step with the clamps in the loading constructor.
    /// btnOk has both DialogResult.OK and a Click handler, so Collect runs before the dialog
    /// closes.
    /// </summary>
    private void InitializeComponent()
    {
        components = new Container();
        lblTitle = new KryptonLabel();
        chkEnabled = new KryptonCheckBox();
        lblTransport = new KryptonLabel();
        cboTransport = new KryptonComboBox();
        lblTransportNote = new KryptonLabel();
        lblSerial = new KryptonLabel();
        txtSerialPort = new KryptonTextBox();
        lblBaud = new KryptonLabel();
        numBaud = new KryptonNumericUpDown();
        lblHost = new KryptonLabel();
        txtHost = new KryptonTextBox();
        lblTcpPort = new KryptonLabel();
        numTcpPort = new KryptonNumericUpDown();
        lblPulse = new KryptonLabel();
        numBarrierPulse = new KryptonNumericUpDown();
        lblAlarm = new KryptonLabel();
        numAlarm = new KryptonNumericUpDown();
        lblChannels = new KryptonLabel();
        lblColUse = new KryptonLabel();
        lblColOn = new KryptonLabel();
        lblColOff = new KryptonLabel();
        lblBarrier = new KryptonLabel();
        chkBarrier = new KryptonCheckBox();
        txtBarrierOn = new KryptonTextBox();
        txtBarrierOff = new KryptonTextBox();
        lblHorn = new KryptonLabel();
        chkHorn = new KryptonCheckBox();
        txtHornOn = new KryptonTextBox();
        txtHornOff = new KryptonTextBox();
        lblBeacon = new KryptonLabel();
        chkBeacon = new KryptonCheckBox();
        txtBeaconOn = new KryptonTextBox();
        txtBeaconOff = new KryptonTextBox();
        lblHelp = new KryptonLabel();
        btnTestAllow = new KryptonButton();
        btnTestDeny = new KryptonButton();
        btnOk = new KryptonButton();
        btnCancel = new KryptonButton();
        ((ISupportInitialize)cboTransport).BeginInit();
        SuspendLayout();
        //
        // lblTitle
        //
        lblTitle.Location = new Point(24, 20);
        lblTitle.Name = "lblTitle";
        lblTitle.Size = new Size(400, 29);
        lblTitle.TabIndex = 0;
        lblTitle.Values.Text = "게이트 출력장치 제어 (차단기·경적·경광등)";
        //
        // chkEnabled
        //
        chkEnabled.Location = new Point(24, 62);
        chkEnabled.Name = "chkEnabled";
        chkEnabled.Size = new Size(360, 25);
        chkEnabled.TabIndex = 1;
        chkEnabled.Values.Text = "이 컴퓨터에서 게이트 출력장치 제어 사용";
        //
        // lblTransport
        //
        lblTransport.Location = new Point(24, 104);
        lblTransport.Name = "lblTransport";
        lblTransport.Size = new Size(90, 29);
        lblTransport.TabIndex = 2;
        lblTransport.Values.Text = "전송 방식";
        //
        // cboTransport
        //
        cboTransport.DropDownStyle = ComboBoxStyle.DropDownList;
        cboTransport.Location = new Point(200, 102);
        cboTransport.Name = "cboTransport";
        cboTransport.Size = new Size(280, 22);
        cboTransport.TabIndex = 3;
        //
        // lblTransportNote
        //
        lblTransportNote.Location = new Point(24, 142);
        lblTransportNote.Name = "lblTransportNote";
        lblTransportNote.Size = new Size(700, 29);
        lblTransportNote.TabIndex = 4;
        lblTransportNote.Values.Text = "설정형 — 현장 릴레이/장비에 맞춰 아래 채널 명령을 입력하세요.";
        //
        // lblSerial
        //
        lblSerial.Location = new Point(24, 186);
        lblSerial.Name = "lblSerial";
        lblSerial.Size = new Size(90, 29);
        lblSerial.TabIndex = 5;
        lblSerial.Values.Text = "시리얼 포트";
        //
        // txtSerialPort
        //
        txtSerialPort.Location = new Point(200, 184);
        txtSerialPort.Name = "txtSerialPort";
        txtSerialPort.Size = new Size(120, 27);
        txtSerialPort.TabIndex = 6;
        //
        // lblBaud
        //
        lblBaud.Location = new Point(346, 186);
        lblBaud.Name = "lblBaud";
        lblBaud.Size = new Size(50, 29);
        lblBaud.TabIndex = 7;
        lblBaud.Values.Text = "Baud";
        //
        // numBaud
        //
        numBaud.Location = new Point(410, 184);
        numBaud.Maximum = 921600;
        numBaud.Minimum = 300;
        numBaud.Name = "numBaud";
        numBaud.Size = new Size(120, 27);
        numBaud.TabIndex = 8;
        numBaud.Value = 9600;
        //
        // lblHost
        //
        lblHost.Location = new Point(24, 228);
        lblHost.Name = "lblHost";
        lblHost.Size = new Size(90, 29);
        lblHost.TabIndex = 9;
        lblHost.Values.Text = "TCP 호스트";
        //
        // txtHost
        //
        txtHost.Location = new Point(200, 226);
        txtHost.Name = "txtHost";
        txtHost.Size = new Size(200, 27);
        txtHost.TabIndex = 10;
        //
        // lblTcpPort
        //
        lblTcpPort.Location = new Point(420, 228);
        lblTcpPort.Name = "lblTcpPort";
        lblTcpPort.Size = new Size(50, 29);
        lblTcpPort.TabIndex = 11;
        lblTcpPort.Values.Text = "포트";
        //
        // numTcpPort
        //
        numTcpPort.Location = new Point(480, 226);
        numTcpPort.Maximum = 65535;
        numTcpPort.Minimum = 1;
        numTcpPort.Name = "numTcpPort";
        numTcpPort.Size = new Size(100, 27);
        numTcpPort.TabIndex = 12;
        numTcpPort.Value = 502;
        //
        // lblPulse
        //
        lblPulse.Location = new Point(24, 270);
        lblPulse.Name = "lblPulse";
        lblPulse.Size = new Size(140, 29);
        lblPulse.TabIndex = 13;
        lblPulse.Values.Text = "차단기 펄스(ms)";
        //
        // numBarrierPulse
        //
        numBarrierPulse.Location = new Point(200, 268);
        numBarrierPulse.Maximum = 60000;
        numBarrierPulse.Name = "numBarrierPulse";
        numBarrierPulse.Size = new Size(110, 27);
        numBarrierPulse.TabIndex = 14;
        numBarrierPulse.Value = 800;
        //
        // lblAlarm
        //
        lblAlarm.Location = new Point(346, 270);
        lblAlarm.Name = "lblAlarm";
        lblAlarm.Size = new Size(150, 29);
        lblAlarm.TabIndex = 15;
        lblAlarm.Values.Text = "경보 지속(ms)";
        //
        // numAlarm
        //
        numAlarm.Location = new Point(500, 268);
        numAlarm.Maximum = 60000;
        numAlarm.Name = "numAlarm";
        numAlarm.Size = new Size(110, 27);
        numAlarm.TabIndex = 16;
        numAlarm.Value = 5000;
        //
        // lblChannels
        //
        lblChannels.Location = new Point(24, 316);
        lblChannels.Name = "lblChannels";
        lblChannels.Size = new Size(300, 29);
        lblChannels.TabIndex = 17;
        lblChannels.Values.Text = "채널별 접점 명령";
        //
        // lblColUse
        //
        lblColUse.Location = new Point(150, 352);
        lblColUse.Name = "lblColUse";
        lblColUse.Size = new Size(50, 29);
        lblColUse.TabIndex = 18;
        lblColUse.Values.Text = "사용";
        //
        // lblColOn
        //
        lblColOn.Location = new Point(300, 352);
        lblColOn.Name = "lblColOn";
        lblColOn.Size = new Size(200, 29);
        lblColOn.TabIndex = 19;
        lblColOn.Values.Text = "ON 명령 (hex 또는 URL)";
        //
        // lblColOff
        //
        lblColOff.Location = new Point(520, 352);
        lblColOff.Name = "lblColOff";
        lblColOff.Size = new Size(200, 29);
        lblColOff.TabIndex = 20;
        lblColOff.Values.Text = "OFF 명령";
        //
        // lblBarrier
        //
        lblBarrier.Location = new Point(24, 390);
        lblBarrier.Name = "lblBarrier";
        lblBarrier.Size = new Size(90, 29);
        lblBarrier.TabIndex = 21;
        lblBarrier.Values.Text = "차단기";
        //
        // chkBarrier
        //
        chkBarrier.Location = new Point(160, 390);
        chkBarrier.Name = "chkBarrier";
        chkBarrier.Size = new Size(24, 25);
        chkBarrier.TabIndex = 22;
        chkBarrier.Values.Text = "";
        //
        // txtBarrierOn
        //
        txtBarrierOn.Location = new Point(300, 388);
        txtBarrierOn.Name = "txtBarrierOn";
        txtBarrierOn.Size = new Size(200, 27);
        txtBarrierOn.TabIndex = 23;
        //
        // txtBarrierOff
        //
        txtBarrierOff.Location = new Point(520, 388);
        txtBarrierOff.Name = "txtBarrierOff";
        txtBarrierOff.Size = new Size(200, 27);
        txtBarrierOff.TabIndex = 24;
        //
        // lblHorn
        //
        lblHorn.Location = new Point(24, 432);
        lblHorn.Name = "lblHorn";
        lblHorn.Size = new Size(90, 29);
        lblHorn.TabIndex = 25;
        lblHorn.Values.Text = "경적";
        //
        // chkHorn
        //
        chkHorn.Location = new Point(160, 432);
        chkHorn.Name = "chkHorn";
        chkHorn.Size = new Size(24, 25);
        chkHorn.TabIndex = 26;
        chkHorn.Values.Text = "";
        //
        // txtHornOn
        //
        txtHornOn.Location = new Point(300, 430);
        txtHornOn.Name = "txtHornOn";
        txtHornOn.Size = new Size(200, 27);
        txtHornOn.TabIndex = 27;
        //
        // txtHornOff
        //
        txtHornOff.Location = new Point(520, 430);
        txtHornOff.Name = "txtHornOff";
        txtHornOff.Size = new Size(200, 27);
        txtHornOff.TabIndex = 28;
        //
        // lblBeacon
        //
        lblBeacon.Location = new Point(24, 474);
        lblBeacon.Name = "lblBeacon";
        lblBeacon.Size = new Size(90, 29);
        lblBeacon.TabIndex = 29;
        lblBeacon.Values.Text = "경광등";
        //
        // chkBeacon
        //
        chkBeacon.Location = new Point(160, 474);
        chkBeacon.Name = "chkBeacon";
        chkBeacon.Size = new Size(24, 25);
        chkBeacon.TabIndex = 30;
        chkBeacon.Values.Text = "";
        //
        // txtBeaconOn
        //
        txtBeaconOn.Location = new Point(300, 472);
        txtBeaconOn.Name = "txtBeaconOn";
        txtBeaconOn.Size = new Size(200, 27);
        txtBeaconOn.TabIndex = 31;
        //
        // txtBeaconOff
        //
        txtBeaconOff.Location = new Point(520, 472);
        txtBeaconOff.Name = "txtBeaconOff";
        txtBeaconOff.Size = new Size(200, 27);
        txtBeaconOff.TabIndex = 32;
        //
        // lblHelp
        //
        lblHelp.Location = new Point(24, 520);
        lblHelp.Name = "lblHelp";
        lblHelp.Size = new Size(710, 60);
        lblHelp.TabIndex = 33;
        lblHelp.Values.Text = "· 시리얼/TCP: 공백구분 hex 바이트열(예: A0 01 01 A2)   · HTTP: 호출 URL\n"
                            + "· 미정산 입차 → 차단기 미개방 + 경적·경광등 경보 / 정상 입차 → 차단기 개방(펄스).";
        //
        // btnTestAllow
        //
        btnTestAllow.Location = new Point(24, 600);
        btnTestAllow.Name = "btnTestAllow";
        btnTestAllow.Size = new Size(170, 40);
        btnTestAllow.TabIndex = 34;
        btnTestAllow.Values.DropDownArrowColor = Color.Empty;
        btnTestAllow.Values.Text = "정상개방 테스트";
        btnTestAllow.Click += btnTestAllow_Click;
        //
        // btnTestDeny
        //
        btnTestDeny.Location = new Point(210, 600);
        btnTestDeny.Name = "btnTestDeny";
        btnTestDeny.Size = new Size(190, 40);
        btnTestDeny.TabIndex = 35;
        btnTestDeny.Values.DropDownArrowColor = Color.Empty;
        btnTestDeny.Values.Text = "미정산경보 테스트";
        btnTestDeny.Click += btnTestDeny_Click;
        //
        // btnOk
        //
        btnOk.DialogResult = DialogResult.OK;
        btnOk.Location = new Point(520, 600);
        btnOk.Name = "btnOk";
        btnOk.Size = new Size(100, 40);
        btnOk.TabIndex = 36;
        btnOk.Values.DropDownArrowColor = Color.Empty;
        btnOk.Values.Text = "저장";
        btnOk.Click += btnOk_Click;
        //
        // btnCancel
        //
        btnCancel.DialogResult = DialogResult.Cancel;
        btnCancel.Location = new Point(634, 600);
        btnCancel.Name = "btnCancel";
        btnCancel.Size = new Size(100, 40);
        btnCancel.TabIndex = 37;
        btnCancel.Values.DropDownArrowColor = Color.Empty;
        btnCancel.Values.Text = "닫기";
        //
        // GateControlSettingsForm
        //
        AcceptButton = btnOk;
        AutoScaleDimensions = new SizeF(10F, 25F);
        AutoScaleMode = AutoScaleMode.Font;
        CancelButton = btnCancel;
        ClientSize = new Size(760, 668);
        Controls.Add(lblTitle);
        Controls.Add(chkEnabled);
        Controls.Add(lblTransport);
        Controls.Add(cboTransport);
        Controls.Add(lblTransportNote);
        Controls.Add(lblSerial);
        Controls.Add(txtSerialPort);
        Controls.Add(lblBaud);
        Controls.Add(numBaud);
        Controls.Add(lblHost);
        Controls.Add(txtHost);
        Controls.Add(lblTcpPort);
        Controls.Add(numTcpPort);
        Controls.Add(lblPulse);
        Controls.Add(numBarrierPulse);
        Controls.Add(lblAlarm);
        Controls.Add(numAlarm);
        Controls.Add(lblChannels);
        Controls.Add(lblColUse);
        Controls.Add(lblColOn);
        Controls.Add(lblColOff);
        Controls.Add(lblBarrier);
        Controls.Add(chkBarrier);
        Controls.Add(txtBarrierOn);
        Controls.Add(txtBarrierOff);
        Controls.Add(lblHorn);
        Controls.Add(chkHorn);
        Controls.Add(txtHornOn);
        Controls.Add(txtHornOff);
        Controls.Add(lblBeacon);
        Controls.Add(chkBeacon);
        Controls.Add(txtBeaconOn);
        Controls.Add(txtBeaconOff);
        Controls.Add(lblHelp);
        Controls.Add(btnTestAllow);
        Controls.Add(btnTestDeny);
        Controls.Add(btnOk);
        Controls.Add(btnCancel);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "GateControlSettingsForm";
        StartPosition = FormStartPosition.CenterParent;
        Text = "게이트 출력장치 제어 설정";
        ((ISupportInitialize)cboTransport).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
