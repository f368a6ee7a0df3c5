using Krypton.Toolkit;

namespace ParkingCapture
{
    partial class MainForm
    {
        private System.ComponentModel.IContainer components = null;
        private KryptonPanel panelTop;
        private KryptonLabel lblServer;
        private KryptonTextBox txtServer;
        private KryptonButton btnOpenWeb;
        private KryptonButton btnKiosk;
        private KryptonButton btnPolygon;
        private KryptonButton btnFtp;
        private KryptonButton btnGate;
        private KryptonButton btnLogin;
        private KryptonButton btnLogout;
        private KryptonLabel lblUser;
        private System.Windows.Forms.FlowLayoutPanel toolbar;
        private KryptonButton btnAdd;
        private KryptonButton btnRefresh;
        private KryptonButton btnEdit;
        private KryptonButton btnDelete;
        private KryptonButton btnCaptureNow;
        private KryptonButton btnStartStop;
        private KryptonButton btnUpdate;
        private KryptonLabel lblSvc;
        private KryptonButton btnSvcInstall;
        private KryptonButton btnSvcStart;
        private KryptonButton btnSvcStop;
        private KryptonButton btnSvcRemove;
        private KryptonSplitContainer mainSplit;
        private KryptonListView lvCameras;
        private System.Windows.Forms.ColumnHeader colName;
        private System.Windows.Forms.ColumnHeader colRtsp;
        private System.Windows.Forms.ColumnHeader colInterval;
        private System.Windows.Forms.ColumnHeader colEnabled;
        private System.Windows.Forms.ColumnHeader colIngest;
        private System.Windows.Forms.ColumnHeader colAssign;
        private KryptonSplitContainer rightSplit;
        private System.Windows.Forms.PictureBox picPreview;
        private KryptonTextBox txtLog;

