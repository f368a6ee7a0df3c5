// 창 작업(issue 7): MainForm과 그 대화상자를 실제 처리기로 돌려 서버 스탠드인(run.sh가 띄움)에 반영되는지 본다.
// 모달 창(대화상자·메시지 상자)은 UI 타이머가 answer로 답한다. config.json과 서버의 담당 IP는 테스트 뒤 되돌린다.
using System.Text.RegularExpressions;
using System.Windows.Forms;
using WinTimer = System.Windows.Forms.Timer;

namespace ParkingCapture.Tests;

public sealed partial class WindowJobsTests : IDisposable
{
    /// <summary>
    /// Drives login through the answer callback. The queue gives a wrong password, then a correct
    /// login with auto-login, then the original account without it. Each entry is typed only while
    /// the login button is enabled.
    /// </summary>
    [Fact]
    public void ForcedLogin_AutoLogin_Logout_RefusedReason_SwitchAccount()
    {
        var tries = new Queue<(string email, string pwd, bool auto)>(new[]
            { ("other@example.com", "wrong", false), ("other@example.com", "other123", true), (TestEnv.Email, TestEnv.Password, false) });
        var shown = new List<string>();                                     // 로그인 창이 떠 있을 때 보인 상태 문구
        var seen = Ui(async () =>
        {
            // A stored encrypted password with a stale token: startup must log in again and
            // replace the token without showing the login form.
            ConfigStore.Save(new AppConfig { AutoLogin = true, UserEmail = TestEnv.Email, UserPasswordEnc = Secrets.Protect(TestEnv.Password), UserToken = "stale", Cameras = { Cam(1001) } });
            using var f = NewMain();
            await Call(f, "EnsureLoggedInAsync");                           // 시작 시: 저장된 비밀번호로 창 없이 로그인
            Assert.Empty(shown);
            // The token saved to config.json must be accepted by the server.
            Assert.True(await Api.ValidateUserAsync(ConfigStore.Load().UserToken));
            Assert.Contains(TestEnv.Email, Text(f, "lblUser"));

            Click(f, "btnLogout_Click");                                    // 확인 → 자격·서버 카메라 지움 → 로그인 창 강제
            await Until(() => Text(f, "lblUser").Contains("other@example.com"), "로그아웃 뒤 다시 로그인");
            var c = ConfigStore.Load();
            // Auto-login was ticked on the second try, so the password is kept encrypted and must
            // decrypt back to it.
            Assert.Equal(("other@example.com", true, "other123"), (c.UserEmail, c.AutoLogin, Secrets.Unprotect(c.UserPasswordEnc)));
            Assert.Empty(c.Cameras);
            // After logout the camera list is empty and the new account sees only lot 201.
            Assert.Equal(new long[] { 201 }, (await Api.GetMyLotsAsync(c.UserToken)).Select(l => l.Id));

            // Uses the third queue entry with auto-login off, so the stored password becomes an
            // empty string.
            Click(f, "btnLogin_Click");                                     // 계정 전환
            await Until(() => Cfg(f).UserEmail == TestEnv.Email, "계정 전환");
            c = ConfigStore.Load();
            Assert.Equal((TestEnv.Email, false, ""), (c.UserEmail, c.AutoLogin, c.UserPasswordEnc));
            Assert.Equal(new long[] { 101, 102 }, (await Api.GetMyLotsAsync(c.UserToken)).Select(l => l.Id));
        }, d =>
        {
            // Confirms the logout question; the title check keeps other modal forms out of this
            // branch.
            if (d.Text == "로그아웃") d.DialogResult = DialogResult.Yes;
            else if (d is LoginForm lf && Get<Control>(lf, "btnLogin").Enabled && tries.Count > 0)
            {
                // Recorded once per attempt, before typing, so shown holds one status per queue
                // entry.
                shown.Add(Text(lf, "lblStatus"));
                var (email, pwd, auto) = tries.Dequeue();
                (Get<Control>(lf, "txtEmail").Text, Get<Control>(lf, "txtPassword").Text) = (email, pwd);
                Get<CheckBox>(lf, "chkAutoLogin").Checked = auto;
                Get<Button>(lf, "btnLogin").PerformClick();
            }
        });
        Assert.Equal(new[] { "", "이메일 또는 비밀번호가 올바르지 않습니다.", "" }, shown);   // 거절 사유는 창 안에 보이고 창은 남는다
        // Each title is recorded only on first sight, so the login form appears once despite three
        // attempts.
        Assert.Equal(new[] { "로그아웃", "그린주차 로그인" }, seen);
    }

