/*
 * Shows a dialog where the user picks a parking lot, fetches that lot's cameras from the server,
 * and lists each one with its zone and assigned IPs so it can be checked. Changing the lot starts
 * a load. Cameras whose ids are in the already set appear checked and gray. On OK, every checked
 * row's camera becomes Selected.
 */
using Krypton.Toolkit;
using System.Windows.Forms;

namespace ParkingCapture;

/// <summary>
/// 에이전트에서 카메라 등록: 주차장을 고르면 웹에 등록된 카메라(구역 + DB의 담당 IP)가 나오고 체크해 추가.
/// 이미 목록에 있는 카메라는 회색으로 표시.
/// </summary>
public partial class AddCamerasForm : KryptonForm
{
    private readonly string _server;
    private readonly string _token;
    private readonly string _localIp;
    private readonly HashSet<long> _already;

    public List<MyCameraDto> Selected { get; private set; } = new();

    public AddCamerasForm(string server, string token, string localIp, List<MyLotDto> lots, HashSet<long> already)
    {
        InitializeComponent();
        _server = server.TrimEnd('/');
        _token = token;
        _localIp = localIp;
        _already = already;
        // The handler is attached before the index is set below, so choosing the first lot
        // triggers the initial load.
        cboLot.SelectedIndexChanged += async (_, __) => await LoadCamerasAsync();
        foreach (var l in lots) cboLot.Items.Add(l);
        UiTheme.Apply(this);
        if (cboLot.Items.Count > 0) cboLot.SelectedIndex = 0;
        else lblStatus.Text = "소유·관리하는 주차장이 없습니다. 웹 관리자에서 주차장·카메라를 먼저 등록하세요.";
    }

    private async Task LoadCamerasAsync()
    {
        if (cboLot.SelectedItem is not MyLotDto lot) return;
        lvCams.Items.Clear();
        lblStatus.Text = $"'{lot.Name}' 카메라 불러오는 중…";
        try
        {
            var cams = await new ServerClient(_server).GetLotCamerasAsync(_token, lot.Id);
            if (cboLot.SelectedItem != lot) return;        // 기다리는 사이 다른 주차장을 골랐으면 그 불러오기가 채운다
            foreach (var c in cams)
            {
                // If no IPs are assigned, the row shows a "not assigned (all PCs)" label.
                // Otherwise the IPs are joined with commas.
                string ips = c.AssignedIps.Count == 0 ? "미지정(모든 PC)" : string.Join(", ", c.AssignedIps);
                // Tag keeps the camera object so btnOk_Click can read it back without another
                // lookup.
                var item = new ListViewItem(new[] { c.Name, c.ZoneName, ips }) { Tag = c };
                if (_already.Contains(c.Id))
                {
                    item.Checked = true;
                    item.ForeColor = System.Drawing.Color.Gray;
                }
                lvCams.Items.Add(item);
            }
            lblStatus.Text = cams.Count == 0 ? $"'{lot.Name}'에 카메라가 없습니다(웹 관리자에서 먼저 등록)." : $"'{lot.Name}' 카메라 {cams.Count}대 — 등록할 카메라를 체크하고 [등록]하세요(회색=이미 등록됨).";
        }
        catch (Exception ex)
        {
            // The list stays empty on failure because it was cleared before the request.
            lblStatus.Text = "카메라 불러오기 실패: " + ex.Message;
        }
    }

    private void btnOk_Click(object sender, EventArgs e)
    {
        // Gray, pre-checked rows are included unless the user unchecked them.
        Selected = lvCams.CheckedItems.Cast<ListViewItem>().Select(i => (MyCameraDto)i.Tag!).ToList();
        DialogResult = DialogResult.OK;
    }
}
