namespace ParkingCapture;

partial class CameraEditForm
{
    private System.ComponentModel.IContainer components = null;

    private Krypton.Toolkit.KryptonLabel lblCamId;
    private Krypton.Toolkit.KryptonTextBox txtCamId;
    private Krypton.Toolkit.KryptonLabel lblName;
    private Krypton.Toolkit.KryptonTextBox txtName;
    private Krypton.Toolkit.KryptonCheckBox chkRtsp;
    private Krypton.Toolkit.KryptonLabel lblRtsp;
    private Krypton.Toolkit.KryptonTextBox txtRtsp;
    private Krypton.Toolkit.KryptonLabel lblInterval;
    private Krypton.Toolkit.KryptonNumericUpDown numInterval;
    private Krypton.Toolkit.KryptonCheckBox chkFtp;
    private Krypton.Toolkit.KryptonLabel lblFtpUser;
    private Krypton.Toolkit.KryptonTextBox txtFtpUserVal;
    private Krypton.Toolkit.KryptonLabel lblFtpPass;
    private Krypton.Toolkit.KryptonTextBox txtFtpPass;
    private Krypton.Toolkit.KryptonLabel lblFtpHome;
    private Krypton.Toolkit.KryptonTextBox txtFtpHome;
    private Krypton.Toolkit.KryptonButton btnBrowseHome;
    private Krypton.Toolkit.KryptonCheckBox chkEnabled;
    private Krypton.Toolkit.KryptonCheckBox chkColor;
    private Krypton.Toolkit.KryptonButton btnPolygon;
    private Krypton.Toolkit.KryptonButton btnOk;
    private Krypton.Toolkit.KryptonButton btnCancel;
    private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel1;
    private Krypton.Toolkit.KryptonPanel panel1;
    private Krypton.Toolkit.KryptonPanel chkRtspPanel;
    private Krypton.Toolkit.KryptonPanel panel3;
    private Krypton.Toolkit.KryptonPanel chkFtpPanel;
    private Krypton.Toolkit.KryptonPanel panel5;