    [Fact]
    public void AddCameras_FromLot_TakesServerSettings()
    {
        // switched limits the lot toggle to the first tick that sees the dialog.
        bool switched = false;
        Ui(async () =>
        {
            using var f = await OpenMain();
            // The server's cameras of lot 101, keyed by id, are the expected values for what the
            // dialog adds.
            var before = (await Api.GetLotCamerasAsync(Cfg(f).UserToken, 101)).ToDictionary(c => c.Id);
            Click(f, "btnAdd_Click");
            await Until(() => Text(f, "txtLog").Contains("카메라 등록 완료(추가 2"), "카메라 등록");
            foreach (var c in ConfigStore.Load().Cameras)
            {
                var s = before[c.CameraId];
                // The local name is built as lot·zone·camera, and a null RTSP URL becomes an empty
                // string.
                Assert.Equal(($"{s.LotName}·{s.ZoneName}·{s.Name}", s.ApiKey, s.RtspUrl ?? "", s.RtspEnabled), (c.Name, c.ApiKey, c.RtspUrl, c.RtspEnabled));
                Assert.Equal(s.AssignedIps.Count == 0 || s.AssignedIps.Contains(Ip), c.OperateHere);   // 미지정이면 이 PC가 담당
            }
            Assert.Equal(new long[] { 1001, 1002 }, Cfg(f).Cameras.Select(c => c.CameraId).OrderBy(i => i));
            Assert.Equal(2, List(f).Items.Count);
        }, d =>
        {
            if (d is AddCamerasForm first && !switched)                             // 불러오는 중에 다른 주차장을 골랐다 되돌려도 섞이지 않는다
            {
                switched = true;
                Get<ComboBox>(first, "cboLot").SelectedIndex = 1;
                // Going to index 1 and back to 0 while loading starts two loads; the checks
                // afterwards accept only lot 101's cameras.
                Get<ComboBox>(first, "cboLot").SelectedIndex = 0;
            }
            else if (d is AddCamerasForm a && Get<ListView>(a, "lvCams") is { Items.Count: > 0 } lv && !Text(a, "lblStatus").Contains("불러오는 중"))
            {
                foreach (ListViewItem i in lv.Items) i.Checked = true;
                Get<Button>(a, "btnOk").PerformClick();
            }
        });
    }

    [Fact]
    public void RefreshStatus_ByButtonAndHealthTimer()
    {
        Ui(async () =>
        {
            // A fresh frame for 1001 means the refresh should find its last frame zero minutes
            // old.
            await Api.UploadFrameAsync("cam-1001-key", Png(64, 48), DateTime.UtcNow, "");
            using var f = await OpenMain(Cam(1001), Cam(1004));
            var (c1, c4) = (Cfg(f).Cameras[0], Cfg(f).Cameras[1]);
            // Set false locally to show that the refresh overwrites it from the server.
            c1.IngestEnabled = false;
            Click(f, "btnRefresh_Click");
            await Until(() => Text(f, "txtLog").Contains("상태 새로고침 완료"), "새로고침");
            Assert.Equal((true, (int?)0, false), (c1.IngestEnabled, c1.LastFrameMinutes, c4.IngestEnabled));
            // Column 4 of each row holds the state text.
            Assert.Equal(new[] { "● 정상", "⛔ 연동중지" }, List(f).Items.Cast<ListViewItem>().Select(i => i.SubItems[4].Text));

            // Cleared so the timer's refresh can be seen setting it back to 0.
            c1.LastFrameMinutes = null;                                       // 15초 주기 갱신(타이머 Tick)
            List(f).Items[0].Selected = true;
            var t = Get<WinTimer>(f, "_healthTimer");
            Assert.Equal((15000, true), (t.Interval, t.Enabled));
            // Runs the health timer's handler at once instead of waiting 15 s.
            Tick(t);
            await Until(() => c1.LastFrameMinutes == 0, "주기 갱신");
            Assert.Equal((true, true), (List(f).Items[0].Selected, Get<Control>(f, "btnEdit").Enabled));   // 목록을 다시 채워도 선택은 남는다
        });
    }

