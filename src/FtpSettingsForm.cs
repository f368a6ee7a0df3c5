/*
 * A dialog that shows the built-in FTP server's port and default root folder, and lists camera FTP
 * accounts without editing them. The AppConfig constructor loads the port, sets the root to the
 * "ftp" folder under ConfigStore.Dir, and fills the list. Clicking OK writes the spinner value
 * back into that same AppConfig object. The port is the only setting written back.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Krypton.Toolkit;

namespace ParkingCapture;

/// <summary>FTP 서버 설정 — 포트/루트 + 카메라별 FTP 계정 현황 (편집은 카메라 폼에서)</summary>
public class FtpSettingsForm : KryptonForm
{
    private IContainer? components = null;

    private AppConfig _cfg = new();
    private KryptonLabel lblTitle = null!;
    private KryptonLabel lblPort = null!;
    private KryptonNumericUpDown numPort = null!;
    private KryptonLabel lblPortNote = null!;
    private KryptonLabel lblRoot = null!;
    private KryptonTextBox txtRoot = null!;
    private KryptonButton btnOpenRoot = null!;
    private KryptonLabel lblAccounts = null!;
    private ListView lstAccounts = null!;
    private ColumnHeader colCam = null!, colUser = null!, colHome = null!, colUse = null!;
    private KryptonLabel lblNote = null!;
    private KryptonButton btnOk = null!;
    private KryptonButton btnCancel = null!;
    private KryptonCheckSet kryptonCheckSet1 = null!;

    public FtpSettingsForm()
    {
        InitializeComponent();
        UiTheme.Apply(this);   // 메인 폼과 동일 테마
    }
    public FtpSettingsForm(AppConfig cfg) : this()
    {
        _cfg = cfg;
        // Clamp keeps Value within numPort's 1..65535 range, so a stored 0 is shown as 1.
        numPort.Value = Math.Clamp(_cfg.FtpPort, 1, 65535);
        txtRoot.Text = Path.Combine(ConfigStore.Dir, "ftp");
        RefreshAccounts();
    }

    private void RefreshAccounts()
    {
        lstAccounts.Items.Clear();
        var defRoot = Path.Combine(ConfigStore.Dir, "ftp");
        foreach (var cam in _cfg.Cameras.Where(c => c.FtpEnabled))
        {
            // A blank home directory falls back to the default root plus the FTP user, e.g. user
            // cam1 gives ...\ftp\cam1.
            var home = string.IsNullOrWhiteSpace(cam.FtpHomeDir) ? Path.Combine(defRoot, cam.FtpUser)
                       : cam.FtpHomeDir;
            // The last column reflects the camera's own Enabled flag, separate from FtpEnabled.
            lstAccounts.Items.Add(new ListViewItem(new[] { cam.Name, cam.FtpUser, home, cam.Enabled ? "✓" : "" }));
        }
        // Adds a placeholder row when no camera has FTP enabled.
        if (lstAccounts.Items.Count == 0)
            lstAccounts.Items.Add(new ListViewItem(new[] { "(FTP 수신 카메라 없음)", "", "", "" }));
    }

    private void btnOpenRoot_Click(object? sender, EventArgs e)
    {
        // Creates the folder first so Explorer can open it even if it did not exist; any exception
        // is ignored.
        try { Directory.CreateDirectory(txtRoot.Text); Process.Start("explorer.exe", txtRoot.Text); } catch { }
    }

    private void btnOk_Click(object? sender, EventArgs e)
    {
        // btnOk's DialogResult closes the dialog after this handler runs.
        _cfg.FtpPort = (int)numPort.Value;
    }

    #region Windows Form Designer generated code

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>디자이너 지원에 필요한 메서드입니다. 코드 편집기로 수정하지 마세요.</summary>
    private void InitializeComponent()
    {
            components = new System.ComponentModel.Container();
            lblTitle = new Krypton.Toolkit.KryptonLabel();
            lblPort = new Krypton.Toolkit.KryptonLabel();
            numPort = new Krypton.Toolkit.KryptonNumericUpDown();
            lblPortNote = new Krypton.Toolkit.KryptonLabel();
            lblRoot = new Krypton.Toolkit.KryptonLabel();
            txtRoot = new Krypton.Toolkit.KryptonTextBox();
            btnOpenRoot = new Krypton.Toolkit.KryptonButton();
            lblAccounts = new Krypton.Toolkit.KryptonLabel();
            lstAccounts = new System.Windows.Forms.ListView();
            colCam = new System.Windows.Forms.ColumnHeader();
            colUser = new System.Windows.Forms.ColumnHeader();
            colHome = new System.Windows.Forms.ColumnHeader();
            colUse = new System.Windows.Forms.ColumnHeader();
            lblNote = new Krypton.Toolkit.KryptonLabel();
            btnOk = new Krypton.Toolkit.KryptonButton();
            btnCancel = new Krypton.Toolkit.KryptonButton();
            kryptonCheckSet1 = new Krypton.Toolkit.KryptonCheckSet(components);
            ((System.ComponentModel.ISupportInitialize)kryptonCheckSet1).BeginInit();
            SuspendLayout();
            // 
            // lblTitle
            // 
            lblTitle.Location = new System.Drawing.Point(23, 27);
            lblTitle.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            lblTitle.Name = "lblTitle";
            lblTitle.Size = new System.Drawing.Size(126, 29);
            lblTitle.TabIndex = 0;
            lblTitle.Values.Text = "내장 FTP 서버";
            // 
            // lblPort
            // 
            lblPort.Location = new System.Drawing.Point(23, 80);
            lblPort.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            lblPort.Name = "lblPort";
            lblPort.Size = new System.Drawing.Size(92, 29);
            lblPort.TabIndex = 1;
            lblPort.Values.Text = "수신 포트";
            // 
            // numPort
            // 
            numPort.Increment = new decimal(new int[] { 1, 0, 0, 0 });
            numPort.Location = new System.Drawing.Point(171, 78);
            numPort.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            numPort.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            numPort.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            numPort.Name = "numPort";
            numPort.Size = new System.Drawing.Size(129, 30);
            numPort.TabIndex = 2;
            numPort.Value = new decimal(new int[] { 2121, 0, 0, 0 });
            // 
            // lblPortNote
            // 
            lblPortNote.Location = new System.Drawing.Point(314, 83);
            lblPortNote.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            lblPortNote.Name = "lblPortNote";
            lblPortNote.Size = new System.Drawing.Size(298, 29);
            lblPortNote.TabIndex = 3;
            lblPortNote.Values.Text = "(21은 관리자권한 필요 · 기본 2121)";
            // 
            // lblRoot
            // 
            lblRoot.Location = new System.Drawing.Point(23, 137);
            lblRoot.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            lblRoot.Name = "lblRoot";
            lblRoot.Size = new System.Drawing.Size(92, 29);
            lblRoot.TabIndex = 4;
            lblRoot.Values.Text = "기본 루트";
            // 
            // txtRoot
            // 
            txtRoot.Location = new System.Drawing.Point(171, 135);
            txtRoot.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            txtRoot.Name = "txtRoot";
            txtRoot.ReadOnly = true;
            txtRoot.Size = new System.Drawing.Size(513, 31);
            txtRoot.TabIndex = 5;
            // 
            // btnOpenRoot
            // 
            btnOpenRoot.Location = new System.Drawing.Point(694, 133);
            btnOpenRoot.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            btnOpenRoot.Name = "btnOpenRoot";
            btnOpenRoot.Size = new System.Drawing.Size(111, 42);
            btnOpenRoot.TabIndex = 6;
            btnOpenRoot.Values.DropDownArrowColor = System.Drawing.Color.Empty;
            btnOpenRoot.Values.Text = "열기";
            btnOpenRoot.Click += btnOpenRoot_Click;
            // 
            // lblAccounts
            // 
            lblAccounts.Location = new System.Drawing.Point(23, 207);
            lblAccounts.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            lblAccounts.Name = "lblAccounts";
            lblAccounts.Size = new System.Drawing.Size(276, 29);
            lblAccounts.TabIndex = 7;
            lblAccounts.Values.Text = "FTP 카메라 계정 (FTP 수신 사용)";
            // 
            // lstAccounts
            // 
            lstAccounts.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] { colCam, colUser, colHome, colUse });
            lstAccounts.FullRowSelect = true;
            lstAccounts.GridLines = true;
            lstAccounts.Location = new System.Drawing.Point(23, 246);
            lstAccounts.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            lstAccounts.Name = "lstAccounts";
            lstAccounts.Size = new System.Drawing.Size(781, 347);
            lstAccounts.TabIndex = 8;
            lstAccounts.UseCompatibleStateImageBehavior = false;
            lstAccounts.View = System.Windows.Forms.View.Details;
            // 
            // colCam
            // 
            colCam.Text = "카메라";
            colCam.Width = 230;
            // 
            // colUser
            // 
            colUser.Text = "FTP 사용자";
            colUser.Width = 130;
            // 
            // colHome
            // 
            colHome.Text = "홈 디렉토리";
            colHome.Width = 340;
            // 
            // colUse
            // 
            colUse.Text = "사용";
            colUse.Width = 55;
            // 
            // lblNote
            // 
            lblNote.Location = new System.Drawing.Point(23, 602);
            lblNote.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            lblNote.Name = "lblNote";
            lblNote.Size = new System.Drawing.Size(777, 57);
            lblNote.TabIndex = 9;
            lblNote.Values.Text = "· 계정 추가/편집은 메인 화면의 카메라 [추가]/[편집]에서 'FTP 수신' 체크.\r\n· 홈 디렉토리가 비면 기본 <루트>\\{카메라ID}. 커스텀 폴더는 외부 장비가 채우고 앱이 감시.";
            // 
            // btnOk
            // 
            btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            btnOk.Location = new System.Drawing.Point(568, 671);
            btnOk.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            btnOk.Name = "btnOk";
            btnOk.Size = new System.Drawing.Size(107, 43);
            btnOk.TabIndex = 10;
            btnOk.Values.DropDownArrowColor = System.Drawing.Color.Empty;
            btnOk.Values.Text = "저장";
            btnOk.Click += btnOk_Click;
            // 
            // btnCancel
            // 
            btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            btnCancel.Location = new System.Drawing.Point(697, 671);
            btnCancel.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new System.Drawing.Size(107, 43);
            btnCancel.TabIndex = 11;
            btnCancel.Values.DropDownArrowColor = System.Drawing.Color.Empty;
            btnCancel.Values.Text = "닫기";
            // 
            // FtpSettingsForm
            // 
            AcceptButton = btnOk;
            AutoScaleDimensions = new System.Drawing.SizeF(10F, 25F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            CancelButton = btnCancel;
            ClientSize = new System.Drawing.Size(829, 730);
            Controls.Add(lblTitle);
            Controls.Add(lblPort);
            Controls.Add(numPort);
            Controls.Add(lblPortNote);
            Controls.Add(lblRoot);
            Controls.Add(txtRoot);
            Controls.Add(btnOpenRoot);
            Controls.Add(lblAccounts);
            Controls.Add(lstAccounts);
            Controls.Add(lblNote);
            Controls.Add(btnOk);
            Controls.Add(btnCancel);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FtpSettingsForm";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "FTP 서버 설정";
            ((System.ComponentModel.ISupportInitialize)kryptonCheckSet1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

    #endregion
}