    /// <summary>
    ///  Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    ///  Required method for Designer support - do not modify
    ///  the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        lblCamId = new Krypton.Toolkit.KryptonLabel();
        txtCamId = new Krypton.Toolkit.KryptonTextBox();
        lblName = new Krypton.Toolkit.KryptonLabel();
        txtName = new Krypton.Toolkit.KryptonTextBox();
        chkRtsp = new Krypton.Toolkit.KryptonCheckBox();
        lblRtsp = new Krypton.Toolkit.KryptonLabel();
        txtRtsp = new Krypton.Toolkit.KryptonTextBox();
        lblInterval = new Krypton.Toolkit.KryptonLabel();
        numInterval = new Krypton.Toolkit.KryptonNumericUpDown();
        chkFtp = new Krypton.Toolkit.KryptonCheckBox();
        lblFtpUser = new Krypton.Toolkit.KryptonLabel();
        txtFtpUserVal = new Krypton.Toolkit.KryptonTextBox();
        lblFtpPass = new Krypton.Toolkit.KryptonLabel();
        txtFtpPass = new Krypton.Toolkit.KryptonTextBox();
        lblFtpHome = new Krypton.Toolkit.KryptonLabel();
        txtFtpHome = new Krypton.Toolkit.KryptonTextBox();
        btnBrowseHome = new Krypton.Toolkit.KryptonButton();
        chkEnabled = new Krypton.Toolkit.KryptonCheckBox();
        chkColor = new Krypton.Toolkit.KryptonCheckBox();
        btnPolygon = new Krypton.Toolkit.KryptonButton();
        btnOk = new Krypton.Toolkit.KryptonButton();
        btnCancel = new Krypton.Toolkit.KryptonButton();
        flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
        panel1 = new Krypton.Toolkit.KryptonPanel();
        chkRtspPanel = new Krypton.Toolkit.KryptonPanel();
        panel3 = new Krypton.Toolkit.KryptonPanel();
        chkFtpPanel = new Krypton.Toolkit.KryptonPanel();
        panel5 = new Krypton.Toolkit.KryptonPanel();
        flowLayoutPanel1.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)panel1).BeginInit();
        panel1.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)chkRtspPanel).BeginInit();
        chkRtspPanel.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)panel3).BeginInit();
        panel3.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)chkFtpPanel).BeginInit();
        chkFtpPanel.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)panel5).BeginInit();
        panel5.SuspendLayout();
        SuspendLayout();
        // 
        // lblCamId
        // 
        lblCamId.Location = new System.Drawing.Point(26, 35);
        lblCamId.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
        lblCamId.Name = "lblCamId";
        lblCamId.Size = new System.Drawing.Size(91, 29);
        lblCamId.TabIndex = 0;
        lblCamId.Values.Text = "카메라 ID";
        // 
        // txtCamId
        // 
        txtCamId.Location = new System.Drawing.Point(171, 30);
        txtCamId.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
        txtCamId.Name = "txtCamId";
        txtCamId.ReadOnly = true;
        txtCamId.Size = new System.Drawing.Size(113, 31);
        txtCamId.TabIndex = 1;
        // 
        // lblName
        // 
        lblName.Location = new System.Drawing.Point(26, 92);
        lblName.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
        lblName.Name = "lblName";
        lblName.Size = new System.Drawing.Size(50, 29);
        lblName.TabIndex = 2;
        lblName.Values.Text = "이름";
        // 
        // txtName
        // 
        txtName.Location = new System.Drawing.Point(171, 87);
        txtName.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
        txtName.Name = "txtName";
        txtName.Size = new System.Drawing.Size(413, 31);
        txtName.TabIndex = 3;
        // 
        // chkRtsp
        // 
        chkRtsp.Location = new System.Drawing.Point(13, 12);
        chkRtsp.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
        chkRtsp.Name = "chkRtsp";
        chkRtsp.Size = new System.Drawing.Size(209, 29);
        chkRtsp.TabIndex = 4;
        chkRtsp.Values.Text = "RTSP 사용(주기 캡처)";
        // 
        // lblRtsp
        // 
        lblRtsp.Location = new System.Drawing.Point(36, 9);
        lblRtsp.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
        lblRtsp.Name = "lblRtsp";
        lblRtsp.Size = new System.Drawing.Size(93, 29);
        lblRtsp.TabIndex = 5;
        lblRtsp.Values.Text = "RTSP/URL";
        // 
        // txtRtsp
        // 
        txtRtsp.Location = new System.Drawing.Point(156, 4);
        txtRtsp.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
        txtRtsp.Name = "txtRtsp";
        txtRtsp.Size = new System.Drawing.Size(413, 31);
        txtRtsp.TabIndex = 6;
        // 
        // lblInterval
        // 
        lblInterval.Location = new System.Drawing.Point(36, 59);
        lblInterval.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
        lblInterval.Name = "lblInterval";
        lblInterval.Size = new System.Drawing.Size(116, 29);
        lblInterval.TabIndex = 7;
        lblInterval.Values.Text = "캡처주기(초)";
        // 
        // numInterval
        // 
        numInterval.Increment = new decimal(new int[] { 1, 0, 0, 0 });
        numInterval.Location = new System.Drawing.Point(156, 54);
        numInterval.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
        numInterval.Maximum = new decimal(new int[] { 3600, 0, 0, 0 });
        numInterval.Minimum = new decimal(new int[] { 2, 0, 0, 0 });
        numInterval.Name = "numInterval";
        numInterval.Size = new System.Drawing.Size(114, 30);
        numInterval.TabIndex = 8;
        numInterval.Value = new decimal(new int[] { 30, 0, 0, 0 });
        // 
        // chkFtp
        // 
        chkFtp.Location = new System.Drawing.Point(13, 10);
        chkFtp.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
        chkFtp.Name = "chkFtp";
        chkFtp.Size = new System.Drawing.Size(251, 29);
        chkFtp.TabIndex = 9;
        chkFtp.Values.Text = "FTP 수신(카메라가 업로드)";
        // 
        // lblFtpUser
        // 
        lblFtpUser.Location = new System.Drawing.Point(36, 15);
        lblFtpUser.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
        lblFtpUser.Name = "lblFtpUser";
        lblFtpUser.Size = new System.Drawing.Size(102, 29);
        lblFtpUser.TabIndex = 10;
        lblFtpUser.Values.Text = "FTP 사용자";
        // 
        // txtFtpUserVal
        // 
        txtFtpUserVal.Location = new System.Drawing.Point(156, 10);
        txtFtpUserVal.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
        txtFtpUserVal.Name = "txtFtpUserVal";
        txtFtpUserVal.ReadOnly = true;
        txtFtpUserVal.Size = new System.Drawing.Size(141, 31);
        txtFtpUserVal.TabIndex = 11;
        // 
        // lblFtpPass
        // 
        lblFtpPass.Location = new System.Drawing.Point(36, 65);
        lblFtpPass.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
        lblFtpPass.Name = "lblFtpPass";
        lblFtpPass.Size = new System.Drawing.Size(121, 29);
        lblFtpPass.TabIndex = 12;
        lblFtpPass.Values.Text = "FTP 비밀번호";
        // 
        // txtFtpPass
        // 
        txtFtpPass.Location = new System.Drawing.Point(156, 60);
        txtFtpPass.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
        txtFtpPass.Name = "txtFtpPass";
        txtFtpPass.Size = new System.Drawing.Size(284, 31);
        txtFtpPass.TabIndex = 13;
        // 
        // lblFtpHome
        // 
        lblFtpHome.Location = new System.Drawing.Point(36, 115);
        lblFtpHome.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
        lblFtpHome.Name = "lblFtpHome";
        lblFtpHome.Size = new System.Drawing.Size(110, 29);
        lblFtpHome.TabIndex = 14;
        lblFtpHome.Values.Text = "홈 디렉토리";
        // 
        // txtFtpHome
        // 
        txtFtpHome.CueHint.CueHintText = "비우면 기본 폴더";
        txtFtpHome.Location = new System.Drawing.Point(156, 110);
        txtFtpHome.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
        txtFtpHome.Name = "txtFtpHome";
        txtFtpHome.Size = new System.Drawing.Size(298, 31);
        txtFtpHome.TabIndex = 15;
        // 
        // btnBrowseHome
        // 
        btnBrowseHome.Location = new System.Drawing.Point(464, 100);
        btnBrowseHome.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
        btnBrowseHome.Name = "btnBrowseHome";
        btnBrowseHome.Size = new System.Drawing.Size(107, 42);
        btnBrowseHome.TabIndex = 16;
        btnBrowseHome.Values.DropDownArrowColor = System.Drawing.Color.Empty;
        btnBrowseHome.Values.Text = "찾기…";
        btnBrowseHome.Click += btnBrowseHome_Click;
        // 
        // chkEnabled
        // 
        chkEnabled.Checked = true;
        chkEnabled.CheckState = System.Windows.Forms.CheckState.Checked;
        chkEnabled.Location = new System.Drawing.Point(13, 5);
        chkEnabled.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
        chkEnabled.Name = "chkEnabled";
        chkEnabled.Size = new System.Drawing.Size(74, 29);
        chkEnabled.TabIndex = 17;
        chkEnabled.Values.Text = "사용";
        // 
        // chkColor
        // 
        chkColor.Location = new System.Drawing.Point(100, 5);
        chkColor.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
        chkColor.Name = "chkColor";
        chkColor.Size = new System.Drawing.Size(201, 29);
        chkColor.TabIndex = 18;
        chkColor.Values.Text = "컬러 촬영(끄면 흑백)";
        // 
        // btnPolygon
        // 
        btnPolygon.Location = new System.Drawing.Point(7, 64);
        btnPolygon.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
        btnPolygon.Name = "btnPolygon";
        btnPolygon.Size = new System.Drawing.Size(229, 53);
        btnPolygon.TabIndex = 18;
        btnPolygon.Values.DropDownArrowColor = System.Drawing.Color.Empty;
        btnPolygon.Values.Text = "🗺 폴리곤 지정/편집";
        btnPolygon.Click += btnPolygon_Click;
        // 
        // btnOk
        // 
        btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
        btnOk.Location = new System.Drawing.Point(310, 64);
        btnOk.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
        btnOk.Name = "btnOk";
        btnOk.Size = new System.Drawing.Size(121, 53);
        btnOk.TabIndex = 19;
        btnOk.Values.DropDownArrowColor = System.Drawing.Color.Empty;
        btnOk.Values.Text = "저장";
        btnOk.Click += btnOk_Click;
        // 
        // btnCancel
        // 
        btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        btnCancel.Location = new System.Drawing.Point(448, 64);
        btnCancel.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
        btnCancel.Name = "btnCancel";
        btnCancel.Size = new System.Drawing.Size(121, 53);
        btnCancel.TabIndex = 20;
        btnCancel.Values.DropDownArrowColor = System.Drawing.Color.Empty;
        btnCancel.Values.Text = "취소";
        // 
        // flowLayoutPanel1
        // 
        flowLayoutPanel1.BackColor = System.Drawing.SystemColors.Control;
        flowLayoutPanel1.Controls.Add(panel1);
        flowLayoutPanel1.Controls.Add(chkRtspPanel);
        flowLayoutPanel1.Controls.Add(panel3);
        flowLayoutPanel1.Controls.Add(chkFtpPanel);
        flowLayoutPanel1.Controls.Add(panel5);
        flowLayoutPanel1.Location = new System.Drawing.Point(16, 133);
        flowLayoutPanel1.Name = "flowLayoutPanel1";
        flowLayoutPanel1.Size = new System.Drawing.Size(588, 638);
        flowLayoutPanel1.TabIndex = 21;
        // 
        // panel1
        // 
        panel1.Controls.Add(chkRtsp);
        panel1.Location = new System.Drawing.Point(3, 3);
        panel1.Name = "panel1";
        panel1.Size = new System.Drawing.Size(582, 50);
        panel1.TabIndex = 0;
        // 
        // chkRtspPanel
        // 
        chkRtspPanel.Controls.Add(lblRtsp);
        chkRtspPanel.Controls.Add(numInterval);
        chkRtspPanel.Controls.Add(lblInterval);
        chkRtspPanel.Controls.Add(txtRtsp);
        chkRtspPanel.Location = new System.Drawing.Point(3, 59);
        chkRtspPanel.Name = "chkRtspPanel";
        chkRtspPanel.Size = new System.Drawing.Size(582, 98);
        chkRtspPanel.TabIndex = 1;
        chkRtspPanel.Visible = false;
        // 
        // panel3
        // 
        panel3.Controls.Add(chkFtp);
        panel3.Location = new System.Drawing.Point(3, 163);
        panel3.Name = "panel3";
        panel3.Size = new System.Drawing.Size(582, 48);
        panel3.TabIndex = 2;
        // 
        // chkFtpPanel
        // 
        chkFtpPanel.Controls.Add(lblFtpUser);
        chkFtpPanel.Controls.Add(btnBrowseHome);
        chkFtpPanel.Controls.Add(txtFtpHome);
        chkFtpPanel.Controls.Add(lblFtpHome);
        chkFtpPanel.Controls.Add(txtFtpPass);
        chkFtpPanel.Controls.Add(lblFtpPass);
        chkFtpPanel.Controls.Add(txtFtpUserVal);
        chkFtpPanel.Location = new System.Drawing.Point(3, 217);
        chkFtpPanel.Name = "chkFtpPanel";
        chkFtpPanel.Size = new System.Drawing.Size(582, 153);
        chkFtpPanel.TabIndex = 3;
        chkFtpPanel.Visible = false;
        // 
        // panel5
        // 
        panel5.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        panel5.Controls.Add(chkEnabled);
        panel5.Controls.Add(chkColor);
        panel5.Controls.Add(btnCancel);
        panel5.Controls.Add(btnOk);
        panel5.Controls.Add(btnPolygon);
        panel5.Location = new System.Drawing.Point(3, 376);
        panel5.Name = "panel5";
        panel5.Size = new System.Drawing.Size(582, 126);
        panel5.TabIndex = 4;
        // 
        // CameraEditForm
        // 
        AcceptButton = btnOk;
        AutoScaleDimensions = new System.Drawing.SizeF(10F, 25F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        CancelButton = btnCancel;
        ClientSize = new System.Drawing.Size(620, 771);
        Controls.Add(flowLayoutPanel1);
        Controls.Add(lblCamId);
        Controls.Add(txtCamId);
        Controls.Add(lblName);
        Controls.Add(txtName);
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "CameraEditForm";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = "카메라";
        Load += CameraEditForm_Load;
        flowLayoutPanel1.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)panel1).EndInit();
        panel1.ResumeLayout(false);
        panel1.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)chkRtspPanel).EndInit();
        chkRtspPanel.ResumeLayout(false);
        chkRtspPanel.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)panel3).EndInit();
        panel3.ResumeLayout(false);
        panel3.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)chkFtpPanel).EndInit();
        chkFtpPanel.ResumeLayout(false);
        chkFtpPanel.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)panel5).EndInit();
        panel5.ResumeLayout(false);
        panel5.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }

    #endregion
}