    [Fact]
    public void EditCamera_SavesCaptureAndDetectSettingsToServer()
    {
        const string key = "cam-1003-key";
        try
        {
            Ui(async () =>
            {
                // The callback acts only once the combos show indices 1 and 2, the positions of
                // these loaded server values.
                await Api.SaveDetectOptionsAsync(key, 0.15, 0.50);          // 창이 서버 값을 불러오는지 보려고
                using var f = await OpenMain(Cam(1003));
                List(f).Items[0].Selected = true;
                Click(f, "btnEdit_Click");
                await Until(() => Text(f, "txtLog").Contains("감지 설정 저장됨"), "편집 저장");
                var conf = await Api.GetConfigAsync(key);
                Assert.Equal(("rtsp://10.0.0.9/edit", true, 45, true), (conf.RtspUrl, conf.RtspEnabled, conf.CaptureIntervalSec, conf.CaptureColor));
                var det = await Api.GetDetectOptionsAsync(key);
                // Sensitivity index 2 and overlap index 1 are saved as 0.40 and 0.15.
                Assert.Equal(((double?)0.40, (double?)0.15), (det.MinConfidence, det.OccupyThreshold));
                var saved = ConfigStore.Load().Cameras.Single();
                Assert.Equal((1003L, key, "rtsp://10.0.0.9/edit", 45), (saved.CameraId, saved.ApiKey, saved.RtspUrl, saved.IntervalSec));
            }, d =>
            {
                if (d is CameraEditForm e && Get<ComboBox>(e, "_cboSens").SelectedIndex == 1 && Get<ComboBox>(e, "_cboOverlap").SelectedIndex == 2)
                {
                    Get<CheckBox>(e, "chkRtsp").Checked = true;
                    Get<Control>(e, "txtRtsp").Text = "rtsp://10.0.0.9/edit";
                    Get<NumericUpDown>(e, "numInterval").Value = 45;
                    Get<CheckBox>(e, "chkColor").Checked = true;
                    (Get<ComboBox>(e, "_cboSens").SelectedIndex, Get<ComboBox>(e, "_cboOverlap").SelectedIndex) = (2, 1);
                    Get<Button>(e, "btnOk").PerformClick();
                }
            });
        }
        finally
        {
            // Puts back an empty, disabled RTSP address with a 60 s interval, and clears the
            // detect options with nulls.
            Sync(() => Api.SaveCaptureSettingsAsync(key, "", false, 60, false));
            Sync(() => Api.SaveDetectOptionsAsync(key, null, null));
        }
    }

    [Fact]
    public void DeleteCamera_AfterConfirm()
    {
        Ui(async () =>
        {
            using var f = await OpenMain(Cam(1001), Cam(1003));
            // The second row is cam 1003.
            List(f).Items[1].Selected = true;
            Click(f, "btnDelete_Click");
            // Checked right after the click: the timer answers the confirm box while the handler
            // waits in its modal loop, so the deletion is finished when Click returns.
            Assert.Equal(new long[] { 1001 }, ConfigStore.Load().Cameras.Select(c => c.CameraId));
            Assert.Equal(1, List(f).Items.Count);
        }, d => { if (d.Text == "확인") d.DialogResult = DialogResult.Yes; });
    }