        /// <summary>사용 중인 모든 리소스를 정리합니다.</summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) { components.Dispose(); }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.panelTop = new Krypton.Toolkit.KryptonPanel();
            this.lblServer = new Krypton.Toolkit.KryptonLabel();
            this.txtServer = new Krypton.Toolkit.KryptonTextBox();
            this.btnOpenWeb = new Krypton.Toolkit.KryptonButton();
            this.btnKiosk = new Krypton.Toolkit.KryptonButton();
            this.btnPolygon = new Krypton.Toolkit.KryptonButton();
            this.btnFtp = new Krypton.Toolkit.KryptonButton();
            this.btnGate = new Krypton.Toolkit.KryptonButton();
            this.btnLogin = new Krypton.Toolkit.KryptonButton();
            this.btnLogout = new Krypton.Toolkit.KryptonButton();
            this.lblUser = new Krypton.Toolkit.KryptonLabel();
            this.toolbar = new System.Windows.Forms.FlowLayoutPanel();
            this.btnAdd = new Krypton.Toolkit.KryptonButton();
            this.btnRefresh = new Krypton.Toolkit.KryptonButton();
            this.btnEdit = new Krypton.Toolkit.KryptonButton();
            this.btnDelete = new Krypton.Toolkit.KryptonButton();
            this.btnCaptureNow = new Krypton.Toolkit.KryptonButton();
            this.btnStartStop = new Krypton.Toolkit.KryptonButton();
            this.btnUpdate = new Krypton.Toolkit.KryptonButton();
            this.lblSvc = new Krypton.Toolkit.KryptonLabel();
            this.btnSvcInstall = new Krypton.Toolkit.KryptonButton();
            this.btnSvcStart = new Krypton.Toolkit.KryptonButton();
            this.btnSvcStop = new Krypton.Toolkit.KryptonButton();
            this.btnSvcRemove = new Krypton.Toolkit.KryptonButton();
            this.mainSplit = new Krypton.Toolkit.KryptonSplitContainer();
            this.lvCameras = new Krypton.Toolkit.KryptonListView();
            this.colName = new System.Windows.Forms.ColumnHeader();
            this.colRtsp = new System.Windows.Forms.ColumnHeader();
            this.colInterval = new System.Windows.Forms.ColumnHeader();
            this.colEnabled = new System.Windows.Forms.ColumnHeader();
            this.colIngest = new System.Windows.Forms.ColumnHeader();
            this.colAssign = new System.Windows.Forms.ColumnHeader();
            this.rightSplit = new Krypton.Toolkit.KryptonSplitContainer();
            this.picPreview = new System.Windows.Forms.PictureBox();
            this.txtLog = new Krypton.Toolkit.KryptonTextBox();
            ((System.ComponentModel.ISupportInitialize)(this.panelTop)).BeginInit();
            this.panelTop.SuspendLayout();
            this.toolbar.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.mainSplit)).BeginInit();
            this.mainSplit.Panel1.BeginInit();
            this.mainSplit.Panel1.SuspendLayout();
            this.mainSplit.Panel2.BeginInit();
            this.mainSplit.Panel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.rightSplit)).BeginInit();
            this.rightSplit.Panel1.BeginInit();
            this.rightSplit.Panel1.SuspendLayout();
            this.rightSplit.Panel2.BeginInit();
            this.rightSplit.Panel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picPreview)).BeginInit();
            this.SuspendLayout();
            // 
            // panelTop
            // 
            this.panelTop.Controls.Add(this.lblServer);
            this.panelTop.Controls.Add(this.txtServer);
            this.panelTop.Controls.Add(this.btnOpenWeb);
            this.panelTop.Controls.Add(this.btnKiosk);
            this.panelTop.Controls.Add(this.btnPolygon);
            this.panelTop.Controls.Add(this.btnFtp);
            this.panelTop.Controls.Add(this.btnGate);
            this.panelTop.Controls.Add(this.btnUpdate);
            this.panelTop.Controls.Add(this.btnLogin);
            this.panelTop.Controls.Add(this.btnLogout);
            this.panelTop.Controls.Add(this.lblUser);
            this.panelTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelTop.Location = new System.Drawing.Point(0, 0);
            this.panelTop.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.panelTop.Name = "panelTop";
            this.panelTop.Size = new System.Drawing.Size(1573, 104);
            this.panelTop.TabIndex = 2;
            // 
            // lblServer
            // 
            this.lblServer.Location = new System.Drawing.Point(364, 65);
            this.lblServer.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblServer.Name = "lblServer";
            this.lblServer.Size = new System.Drawing.Size(54, 29);
            this.lblServer.TabIndex = 0;
            this.lblServer.Values.Text = "서버:";
            this.lblServer.Visible = false;
            // 
            // txtServer
            // 
            this.txtServer.Location = new System.Drawing.Point(424, 64);
            this.txtServer.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.txtServer.Name = "txtServer";
            this.txtServer.Size = new System.Drawing.Size(484, 31);
            this.txtServer.TabIndex = 1;
            this.txtServer.Visible = false;
            // 
            // btnOpenWeb
            // 
            this.btnOpenWeb.Location = new System.Drawing.Point(14, 13);
            this.btnOpenWeb.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.btnOpenWeb.Name = "btnOpenWeb";
            this.btnOpenWeb.Size = new System.Drawing.Size(190, 41);
            this.btnOpenWeb.TabIndex = 2;
            this.btnOpenWeb.Values.DropDownArrowColor = System.Drawing.Color.Empty;
            this.btnOpenWeb.Values.Text = "🌐 웹페이지 열기";
            this.btnOpenWeb.Click += new System.EventHandler(this.btnOpenWeb_Click);
            // 
            // btnKiosk
            // 
            this.btnKiosk.Location = new System.Drawing.Point(214, 13);
            this.btnKiosk.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.btnKiosk.Name = "btnKiosk";
            this.btnKiosk.Size = new System.Drawing.Size(200, 41);
            this.btnKiosk.TabIndex = 3;
            this.btnKiosk.Values.DropDownArrowColor = System.Drawing.Color.Empty;
            this.btnKiosk.Values.Text = "🅿 키오스크 열기";
            this.btnKiosk.Click += new System.EventHandler(this.btnKiosk_Click);
            // 
            // btnPolygon
            // 
            this.btnPolygon.Location = new System.Drawing.Point(721, 13);
            this.btnPolygon.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.btnPolygon.Name = "btnPolygon";
            this.btnPolygon.Size = new System.Drawing.Size(171, 41);
            this.btnPolygon.TabIndex = 3;
            this.btnPolygon.Values.DropDownArrowColor = System.Drawing.Color.Empty;
            this.btnPolygon.Values.Text = "🗺 폴리곤 편집";
            this.btnPolygon.Click += new System.EventHandler(this.btnPolygon_Click);
            // 
            // btnFtp
            // 
            this.btnFtp.Location = new System.Drawing.Point(903, 13);
            this.btnFtp.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.btnFtp.Name = "btnFtp";
            this.btnFtp.Size = new System.Drawing.Size(149, 41);
            this.btnFtp.TabIndex = 4;
            this.btnFtp.Values.DropDownArrowColor = System.Drawing.Color.Empty;
            this.btnFtp.Values.Text = "⚙ FTP 설정";
            this.btnFtp.Click += new System.EventHandler(this.btnFtp_Click);
            // 
            // btnGate
            // 
            this.btnGate.Location = new System.Drawing.Point(1050, 60);
            this.btnGate.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.btnGate.Name = "btnGate";
            this.btnGate.Size = new System.Drawing.Size(200, 41);
            this.btnGate.TabIndex = 12;
            this.btnGate.Values.DropDownArrowColor = System.Drawing.Color.Empty;
            this.btnGate.Values.Text = "⚙ 게이트(차단기) 설정";
            this.btnGate.Click += new System.EventHandler(this.btnGate_Click);
            // 
            // btnLogin
            // 
            this.btnLogin.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnLogin.Location = new System.Drawing.Point(1406, 13);
            this.btnLogin.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.btnLogin.Name = "btnLogin";
            this.btnLogin.Size = new System.Drawing.Size(152, 41);
            this.btnLogin.TabIndex = 5;
            this.btnLogin.Values.DropDownArrowColor = System.Drawing.Color.Empty;
            this.btnLogin.Values.Text = "🔑 로그인";
            this.btnLogin.Click += new System.EventHandler(this.btnLogin_Click);
            // 
            // btnLogout
            // 
            this.btnLogout.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnLogout.Location = new System.Drawing.Point(1406, 60);
            this.btnLogout.Name = "btnLogout";
            this.btnLogout.Size = new System.Drawing.Size(152, 38);
            this.btnLogout.TabIndex = 6;
            this.btnLogout.Values.DropDownArrowColor = System.Drawing.Color.Empty;
            this.btnLogout.Values.Text = "🚪 로그아웃";
            this.btnLogout.Click += new System.EventHandler(this.btnLogout_Click);
            // 
            // lblUser
            // 
            this.lblUser.Location = new System.Drawing.Point(14, 66);
            this.lblUser.Name = "lblUser";
            this.lblUser.Size = new System.Drawing.Size(1000, 30);
            this.lblUser.TabIndex = 7;
            this.lblUser.Values.Text = "로그인 상태 확인 중…";
            // 
            // toolbar
            // 
            this.toolbar.Controls.Add(this.btnAdd);
            this.toolbar.Controls.Add(this.btnRefresh);
            this.toolbar.Controls.Add(this.btnEdit);
            this.toolbar.Controls.Add(this.btnDelete);
            this.toolbar.Controls.Add(this.btnCaptureNow);
            this.toolbar.Controls.Add(this.btnStartStop);
            this.toolbar.Controls.Add(this.lblSvc);
            this.toolbar.Controls.Add(this.btnSvcInstall);
            this.toolbar.Controls.Add(this.btnSvcStart);
            this.toolbar.Controls.Add(this.btnSvcStop);
            this.toolbar.Controls.Add(this.btnSvcRemove);
            this.toolbar.Dock = System.Windows.Forms.DockStyle.Top;
            this.toolbar.Location = new System.Drawing.Point(0, 104);
            this.toolbar.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.toolbar.Name = "toolbar";
            this.toolbar.Padding = new System.Windows.Forms.Padding(11, 8, 11, 10);
            this.toolbar.Size = new System.Drawing.Size(1573, 73);
            this.toolbar.TabIndex = 1;
            // 
            // btnAdd
            // 
            this.btnAdd.Location = new System.Drawing.Point(15, 13);
            this.btnAdd.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.btnAdd.Name = "btnAdd";
            this.btnAdd.Size = new System.Drawing.Size(114, 44);
            this.btnAdd.TabIndex = 0;
            this.btnAdd.Values.DropDownArrowColor = System.Drawing.Color.Empty;
            this.btnAdd.Values.Text = "➕ 추가";
            this.btnAdd.Click += new System.EventHandler(this.btnAdd_Click);
            // 
            // btnRefresh
            // 
            this.btnRefresh.Location = new System.Drawing.Point(137, 13);
            this.btnRefresh.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.Size = new System.Drawing.Size(170, 44);
            this.btnRefresh.TabIndex = 10;
            this.btnRefresh.Values.DropDownArrowColor = System.Drawing.Color.Empty;
            this.btnRefresh.Values.Text = "🔄 목록 새로고침";
            this.btnRefresh.Click += new System.EventHandler(this.btnRefresh_Click);
            // 
            // btnEdit
            // 
            this.btnEdit.Location = new System.Drawing.Point(315, 13);
            this.btnEdit.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.btnEdit.Name = "btnEdit";
            this.btnEdit.Size = new System.Drawing.Size(114, 44);
            this.btnEdit.TabIndex = 1;
            this.btnEdit.Values.DropDownArrowColor = System.Drawing.Color.Empty;
            this.btnEdit.Values.Text = "✏️ 편집";
            this.btnEdit.Click += new System.EventHandler(this.btnEdit_Click);
            // 
            // btnDelete
            // 
            this.btnDelete.Location = new System.Drawing.Point(437, 13);
            this.btnDelete.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.btnDelete.Name = "btnDelete";
            this.btnDelete.Size = new System.Drawing.Size(114, 44);
            this.btnDelete.TabIndex = 2;
            this.btnDelete.Values.DropDownArrowColor = System.Drawing.Color.Empty;
            this.btnDelete.Values.Text = "🗑️ 삭제";
            this.btnDelete.Click += new System.EventHandler(this.btnDelete_Click);
            // 
            // btnCaptureNow
            // 
            this.btnCaptureNow.Location = new System.Drawing.Point(559, 13);
            this.btnCaptureNow.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.btnCaptureNow.Name = "btnCaptureNow";
            this.btnCaptureNow.Size = new System.Drawing.Size(148, 44);
            this.btnCaptureNow.TabIndex = 3;
            this.btnCaptureNow.Values.DropDownArrowColor = System.Drawing.Color.Empty;
            this.btnCaptureNow.Values.Text = "📸 지금 캡처";
            this.btnCaptureNow.Click += new System.EventHandler(this.btnCaptureNow_Click);
            // 
            // btnStartStop
            // 
            this.btnStartStop.Location = new System.Drawing.Point(715, 13);
            this.btnStartStop.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.btnStartStop.Name = "btnStartStop";
            this.btnStartStop.Size = new System.Drawing.Size(123, 44);
            this.btnStartStop.TabIndex = 4;
            this.btnStartStop.Values.DropDownArrowColor = System.Drawing.Color.Empty;
            this.btnStartStop.Values.Text = "▶ 시작";
            this.btnStartStop.Click += new System.EventHandler(this.btnStartStop_Click);
            // 
            // btnUpdate
            // 
            this.btnUpdate.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnUpdate.Location = new System.Drawing.Point(1213, 13);
            this.btnUpdate.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.btnUpdate.Name = "btnUpdate";
            this.btnUpdate.Size = new System.Drawing.Size(185, 41);
            this.btnUpdate.TabIndex = 5;
            this.btnUpdate.Values.DropDownArrowColor = System.Drawing.Color.Empty;
            this.btnUpdate.Values.Text = "🔃 업데이트 확인";
            this.btnUpdate.Click += new System.EventHandler(this.btnUpdate_Click);
            // 
            // lblSvc
            // 
            this.lblSvc.Location = new System.Drawing.Point(856, 22);
            this.lblSvc.Margin = new System.Windows.Forms.Padding(14, 14, 3, 5);
            this.lblSvc.Name = "lblSvc";
            this.lblSvc.Size = new System.Drawing.Size(94, 29);
            this.lblSvc.TabIndex = 5;
            this.lblSvc.Values.Text = "│ 서비스:";
            // 
            // btnSvcInstall
            // 
            this.btnSvcInstall.Location = new System.Drawing.Point(957, 13);
            this.btnSvcInstall.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.btnSvcInstall.Name = "btnSvcInstall";
            this.btnSvcInstall.Size = new System.Drawing.Size(99, 44);
            this.btnSvcInstall.TabIndex = 6;
            this.btnSvcInstall.Values.DropDownArrowColor = System.Drawing.Color.Empty;
            this.btnSvcInstall.Values.Text = "📥 설치";
            this.btnSvcInstall.Click += new System.EventHandler(this.btnSvcInstall_Click);
            // 
            // btnSvcStart
            // 
            this.btnSvcStart.Location = new System.Drawing.Point(1064, 13);
            this.btnSvcStart.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.btnSvcStart.Name = "btnSvcStart";
            this.btnSvcStart.Size = new System.Drawing.Size(99, 44);
            this.btnSvcStart.TabIndex = 7;
            this.btnSvcStart.Values.DropDownArrowColor = System.Drawing.Color.Empty;
            this.btnSvcStart.Values.Text = "▶️ 시작";
            this.btnSvcStart.Click += new System.EventHandler(this.btnSvcStart_Click);
            // 
            // btnSvcStop
            // 
            this.btnSvcStop.Location = new System.Drawing.Point(1171, 13);
            this.btnSvcStop.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.btnSvcStop.Name = "btnSvcStop";
            this.btnSvcStop.Size = new System.Drawing.Size(99, 44);
            this.btnSvcStop.TabIndex = 8;
            this.btnSvcStop.Values.DropDownArrowColor = System.Drawing.Color.Empty;
            this.btnSvcStop.Values.Text = "⏹️ 중지";
            this.btnSvcStop.Click += new System.EventHandler(this.btnSvcStop_Click);
            // 
            // btnSvcRemove
            // 
            this.btnSvcRemove.Location = new System.Drawing.Point(1278, 13);
            this.btnSvcRemove.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.btnSvcRemove.Name = "btnSvcRemove";
            this.btnSvcRemove.Size = new System.Drawing.Size(99, 44);
            this.btnSvcRemove.TabIndex = 9;
            this.btnSvcRemove.Values.DropDownArrowColor = System.Drawing.Color.Empty;
            this.btnSvcRemove.Values.Text = "🗑️ 제거";
            this.btnSvcRemove.Click += new System.EventHandler(this.btnSvcRemove_Click);
            // 
            // mainSplit
            // 
            this.mainSplit.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mainSplit.Location = new System.Drawing.Point(0, 177);
            this.mainSplit.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.mainSplit.Panel1.Controls.Add(this.lvCameras);
            this.mainSplit.Panel2.Controls.Add(this.rightSplit);
            this.mainSplit.Size = new System.Drawing.Size(1573, 692);
            this.mainSplit.SplitterDistance = 921;
            this.mainSplit.SplitterWidth = 6;
            this.mainSplit.TabIndex = 0;
            // 
            // lvCameras
            // 
            this.lvCameras.CheckBoxes = true;
            this.lvCameras.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] { this.colName, this.colRtsp, this.colInterval, this.colEnabled, this.colIngest, this.colAssign });
            this.lvCameras.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lvCameras.FullRowSelect = true;
            this.lvCameras.GridLines = true;
            this.lvCameras.HideSelection = false;
            this.lvCameras.Location = new System.Drawing.Point(0, 0);
            this.lvCameras.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.lvCameras.MultiSelect = false;
            this.lvCameras.Name = "lvCameras";
            this.lvCameras.Size = new System.Drawing.Size(921, 692);
            this.lvCameras.TabIndex = 0;
            this.lvCameras.View = System.Windows.Forms.View.Details;
            this.lvCameras.DoubleClick += new System.EventHandler(this.lvCameras_DoubleClick);
            this.lvCameras.ItemChecked += new System.Windows.Forms.ItemCheckedEventHandler(this.lvCameras_ItemChecked);
            // 
            // colName
            // 
            this.colName.Text = "☑ 담당(캡처) · 이름";
            this.colName.Width = 230;
            // 
            // colRtsp
            // 
            this.colRtsp.Text = "RTSP/URL";
            this.colRtsp.Width = 200;
            // 
            // colInterval
            // 
            this.colInterval.Text = "주기(초)";
            this.colInterval.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.colInterval.Width = 100;
            // 
            // colEnabled
            // 
            this.colEnabled.Text = "사용";
            this.colEnabled.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.colEnabled.Width = 80;
            // 
            // colIngest
            // 
            this.colIngest.Text = "상태";
            this.colIngest.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.colIngest.Width = 130;
            // 
            // colAssign
            // 
            this.colAssign.Text = "담당 PC(IP)";
            this.colAssign.Width = 220;
            // 
            // rightSplit
            // 
            this.rightSplit.Dock = System.Windows.Forms.DockStyle.Fill;
            this.rightSplit.Location = new System.Drawing.Point(0, 0);
            this.rightSplit.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.rightSplit.Orientation = System.Windows.Forms.Orientation.Horizontal;
            this.rightSplit.Panel1.Controls.Add(this.picPreview);
            this.rightSplit.Panel2.Controls.Add(this.txtLog);
            this.rightSplit.Size = new System.Drawing.Size(646, 692);
            this.rightSplit.SplitterDistance = 335;
            this.rightSplit.SplitterWidth = 7;
            this.rightSplit.TabIndex = 0;
            // 
            // picPreview
            // 
            this.picPreview.BackColor = System.Drawing.Color.Black;
            this.picPreview.Dock = System.Windows.Forms.DockStyle.Fill;
            this.picPreview.Location = new System.Drawing.Point(0, 0);
            this.picPreview.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.picPreview.Name = "picPreview";
            this.picPreview.Size = new System.Drawing.Size(646, 335);
            this.picPreview.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picPreview.TabIndex = 0;
            this.picPreview.TabStop = false;
            // 
            // txtLog
            // 
            this.txtLog.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtLog.Location = new System.Drawing.Point(0, 0);
            this.txtLog.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.txtLog.Multiline = true;
            this.txtLog.Name = "txtLog";
            this.txtLog.ReadOnly = true;
            this.txtLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtLog.Size = new System.Drawing.Size(646, 350);
            this.txtLog.TabIndex = 0;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(10F, 25F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1573, 869);
            this.Controls.Add(this.mainSplit);
            this.Controls.Add(this.toolbar);
            this.Controls.Add(this.panelTop);
            this.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.MinimumSize = new System.Drawing.Size(1076, 829);
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "parking 사진인터페이스";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.panelTop)).EndInit();
            this.panelTop.ResumeLayout(false);
            this.panelTop.PerformLayout();
            this.toolbar.ResumeLayout(false);
            this.toolbar.PerformLayout();
            this.mainSplit.Panel1.EndInit();
            this.mainSplit.Panel1.ResumeLayout(false);
            this.mainSplit.Panel2.EndInit();
            this.mainSplit.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.mainSplit)).EndInit();
            this.rightSplit.Panel1.EndInit();
            this.rightSplit.Panel1.ResumeLayout(false);
            this.rightSplit.Panel2.EndInit();
            this.rightSplit.Panel2.ResumeLayout(false);
            this.rightSplit.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.rightSplit)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picPreview)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
