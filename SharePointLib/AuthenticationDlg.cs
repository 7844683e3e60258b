using System;
using System.Drawing;
using System.Net;
using System.Windows.Forms;

namespace SharePointLib
{
    /// <summary>
    /// サインインダイアログ。サーバーが Windows 認証を拒否したとき、ユーザー名とパスワードを聞く。
    /// The sign-in dialog, shown when the server refuses the Windows sign-in.
    /// </summary>
    public class AuthenticationDlg : Form
    {
        /// <summary>
        /// Kept as fields so the static method can read the typed text after ShowDialog returns.
        /// </summary>
        private TextBox txtUserName;
        private TextBox txtPassword;

        public AuthenticationDlg(string serverAddress)
        {
            Text = "認証 / Sign in";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(380, 140);

            // The server address is shown unchanged at the top of the form.
            Label lblServer = new Label() { Text = serverAddress, Location = new Point(12, 12), Size = new Size(356, 20) };
            Label lblUserName = new Label() { Text = "ユーザー名 / User name", Location = new Point(12, 42), Size = new Size(150, 20) };
            Label lblPassword = new Label() { Text = "パスワード / Password", Location = new Point(12, 72), Size = new Size(150, 20) };
            // DOMAIN\user と入力するとドメインも指定できる
            // DOMAIN\user gives the domain too.
            txtUserName = new TextBox() { Name = "txtUserName", Location = new Point(168, 40), Size = new Size(200, 20) };
            // The Name values let callers find the boxes through Controls["txtUserName"] and
            // Controls["txtPassword"], as the tests do.
            txtPassword = new TextBox() { Name = "txtPassword", Location = new Point(168, 70), Size = new Size(200, 20), UseSystemPasswordChar = true };
            // Setting DialogResult on each button makes a click close the modal form with that
            // result, with no click handler needed.
            Button btnOK = new Button() { Name = "btnOK", Text = "OK", DialogResult = DialogResult.OK, Location = new Point(212, 104), Size = new Size(75, 25) };
            Button btnCancel = new Button() { Name = "btnCancel", Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(293, 104), Size = new Size(75, 25) };

            Controls.AddRange(new Control[] { lblServer, lblUserName, txtUserName, lblPassword, txtPassword, btnOK, btnCancel });
            // Enter presses OK and Escape presses Cancel.
            AcceptButton = btnOK;
            CancelButton = btnCancel;
        }

        /// <summary>
        /// ダイアログを表示し、入力された認証情報でもう一度サーバーに要求する (WinInet の認証画面と同じ)。
        /// Shows the dialog and, like the WinInet sign-in prompt, sends the request again with what
        /// was typed. Cancel or closing the window sets isUserCancel; a credential that the server
        /// still refuses (401 or 403) returns false and leaves objNetworkCredential unchanged.
        /// </summary>
        public static bool GetCredentialsByWininet(ref NetworkCredential objNetworkCredential, string serverAddress, IntPtr hWnd, ref bool isUserCancel)
        {
            DialogResult result;
            string userName;
            string password;
            using (AuthenticationDlg dlg = new AuthenticationDlg(serverAddress))
            {
                // The count is raised before the form is shown and lowered in the finally block,
                // so it drops again even if ShowDialog throws.
                DlgCounter.displayedWindowCount++;
                try
                {
                    // A zero handle shows the form with no owner; any other handle is wrapped so
                    // the caller's window owns the form.
                    result = hWnd == IntPtr.Zero ? dlg.ShowDialog() : dlg.ShowDialog(new OwnerWindow(hWnd));
                }
                finally
                {
                    DlgCounter.displayedWindowCount--;
                }
                // The text is read after the form has closed but before the using block disposes
                // it.
                userName = dlg.txtUserName.Text;
                password = dlg.txtPassword.Text;
            }

            // Any result but OK counts as a user cancel and leaves the credential untouched,
            // including closing the window, which gives Cancel.
            if (result != DialogResult.OK)
            {
                isUserCancel = true;
                return false;
            }
            isUserCancel = false;

            // Only the first backslash splits the name. "CORP\alice" gives domain "CORP" and user
            // "alice", "A\B\C" gives domain "A" and user "B\C", and a name without a backslash
            // gets no domain.
            int index = userName.IndexOf('\\');
            NetworkCredential objCredential = index < 0
                ? new NetworkCredential(userName, password)
                : new NetworkCredential(userName.Substring(index + 1), password, userName.Substring(0, index));

            try
            {
                // One request to the server address tests the credential; the response is disposed
                // at once and its body is not read.
                HttpWebRequest objHttpWebRequest = (HttpWebRequest)HttpWebRequest.Create(serverAddress);
                objHttpWebRequest.Credentials = objCredential;
                using (objHttpWebRequest.GetResponse())
                {
                }
            }
            catch (WebException e)
            {
                // Sign-in fails here only when the exception carries an HTTP response with status
                // 401 or 403. Any other failure, including one with no response at all, falls
                // through and still keeps the credential and returns true.
                using (HttpWebResponse objHttpWebResponse = e.Response as HttpWebResponse)
                {
                    if (objHttpWebResponse != null && (objHttpWebResponse.StatusCode == HttpStatusCode.Unauthorized
                        || objHttpWebResponse.StatusCode == HttpStatusCode.Forbidden))
                    {
                        return false;
                    }
                }
            }

            // Assigned only after the check, so a refused credential never replaces the caller's.
            objNetworkCredential = objCredential;
            return true;
        }

        // 呼び出し元のウィンドウハンドルをオーナーとして渡すためのクラス
        // Hands the caller's window handle to ShowDialog as the owner.
        private class OwnerWindow : IWin32Window
        {
            public OwnerWindow(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; }
        }
    }
}