    [Fact]
    public void ThisPcHandles_TickReportsAssignmentToServer()
    {
        Ui(async () =>
        {
            using var f = await OpenMain(Cam(1001), Cam(1003));
            var tok = Cfg(f).UserToken;
            async Task<List<string>> Ips() => (await Api.GetCamerasStatusAsync(tok, new long[] { 1001 })).Single().AssignedIps;
            // Ticking the row marks this PC as handling the camera; column 5 shows (이 PC) once
            // that is reported.
            List(f).Items[0].Checked = true;
            await Until(() => Text(f, "txtLog").Contains("담당 지정") && List(f).Items[0].SubItems[5].Text.Contains("(이 PC)"), "담당 지정");
            Assert.Equal(new[] { Ip }, await Ips());
            Assert.True(ConfigStore.Load().Cameras[0].OperateHere);
            List(f).Items[0].Checked = false;
            await Until(() => Text(f, "txtLog").Contains("담당 해제") && !List(f).Items[0].SubItems[5].Text.Contains("(이 PC)"), "담당 해제");
            // Unticking must remove this PC's IP from the server's list.
            Assert.DoesNotContain(Ip, await Ips());
        });
    }

    [Fact]
    public void Kiosk_IssuesTokenForChosenLotAndOpensBrowser()
    {
        // kiosk keeps the first dialog so its status can be read after Ui; failed takes the status
        // text if the open button is enabled again while the dialog stays open.
        Form? kiosk = null;
        string? failed = null;
        var mark = StubLogLength();
        Ui(async () =>
        {
            using var f = await OpenMain();
            Click(f, "btnKiosk_Click");
            await Until(() => Text(f, "txtLog").Contains("키오스크를 브라우저로 열었습니다") || failed != null, "키오스크");
            Assert.Null(failed);
            // The logged xdg-open URL must carry a 48-character hex token after #t=.
            await Until(() => Regex.IsMatch(StubLogSince(mark), @"xdg-open .*127\.0\.0\.1:8000/kiosk\\?#t=[0-9a-f]{48}"), "브라우저 열기", 10);
        }, d =>
        {
            if (d is not KioskLaunchForm k) return;
            if (kiosk == null)
            {
                kiosk = k;
                // Chooses the second lot and 45 free minutes, then opens.
                Get<ComboBox>(k, "cboLot").SelectedIndex = 1;
                Get<NumericUpDown>(k, "numMinutes").Value = 45;
                Get<Button>(k, "btnOpen").PerformClick();
            }
            else if (Get<Control>(k, "btnOpen").Enabled) { failed = Text(k, "lblStatus"); k.DialogResult = DialogResult.Cancel; }
        });
        // The status names the chosen lot and the 45 minutes.
        Assert.Equal("'역삼 공영주차장' 키오스크를 브라우저로 열었습니다 (무료 45분).", Text(kiosk!, "lblStatus"));
    }

    [Fact]
    public void OpenWebPage_OpensServerUrlInBrowser()
    {
        var mark = StubLogLength();
        Ui(async () =>
        {
            using var f = await OpenMain();
            Click(f, "btnOpenWeb_Click");
            Assert.DoesNotContain("웹페이지 열기 실패", Text(f, "txtLog"));
            // Waits until the open of MainForm.WebUrl appears in the log.
            await Until(() => StubLogSince(mark).Contains("xdg-open " + MainForm.WebUrl), "브라우저 열기", 10);
        });
    }

    [Fact]
    public void Preview_TimerShowsServersLatestFrame()
    {
        Ui(async () =>
        {
            await Api.UploadFrameAsync("cam-1001-key", Png(96, 72), DateTime.UtcNow, "");   // PNG: 미리보기만 보려고(JPEG 디코더 순서와 무관)
            using var f = await OpenMain(Cam(1001));
            // Runs the preview timer once; the 96x72 size shows the picture is the uploaded frame.
            Tick(Get<WinTimer>(f, "_previewTimer"));
            var pic = Get<PictureBox>(f, "picPreview");
            await Until(() => pic.Image != null, "미리보기");
            Assert.Equal((96, 72), (pic.Image!.Width, pic.Image.Height));
            Assert.StartsWith("● 서버 최신", Get<string>(f, "_previewCaption"));
        });
    }
}
