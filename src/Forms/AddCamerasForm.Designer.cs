using Krypton.Toolkit;

namespace ParkingCapture;

partial class AddCamerasForm
{
    private System.ComponentModel.IContainer components = null;
    private KryptonLabel lblLot;
    private KryptonComboBox cboLot;
    private KryptonListView lvCams;
    private System.Windows.Forms.ColumnHeader colName;
    private System.Windows.Forms.ColumnHeader colZone;
    private System.Windows.Forms.ColumnHeader colAssign;
    private KryptonLabel lblStatus;
    private KryptonButton btnOk;
    private KryptonButton btnCancel;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this.lblLot = new KryptonLabel();
        this.cboLot = new KryptonComboBox();
        this.lvCams = new KryptonListView();
        this.colName = new System.Windows.Forms.ColumnHeader();
        this.colZone = new System.Windows.Forms.ColumnHeader();
        this.colAssign = new System.Windows.Forms.ColumnHeader();
        this.lblStatus = new KryptonLabel();
        this.btnOk = new KryptonButton();
        this.btnCancel = new KryptonButton();
        ((System.ComponentModel.ISupportInitialize)(this.cboLot)).BeginInit();
        this.SuspendLayout();
        // lblLot
        this.lblLot.Location = new System.Drawing.Point(18, 20);
        this.lblLot.Name = "lblLot";
        this.lblLot.Size = new System.Drawing.Size(110, 29);
        this.lblLot.TabIndex = 0;
        this.lblLot.Values.Text = "주차장 선택";
        // cboLot
        this.cboLot.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.cboLot.Location = new System.Drawing.Point(140, 17);
        this.cboLot.Name = "cboLot";
        this.cboLot.Size = new System.Drawing.Size(438, 30);
        this.cboLot.TabIndex = 1;
        // lvCams
        this.lvCams.CheckBoxes = true;
        this.lvCams.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] { this.colName, this.colZone, this.colAssign });
        this.lvCams.FullRowSelect = true;
        this.lvCams.GridLines = true;
        this.lvCams.Location = new System.Drawing.Point(18, 62);
        this.lvCams.Name = "lvCams";
        this.lvCams.Size = new System.Drawing.Size(560, 366);
        this.lvCams.TabIndex = 2;
        this.lvCams.View = System.Windows.Forms.View.Details;
        this.colName.Text = "카메라";
        this.colName.Width = 260;
        this.colZone.Text = "구역";
        this.colZone.Width = 120;
        this.colAssign.Text = "담당 PC(IP)";
        this.colAssign.Width = 168;
        // lblStatus
        this.lblStatus.Location = new System.Drawing.Point(18, 436);
        this.lblStatus.Name = "lblStatus";
        this.lblStatus.AutoSize = false;
        this.lblStatus.Size = new System.Drawing.Size(560, 34);
        this.lblStatus.TabIndex = 3;
        this.lblStatus.Values.Text = "";
        // btnOk / btnCancel
        this.btnOk.Location = new System.Drawing.Point(340, 478);
        this.btnOk.Name = "btnOk";
        this.btnOk.Size = new System.Drawing.Size(116, 44);
        this.btnOk.TabIndex = 4;
        this.btnOk.Values.Text = "등록";
        this.btnOk.Values.DropDownArrowColor = System.Drawing.Color.Empty;
        this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
        this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        this.btnCancel.Location = new System.Drawing.Point(462, 478);
        this.btnCancel.Name = "btnCancel";
        this.btnCancel.Size = new System.Drawing.Size(116, 44);
        this.btnCancel.TabIndex = 5;
        this.btnCancel.Values.Text = "취소";
        this.btnCancel.Values.DropDownArrowColor = System.Drawing.Color.Empty;
        // AddCamerasForm
        this.AcceptButton = this.btnOk;
        this.AutoScaleDimensions = new System.Drawing.SizeF(10F, 25F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.CancelButton = this.btnCancel;
        this.ClientSize = new System.Drawing.Size(596, 536);
        this.Controls.Add(this.lblLot);
        this.Controls.Add(this.cboLot);
        this.Controls.Add(this.lvCams);
        this.Controls.Add(this.lblStatus);
        this.Controls.Add(this.btnOk);
        this.Controls.Add(this.btnCancel);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = "AddCamerasForm";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Text = "카메라 등록 — 주차장 선택 후 검색";
        ((System.ComponentModel.ISupportInitialize)(this.cboLot)).EndInit();
        this.ResumeLayout(false);
        this.PerformLayout();
    }
}
