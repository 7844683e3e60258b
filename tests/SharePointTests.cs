/*
 * Runs DORRAVELSharePoint's ConnectTest, Upload and DeleteTempFiles against a SharePointServer on
 * a free loopback port, which each test starts with or without a required user. When sign-in is
 * needed, a task started before the blocking call polls Application.OpenForms for the
 * AuthenticationDlg. On the dialog's own thread it records DlgCounter.displayedWindowCount, then
 * fills in and submits the dialog or closes it. Uploaded bytes are read back through the server to
 * show they landed under the expected path. Dispose stops the server only if the test started one.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SharePointLib;
using Stubs;
using Xunit;

namespace Tests
{
    // SharePoint のスタンドインに対して DORRAVELSharePoint を呼ぶ。サインインダイアログには別スレッドから答える。
    // Calls DORRAVELSharePoint against the SharePoint stand-in; a helper thread answers the sign-in dialog.
    public class SharePointTests : IDisposable
    {
        /// <summary>
        /// The port is picked when the instance is made; a test that never starts a server relies
        /// on nothing listening there.
        /// </summary>
        private readonly int port = Ports.Free();
        private readonly string file = Path.Combine(Path.GetTempPath(), "report.txt");
        private SharePointServer server;

        public SharePointTests()
        {
            // The Guid makes the content differ on each run, so a byte match on read-back shows
            // this run's upload.
            File.WriteAllText(file, "report " + Guid.NewGuid());
        }

        public void Dispose()
        {
            server?.Dispose();
        }

        private string Url(string path)
        {
            return $"http://127.0.0.1:{port}{path}";
        }

        private byte[] Read(string path)
        {
            // This credential matches the user the sign-in tests set on the server; a server
            // started without a user ignores it.
            using (WebClient client = new WebClient() { Credentials = new NetworkCredential("CORP\\alice", "pass") })
            {
                return client.DownloadData(Url(path));
            }
        }

        // ダイアログが出たら答え、そのときの DlgCounter.displayedWindowCount を返す
        // Answers the dialog once it is shown and returns DlgCounter.displayedWindowCount seen then.
        private static Task<int> Answer(Action<AuthenticationDlg> answer)
        {
            return Task.Run(() =>
            {
                AuthenticationDlg dlg = null;
                // Polls every 50 ms for up to 200 tries, about ten seconds, until the form exists
                // and has a window handle, which Invoke needs.
                for (int i = 0; i < 200 && (dlg == null || !dlg.IsHandleCreated); i++)
                {
                    Thread.Sleep(50);
                    dlg = Application.OpenForms.OfType<AuthenticationDlg>().FirstOrDefault();
                }
                int count = -1;
                // Invoke runs the answer on the thread that shows the dialog, where WinForms lets
                // controls be touched; the count is read there while the form is still up.
                dlg.Invoke((Action)(() =>
                {
                    count = DlgCounter.displayedWindowCount;
                    answer(dlg);
                }));
                return count;
            });
        }

        private static Action<AuthenticationDlg> SignIn(string user, string password)
        {
            return dlg =>
            {
                // The lookup by Name relies on the names set in the dialog's constructor.
                dlg.Controls["txtUserName"].Text = user;
                dlg.Controls["txtPassword"].Text = password;
                ((Button)dlg.AcceptButton).PerformClick();
            };
        }

        private static void AssertStatus(DORRAVELSharePoint sharePoint, ErrorID id, string message)
        {
            Assert.Equal((id, message), (sharePoint.GetErrorID(), sharePoint.GetErrorMessage()));
        }

        [Fact]
        public void ConnectTestWhereNothingListensIsUnknownError()
        {
            DORRAVELSharePoint sharePoint = new DORRAVELSharePoint();
            // No server is started on this port, so the connection fails.
            Assert.Equal(-2, sharePoint.ConnectTest(Url("/sites/team"), IntPtr.Zero));
            AssertStatus(sharePoint, ErrorID.EU1, "未知エラーを発生した");
        }

        [Fact]
        public void OpenSiteConnectsAndUploads()
        {
            server = new SharePointServer(port, null, null);
            DORRAVELSharePoint sharePoint = new DORRAVELSharePoint();
            // A site URL that carries a _layouts page and a "#/" fragment must still connect.
            Assert.Equal(1, sharePoint.ConnectTest(Url("/sites/team/_layouts/15/start.aspx#/"), IntPtr.Zero));
            AssertStatus(sharePoint, ErrorID.S1, "接続成功");

            // A view URL ending in Forms/AllItems.aspx must put the file in the library folder
            // itself, which the read of "Shared Documents/report.txt" below checks; a subfolder
            // URL keeps its subfolder.
            Assert.Equal(0, new DORRAVELSharePoint().Upload(Url("/sites/team/Shared%20Documents/Forms/AllItems.aspx"), file, IntPtr.Zero));
            sharePoint = new DORRAVELSharePoint();
            Assert.Equal(0, sharePoint.Upload(Url("/sites/team/Shared%20Documents/Sub"), file, IntPtr.Zero));
            AssertStatus(sharePoint, ErrorID.S2, "Upload成功");
            // The read uses a plain space because the server unescapes paths before it looks them
            // up.
            Assert.Equal(File.ReadAllBytes(file), Read("/sites/team/Shared Documents/report.txt"));
            Assert.Equal(File.ReadAllBytes(file), Read("/sites/team/Shared Documents/Sub/report.txt"));
        }

        [Fact]
        public void MissingFileIsNotSent()
        {
            server = new SharePointServer(port, null, null);
            DORRAVELSharePoint sharePoint = new DORRAVELSharePoint();
            // A missing local file must fail before any request is sent, which RequestCount
            // staying 0 shows.
            Assert.Equal(-1, sharePoint.Upload(Url("/sites/team/Shared%20Documents"), file + ".missing", IntPtr.Zero));
            AssertStatus(sharePoint, ErrorID.E2, "Upload失敗");
            Assert.Equal(0, server.RequestCount);
        }

        [Fact]
        public void SignInDialogGivesTheCredential()
        {
            // The server's user includes the same "CORP\" domain part that is typed into the
            // dialog.
            server = new SharePointServer(port, "CORP\\alice", "pass");
            DORRAVELSharePoint sharePoint = new DORRAVELSharePoint();
            using (Form owner = new Form())
            {
                // The answer task starts before ConnectTest, which does not return until the
                // dialog closes.
                Task<int> shown = Answer(SignIn("CORP\\alice", "pass"));
                Assert.Equal(1, sharePoint.ConnectTest(Url("/sites/team"), owner.Handle));
                // Exactly one dialog was counted while it was up, and the count is back to 0
                // afterwards.
                Assert.Equal(1, shown.Result);
                Assert.Equal(0, DlgCounter.displayedWindowCount);
                AssertStatus(sharePoint, ErrorID.S1, "接続成功");
            }

            // 同じインスタンスは保存した認証情報でアップロードする / The same instance uploads on the kept credential.
            Assert.Equal(0, sharePoint.Upload(Url("/sites/team/Shared%20Documents"), file, IntPtr.Zero));
            // No answer task is running here, so the upload must succeed without a dialog.
            AssertStatus(sharePoint, ErrorID.S2, "Upload成功");
            Assert.Equal(File.ReadAllBytes(file), Read("/sites/team/Shared Documents/report.txt"));

            sharePoint = new DORRAVELSharePoint();
            // A fresh instance holds no credential, so the dialog has to appear again.
            Task<int> again = Answer(SignIn("CORP\\alice", "pass"));
            Assert.Equal(0, sharePoint.Upload(Url("/sites/team/Shared%20Documents/Other"), file, IntPtr.Zero));
            Assert.Equal(1, again.Result);
            Assert.Equal(File.ReadAllBytes(file), Read("/sites/team/Shared Documents/Other/report.txt"));
        }

        [Fact]
        public void RefusedOrCancelledSignInFails()
        {
            server = new SharePointServer(port, "CORP\\alice", "pass");
            DORRAVELSharePoint sharePoint = new DORRAVELSharePoint();
            Task<int> shown = Answer(SignIn("CORP\\alice", "wrong"));
            // The server refuses the wrong password, and closing the dialog further down gives -2
            // as well, each with a different error ID.
            Assert.Equal(-2, sharePoint.ConnectTest(Url("/sites/team"), IntPtr.Zero));
            // Waiting ensures the helper task has finished, and surfaces any exception it threw,
            // before the next answer is started.
            shown.Wait();
            AssertStatus(sharePoint, ErrorID.E3, "認証失敗");

            shown = Answer(dlg => dlg.Close());
            Assert.Equal(-2, sharePoint.ConnectTest(Url("/sites/team"), IntPtr.Zero));
            shown.Wait();
            AssertStatus(sharePoint, ErrorID.E7, "未知エラーを発生した");
            Assert.Equal(0, DlgCounter.displayedWindowCount);
        }

        [Fact]
        public void DeleteTempFilesRemovesOnlyTempFiles()
        {
            // Writes straight into the common documents folder; only the file starting with
            // "temp_" is expected to go.
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + "\\";
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "temp_report.txt"), "temp");
            File.WriteAllText(Path.Combine(folder, "keep.txt"), "keep");
            new DORRAVELSharePoint().DeleteTempFiles();
            Assert.False(File.Exists(Path.Combine(folder, "temp_report.txt")));
            Assert.True(File.Exists(Path.Combine(folder, "keep.txt")));
            // DeleteTempFiles leaves keep.txt in place, so the test removes it itself.
            File.Delete(Path.Combine(folder, "keep.txt"));
        }
    }
}
