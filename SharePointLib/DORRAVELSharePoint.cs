/*
 * Tests connections to a SharePoint-style site over HTTP and uploads files to it, keeping the
 * outcome in a shared BSHSPError and a cached NetworkCredential. ConnectTest and Upload normalise
 * the address and hand off to _ConnectTest and _Upload. When no credential is cached, each first
 * probes the server with the Windows sign-in (TryConnectServer or TryUpload) and falls back to
 * AuthenticationDlg.GetCredentialsByWininet for a login. The cached credential and the isNeedCheck
 * flag persist between calls on one instance, so a failed upload can force a prompt on the next
 * call. Callers read the result through GetErrorID or GetErrorMessage.
 */
using System;
using System.IO;
using System.Net;
using System.Linq;
using System.Collections.Generic;
using System.Web;
using System.Text;
using System.Runtime.InteropServices;

namespace SharePointLib
{
    /// <summary>
    /// One instance keeps its credential and error state across calls, so ConnectTest and Upload on
    /// the same object share a login. The static destinationDirectory is the shared public
    /// Documents folder with a trailing backslash, and UploadFile writes its temp_ compare copies
    /// there.
    /// </summary>
    public class DORRAVELSharePoint
    {
        //CP27900
        static string destinationDirectory = System.Environment.GetFolderPath
            (System.Environment.SpecialFolder.CommonDocuments) + "\\";

        /// <summary>
        /// Win32 window-style calls. _Upload uses them to give the caller's window a modal dialog
        /// frame before it sends the file.
        /// </summary>
        [DllImport("user32.dll")]
        static extern int GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);

        [DllImport("user32.dll")]
        static extern bool SetWindowPos(IntPtr hwnd, IntPtr hwndInsertAfter, int x, int y, int width, int height, uint flags);

        /// <summary>
        /// _ConnectTest calls this with the caller's window handle before it sends the
        /// authenticated request.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int SetForegroundWindow(IntPtr hwnd);

        /// <summary>
        /// GWL_EXSTYLE selects the extended-style slot. The SWP flags make SetWindowPos keep size,
        /// position and Z-order and only redraw the frame after the style change.
        /// </summary>
        const int GWL_EXSTYLE = -20;
        const int WS_EX_DLGMODALFRAME = 0x0001;
        const int SWP_NOSIZE = 0x0001;
        const int SWP_NOMOVE = 0x0002;
        const int SWP_NOZORDER = 0x0004;
        const int SWP_FRAMECHANGED = 0x0020;

        // NetworkCredential Property
        // IEで認証情報 - ID, Password, ドメイン
        private NetworkCredential objNetworkCredential;
        // CP-27347
        private BSHSPError objSPError;

        /// <summary>
        /// _Upload sets this when an upload made with the probed Windows sign-in gets a 4xx other
        /// than 413 or 414. On the next _Upload call it forces a credential prompt, and it stays
        /// set while that prompt fails.
        /// </summary>
        private bool isNeedCheck;

        /// <summary>
        /// Starts with no cached credential, so the first ConnectTest or Upload probes the server
        /// before doing anything else.
        /// </summary>
        public DORRAVELSharePoint()
        {
            objSPError = new BSHSPError();
            objNetworkCredential = null;
        }

        //CP-26528 SAML認証
        public void setCreNull() 
        {
            objNetworkCredential = null;
        }

        //URLの接続試験を行います
        private bool TryConnectServer(string serverAddress)
        {
            try
            {
                HttpStatusCode tmpStatus;
                HttpWebRequest objHttpWebRequest = (HttpWebRequest)HttpWebRequest.Create(serverAddress);
                objHttpWebRequest.Credentials = CredentialCache.DefaultNetworkCredentials;
                // CP-26084 302リターンチェック
                objHttpWebRequest.AllowAutoRedirect = false;
                // Redirects are handled by hand so that a 302 can be seen. The Location header
                // becomes a new request that also carries the Windows sign-in, and it is sent
                // after this response is disposed.
                using (var objHttpWebResponse = (HttpWebResponse)objHttpWebRequest.GetResponse())
                {
                    tmpStatus = objHttpWebResponse.StatusCode;

                    if (tmpStatus == HttpStatusCode.Found)
                    {
                        Uri thisUri;
                        if (!Uri.TryCreate(objHttpWebResponse.Headers.Get("Location"), UriKind.RelativeOrAbsolute, out thisUri))
                        {
                            // The general catch below catches this exception and records E1.
                            throw new ArgumentException("TryCreate Uri Failed.");
                        }

                        objHttpWebRequest = (HttpWebRequest)HttpWebRequest.Create(thisUri);
                        objHttpWebRequest.Credentials = CredentialCache.DefaultNetworkCredentials;
                    }
                }

                // Only one 302 is followed; a second redirect ends as E1 below.
                if (tmpStatus == HttpStatusCode.Found) 
                {
                    using (var objHttpWebResponse = (HttpWebResponse)objHttpWebRequest.GetResponse())
                    {
                        tmpStatus = objHttpWebResponse.StatusCode;
                    }
                }

                List<HttpStatusCode> successStatusCodes = new List<HttpStatusCode>() 
                {
                    HttpStatusCode.Continue,
                    HttpStatusCode.SwitchingProtocols,
                    HttpStatusCode.OK,
                    HttpStatusCode.Created,
                    HttpStatusCode.Accepted,
                    HttpStatusCode.NonAuthoritativeInformation,
                    HttpStatusCode.NoContent,
                    HttpStatusCode.ResetContent,
                    HttpStatusCode.PartialContent
                };

                // Only a 1xx or 2xx code from this list keeps the Windows sign-in as the stored
                // credential and sets S1; any other code sets E1.
                if (successStatusCodes.Any(n => n == tmpStatus))
                {
                    objNetworkCredential = CredentialCache.DefaultNetworkCredentials;
                    objSPError.ErrID = ErrorID.S1;
                    return true;
                }
                objSPError.ErrID = ErrorID.E1;
            }
            catch (WebException e)
            {
                switch (e.Status)
                {

                    case WebExceptionStatus.ProtocolError:
                        if (e.Response != null)
                        {
                            // The status number is cut from the exception message between the
                            // first '(' and the first ')'. For a message such as "The remote
                            // server returned an error: (401) Unauthorized." this gives 401.
                            int statusCode = Convert.ToInt32(e.Message.Substring(e.Message.IndexOf("(") + 1, e.Message.IndexOf(")") - e.Message.IndexOf("(") - 1));
                            if ((statusCode >= 300 && statusCode <= 305) || statusCode == 307)
                            {
                                objSPError.ErrID = ErrorID.E1;
                            }
                            else if (400 <= statusCode && statusCode <= 417)
                            {
                                // Any 4xx drops the cached credential. A 404 still returns true,
                                // as for a reachable server, while other 4xx codes return false so
                                // the caller asks for a login.
                                objNetworkCredential = null;
                                objSPError.ErrID = ErrorID.E3;
                                if (statusCode == 404)
                                    return true;
                                return false;
                            }
                            else if (500 <= statusCode && statusCode <= 505)
                            {
                                objSPError.ErrID = ErrorID.E4;
                            }
                            else
                            {
                                objSPError.ErrID = ErrorID.E1;
                            }
                        }
                        else
                        {
                            objSPError.ErrID = ErrorID.E1;
                        }
                        break;
                    // Network-level failures map to EU1, kept separate from the HTTP-level E1.
                    case WebExceptionStatus.ConnectFailure:
                    case WebExceptionStatus.Timeout:
                    case WebExceptionStatus.NameResolutionFailure:
                        objSPError.ErrID = ErrorID.EU1;
                        break;
                    default:
                        objSPError.ErrID = ErrorID.E1;
                        break;
                }
            }
            catch (Exception ex)
            {
                objSPError.ErrID = ErrorID.E1;
            }
            return true;
        }

        //アップロード試験を行います
        private bool TryUpload(string serverAddress)
        {
            try
            {
                HttpStatusCode tmpStatus;
                HttpWebRequest objHttpWebRequest = (HttpWebRequest)HttpWebRequest.Create(serverAddress);
                objHttpWebRequest.Credentials = CredentialCache.DefaultNetworkCredentials;
                objHttpWebRequest.AllowAutoRedirect = false;
                using (var objHttpWebResponse = (HttpWebResponse)objHttpWebRequest.GetResponse())
                {
                    tmpStatus = objHttpWebResponse.StatusCode;

                    if (tmpStatus == HttpStatusCode.Found)
                    {
                        Uri thisUri;
                        if (!Uri.TryCreate(objHttpWebResponse.Headers.Get("Location"), UriKind.RelativeOrAbsolute, out thisUri))
                        {
                            throw new ArgumentException("TryCreate Uri Failed.");
                        }

                        objHttpWebRequest = (HttpWebRequest)HttpWebRequest.Create(thisUri);
                        objHttpWebRequest.Credentials = CredentialCache.DefaultNetworkCredentials;
                    }
                }

                if (tmpStatus == HttpStatusCode.Found)
                {
                    using (var objHttpWebResponse = (HttpWebResponse)objHttpWebRequest.GetResponse())
                    {
                        tmpStatus = objHttpWebResponse.StatusCode;
                    }
                }

                List<HttpStatusCode> successStatusCodes = new List<HttpStatusCode>()
                {
                    HttpStatusCode.Continue,
                    HttpStatusCode.SwitchingProtocols,
                    HttpStatusCode.OK,
                    HttpStatusCode.Created,
                    HttpStatusCode.Accepted,
                    HttpStatusCode.NonAuthoritativeInformation,
                    HttpStatusCode.NoContent,
                    HttpStatusCode.ResetContent,
                    HttpStatusCode.PartialContent
                };

                if (successStatusCodes.Any(n => n == tmpStatus))
                {
                    objNetworkCredential = CredentialCache.DefaultNetworkCredentials;
                    objSPError.ErrID = ErrorID.S2;
                    return true;
                }
                objSPError.ErrID = ErrorID.E2;
            }
            catch (WebException e)
            {
                switch (e.Status)
                {

                    case WebExceptionStatus.ProtocolError:
                        if (e.Response != null)
                        {
                            int statusCode = Convert.ToInt32(e.Message.Substring(e.Message.IndexOf("(") + 1, e.Message.IndexOf(")") - e.Message.IndexOf("(") - 1));
                            if ((statusCode >= 300 && statusCode <= 305) || statusCode == 307)
                            {
                                objSPError.ErrID = ErrorID.E2;
                            }
                            else if (400 <= statusCode && statusCode <= 417)
                            {
                                objNetworkCredential = null;
                                objSPError.ErrID = ErrorID.E3;
                                if (statusCode == 404)
                                    return true;
                                return false;
                            }
                            else if (500 <= statusCode && statusCode <= 505)
                            {
                                objSPError.ErrID = ErrorID.E4;
                            }
                            else
                            {
                                objSPError.ErrID = ErrorID.E2;
                            }
                        }
                        else
                        {
                            objSPError.ErrID = ErrorID.E2;
                        }
                        break;
                    case WebExceptionStatus.ConnectFailure:
                    case WebExceptionStatus.Timeout:
                    case WebExceptionStatus.NameResolutionFailure:
                        objSPError.ErrID = ErrorID.EU1;
                        break;
                    default:
                        objSPError.ErrID = ErrorID.E2;
                        break;
                }
            }
            catch (Exception ex)
            {
                objSPError.ErrID = ErrorID.E2;
            }
            return true;
        }

        //アップロードモジュール
        private int _Upload(string strServerAddr, string strFilePath, IntPtr hWnd)
        {
            // True only when this call's probe succeeded with the Windows sign-in. A later 4xx
            // from the real upload then sets isNeedCheck, so the next call prompts instead of
            // reusing that sign-in.
            bool isCheck = false;
            try
            {
                // CP-26048
                /*
                 * 1.objNetworkCredentialはnullの場合、
                 * アップロード試験を行い、
                 * 302になったら、htmlで認証画面を表示します。
                 * 2.401エラーが発生の場合、
                 * objNetworkCredentialを再度認証する。
                 * 3.アップロード試験しない場合、下記のwebrequestの直接に
                 * 認証するとエラーが発生しますので、そのエラー情報で
                 * 認証処理を行います。
                 * CP-26084
                 * 4.7 -> 600
                 */

                if (isNeedCheck)
                {
                    // Cleared before prompting so that only a failed prompt re-arms it. On
                    // success, the credential from the ref argument is used for this upload.
                    isNeedCheck = false;
                    bool isUserCancel = false;
                    if (!AuthenticationDlg.GetCredentialsByWininet(ref objNetworkCredential,
                                                              strServerAddr, hWnd, ref isUserCancel))
                    {
                        isNeedCheck = true;
                        if (isUserCancel)
                        {
                            objSPError.ErrID = ErrorID.E7;
                        }
                        else
                        {
                            // isNeedCheck stays set in this branch, so the next call prompts again
                            // even though this fallback is stored.
                            objNetworkCredential = CredentialCache.DefaultNetworkCredentials;
                            objSPError.ErrID = ErrorID.E3;
                        }
                        return -2;
                    }
                }
                else if (objNetworkCredential == null)
                {
                    // TryUpload returns false only for a 4xx other than 404, which is the case
                    // that leads to a login prompt.
                    if (!TryUpload(strServerAddr))
                    {
                        bool isUserCancel = false;
                        if (!AuthenticationDlg.GetCredentialsByWininet(ref objNetworkCredential,
                                                              strServerAddr, hWnd, ref isUserCancel))
                        {
                            if (isUserCancel)
                            {
                                objSPError.ErrID = ErrorID.E7;
                            }
                            else
                            {
                                // Storing the Windows sign-in here means the next call finds a
                                // cached credential and goes straight to the upload, with no probe
                                // or prompt.
                                objNetworkCredential = CredentialCache.DefaultNetworkCredentials;
                                objSPError.ErrID = ErrorID.E3;
                            }
                            return -2;
                        }
                    }
                    else if (objSPError.ErrID == ErrorID.S2)
                    {
                        // The probe succeeded and TryUpload has cached the Windows sign-in, so the
                        // upload goes ahead with it.
                        isCheck = true;
                    }
                    else
                    {
                        // Any other probe outcome (404, a redirect code, 5xx or a network failure)
                        // stops here with the ErrID that TryUpload set.
                        return -1;
                    }
                }
            }
            catch (Exception ex)
            {
                
            }

            // The whole file is loaded into memory and sent below as a single PUT body.
            string fileTitle = System.IO.Path.GetFileName(strFilePath);  //ファイルの名前
            byte[] fileContents = File.ReadAllBytes(strFilePath);  //ファイルの文字列
            if (fileContents == null)
            {
                objSPError.ErrID = ErrorID.E2;
                return -1;
            }

            string destinationURL = null;

            // For a path like C:\docs\a.xlsx the name a.xlsx is appended, giving <server>/a.xlsx
            // as the target URL.
            if (!String.IsNullOrEmpty(fileTitle))
            {
                //添付ファイルが一つのみの場合
                destinationURL = strServerAddr + "/" + fileTitle;
            }
            else
            {
                //もし添付ファイルが複数ある場合は、このパターンになる
                destinationURL = strServerAddr;
            }

            //添付ファイルがアップ出来る場合、IEなどのウィンドウを強制的前面表示
            try
            {
                // Adds the modal dialog frame to the caller's window and has Windows redraw that
                // frame without moving, resizing or reordering the window.
                int style = GetWindowLong(hWnd, GWL_EXSTYLE);
                SetWindowLong(hWnd, GWL_EXSTYLE, style | WS_EX_DLGMODALFRAME);
                SetWindowPos(hWnd, IntPtr.Zero, 0, 0, 0, 0,
                        SWP_NOZORDER | SWP_NOSIZE | SWP_NOMOVE | SWP_FRAMECHANGED);

                HttpWebRequest objHttpWebRequest = (HttpWebRequest)HttpWebRequest.Create(destinationURL);
                // Uses whatever credential the steps above left cached.
                objHttpWebRequest.Credentials = objNetworkCredential; //認証情報の取得
                string statusDescription = string.Empty;

                // 添付ファイルが存在してる場合は、アップロードする。
                if (!string.IsNullOrEmpty(fileTitle))
                {
                    objHttpWebRequest.Method = "PUT";
                    // ContentLength must be set before GetRequestStream. The stream is closed
                    // before GetResponse so the body is complete when the response is awaited.
                    objHttpWebRequest.ContentType = "";
                    objHttpWebRequest.ContentLength = fileContents.Length;
                    using (Stream objStream = objHttpWebRequest.GetRequestStream())
                    {
                        objStream.Write(fileContents, 0, fileContents.Length);
                    }
                }

                //BOD送付
                using (HttpWebResponse objHttpWebResponse =
                    (HttpWebResponse)objHttpWebRequest.GetResponse())
                {
                    statusDescription = objHttpWebResponse.StatusDescription;
                }
                // Success is judged by the reason phrase in any case, not the numeric code, so a
                // server that sends other text for 200 or 201 is reported as E2.
                if (string.Equals(statusDescription, "CREATED", StringComparison.OrdinalIgnoreCase) || string.Equals(statusDescription, "OK", StringComparison.OrdinalIgnoreCase))
                {
                    objSPError.ErrID = ErrorID.S2;
                    return 0;
                }
                else
                {
                    objSPError.ErrID = ErrorID.E2;
                    return -1;
                }
            }
            catch (WebException e)
            {
                switch (e.Status)
                {

                    case WebExceptionStatus.ProtocolError:
                        if (e.Response != null)
                        {
                            int statusCode = Convert.ToInt32(e.Message.Substring(e.Message.IndexOf("(") + 1, e.Message.IndexOf(")") - e.Message.IndexOf("(") - 1));
                            // A thrown 1xx, or a 2xx other than 200 and 201, also counts as an
                            // upload failure.
                            if (statusCode == 100 || statusCode == 101 || (statusCode >= 202 && statusCode <= 206)
                                || (statusCode >= 300 && statusCode <= 305) || statusCode == 307)
                            {
                                objSPError.ErrID = ErrorID.E2;
                            }
                            else if (400 <= statusCode && statusCode <= 417)
                            {
                                // 413 maps to file-too-large (E5) and 414 to path-too-long (E6).
                                // Every other 4xx is treated as an authentication failure.
                                if (statusCode == 413)
                                {
                                    objSPError.ErrID = ErrorID.E5;
                                }
                                else if (statusCode == 414)
                                {
                                    objSPError.ErrID = ErrorID.E6;
                                }
                                else
                                {
                                    objSPError.ErrID = ErrorID.E3;
                                    // A 4xx forces a credential prompt on the next call only when
                                    // this call relied on the probed Windows sign-in. A credential
                                    // from an earlier prompt that fails here is not re-checked
                                    // this way.
                                    if (isCheck)
                                    {
                                        isNeedCheck = true;
                                    }
                                }
                            }
                            else if (500 <= statusCode && statusCode <= 505)
                            {
                                objSPError.ErrID = ErrorID.E4;
                            }
                            else
                            {
                                objSPError.ErrID = ErrorID.E2;
                            }
                        }
                        else
                        {
                            objSPError.ErrID = ErrorID.E2;
                        }
                        break;
                    case WebExceptionStatus.ConnectFailure:
                    case WebExceptionStatus.Timeout:
                    case WebExceptionStatus.NameResolutionFailure:
                        objSPError.ErrID = ErrorID.EU1;
                        break;
                    default:
                        objSPError.ErrID = ErrorID.E2;
                        break;
                }
            }
            catch (Exception ex)
            {
                objSPError.ErrID = ErrorID.E2;
            }
            // Every catch branch reaches this line, so any exception during the send returns -1
            // with the ErrID set above.
            return -1;
        }

        /// <summary>
        /// Removes each file in the shared Documents folder whose name starts with temp_, which
        /// includes the compare copies UploadFile downloads. Matching is by that prefix alone; all
        /// other files stay.
        /// </summary>
        public void DeleteTempFiles()
        {
            DirectoryInfo dir = new DirectoryInfo(destinationDirectory);
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo item in files)
            {
                if(item.Name.StartsWith("temp_"))
                {
                    item.Delete();
                }
            }
        }

        /// <summary>
        /// Uploads without overwriting a different file of the same name. If &lt;server&gt;/name
        /// exists, it is downloaded and hashed against the local file, and an identical copy counts
        /// as success without sending. Otherwise numbered names are tried until one is free to
        /// upload to or one already holds matching content. It uses the cached credential as it
        /// stands.
        /// </summary>
        private int UploadFile(string strServerAddr, string strFilePath)
        {
            HttpWebRequest objHttpWebRequest = null;
            byte[] fileContents = File.ReadAllBytes(strFilePath);

            string fileTitle = System.IO.Path.GetFileName(strFilePath);  //ファイルの名前
            string destinationURL = string.Empty;
            if (!string.IsNullOrEmpty(fileTitle))
            {
                //添付ファイルが一つのみの場合
                destinationURL = strServerAddr + "/" + fileTitle;
            }
            else
            {
                //もし添付ファイルが複数ある場合は、このパターンになる
                destinationURL = strServerAddr;
            }

            if (fileContents == null)
            {
                objSPError.ErrID = ErrorID.E2;
                return -1;
            }

            if (!String.IsNullOrEmpty(fileTitle))
            {
                if (FileExists(destinationURL))
                {
                    // The server copy is saved as temp_<name> in the shared folder so CompareFile
                    // can hash both. A failed download ends with -1 and leaves ErrID as it was.
                    string tempFileTitle = destinationDirectory + "temp_" + fileTitle;
                    if (!DownloadFile(destinationURL, tempFileTitle, objNetworkCredential))
                        return -1;
                    if (CompareFile(strFilePath, tempFileTitle))
                    {
                        objSPError.ErrID = ErrorID.S2;
                        return 0;
                    }
                    // Example: for report.xlsx the candidates are report_1.xlsx, report_2.xlsx and
                    // so on up to report_9998.xlsx. Each existing one is downloaded as
                    // temp_report_N.xlsx and compared. If all of them exist with other content,
                    // the loop ends and the PUT goes to the original name.
                    for (int i = 1; i < 9999; i++)
                    {
                        // 出力するファイルのパス
                        string tmpFileTitle = System.IO.Path.GetFileNameWithoutExtension(fileTitle) + "_" + i.ToString() +
                                              System.IO.Path.GetExtension(fileTitle);
                        string dest = System.IO.Path.Combine(destinationDirectory, "temp_" + tmpFileTitle);
                        if (!FileExists(strServerAddr + "/" + tmpFileTitle))
                        {
                            // The body is reread from a temp copy of the local file, and the
                            // target URL switches to the first free numbered name.
                            File.Copy(strFilePath, dest, true);
                            fileContents = File.ReadAllBytes(dest);
                            destinationURL = strServerAddr + "/" + tmpFileTitle;
                            break;
                        }
                        else
                        {
                            if (!DownloadFile(strServerAddr + "/" + tmpFileTitle, dest, objNetworkCredential))
                                return -1;
                            if (CompareFile(strFilePath, dest))
                            {
                                objSPError.ErrID = ErrorID.S2;
                                return 0;
                            }
                        }
                    }
                }
                // The PUT carries the cached credential and an empty content type, as in _Upload.
                objHttpWebRequest = (HttpWebRequest)HttpWebRequest.Create(destinationURL);
                objHttpWebRequest.Credentials = objNetworkCredential;
                objHttpWebRequest.Method = "PUT";
                objHttpWebRequest.ContentType = "";
                objHttpWebRequest.ContentLength = fileContents.Length;
                using (Stream objStream = objHttpWebRequest.GetRequestStream())
                {
                    objStream.Write(fileContents, 0, fileContents.Length);
                }
            }

            string statusDescription = string.Empty;
            //BOD送付
            using (HttpWebResponse objHttpWebResponse =
                (HttpWebResponse)objHttpWebRequest.GetResponse())
            {
                statusDescription = objHttpWebResponse.StatusDescription;
            }
            // Same reason-phrase test as _Upload. The send here is not wrapped in a try, so a
            // WebException from a 4xx or 5xx reaches the caller instead of setting ErrID.
            if (string.Equals(statusDescription, "CREATED", StringComparison.OrdinalIgnoreCase) || string.Equals(statusDescription, "OK", StringComparison.OrdinalIgnoreCase))
            {
                objSPError.ErrID = ErrorID.S2;
                return 0;
            }
            else
            {
                objSPError.ErrID = ErrorID.E2;
                return -1;
            }

        }

        #region
        //ダウンロード
        private bool DownloadFile(string serverfilePath, string destinationPath, NetworkCredential objNetworkCredential)
        {
            try
            {
                using (WebClient webClient = new WebClient())
                {
                    webClient.Credentials = objNetworkCredential;
                    webClient.DownloadFile(serverfilePath, destinationPath);
                    return true;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        //比較
        private bool CompareFile(string uploadFileName, string destinationPath)
        {
            try
            {
                // Both files are hashed with the same default algorithm; the local file is only read,
                // so a read-only or open one still compares; a missing file gives false, meaning different.
                System.Security.Cryptography.HashAlgorithm hash = System.Security.Cryptography.HashAlgorithm.Create();
                FileStream fileStream1 = new FileStream(uploadFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                byte[] byteHash1 = hash.ComputeHash(fileStream1);
                fileStream1.Close();

                // With only FileMode given, the stream asks for read/write access and allows
                // others only to read. If another process has the copy open for writing, this
                // throws and the compare reports false.
                FileStream fileStream2 = new FileStream(destinationPath, FileMode.Open);
                byte[] byteHash2 = hash.ComputeHash(fileStream2);
                fileStream2.Close();

                // The hashes are compared as hex strings, so equal content gives equal strings.
                if (BitConverter.ToString(byteHash1) == BitConverter.ToString(byteHash2))
                    return true;
                else
                    return false;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        //存在判定
        private bool FileExists(string _ServerAddr)
        {
            try
            {
                HttpWebRequest _objHttpWebRequest = (HttpWebRequest)HttpWebRequest.Create(_ServerAddr);
                _objHttpWebRequest.Credentials = objNetworkCredential; //認証情報の取得
                //HTTPの状態を取得
                using (HttpWebResponse _objHttpWebResponse =
                (HttpWebResponse)_objHttpWebRequest.GetResponse())
                {
                    if (_objHttpWebResponse.StatusDescription == "OK")
                        return true;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Returns true when the server answers the authenticated request with a listed success
        /// code, or when the first probe has just succeeded. Without a cached credential it probes
        /// with the Windows sign-in. On a 4xx it prompts, and a successful prompt carries on into
        /// the request below.
        /// </summary>
        private bool _ConnectTest(string strServerAddr, IntPtr hWnd)
        {
            try
            {
                if (objNetworkCredential == null)
                {
                    if (!TryConnectServer(strServerAddr))
                    {
                        bool isUserCancel = false;
                        if (!AuthenticationDlg.GetCredentialsByWininet(ref objNetworkCredential,
                                               strServerAddr, hWnd, ref isUserCancel))
                        {
                            if (isUserCancel)
                            {
                                objSPError.ErrID = ErrorID.E7;
                            }
                            else
                            {
                                objSPError.ErrID = ErrorID.E3;
                                // Unlike _Upload, a failed prompt here leaves no credential
                                // cached, so the next call probes again.
                                objNetworkCredential = null;
                            }
                            return false;
                        }
                    }
                    else if (objSPError.ErrID == ErrorID.S1)
                    {
                        // The probe succeeded and TryConnectServer has already cached the Windows
                        // sign-in, so no second request is sent.
                        return true;
                    }
                    else
                    {
                        // A 404, redirect codes, 5xx and network failures from the probe end here
                        // with the ErrID that TryConnectServer set.
                        return false;
                    }
                }

                // Reached with a cached credential, either from an earlier call or from the prompt
                // just above.
                SetForegroundWindow(hWnd);

                HttpStatusCode tmpStatus;
                HttpWebRequest objHttpWebRequest = (HttpWebRequest)HttpWebRequest.Create(strServerAddr);
                objHttpWebRequest.Credentials = objNetworkCredential;  //認証情報の取得
                objHttpWebRequest.AllowAutoRedirect = false;
                using (var objHttpWebResponse = (HttpWebResponse)objHttpWebRequest.GetResponse())
                {
                    tmpStatus = objHttpWebResponse.StatusCode;

                    if (tmpStatus == HttpStatusCode.Found)
                    {
                        Uri thisUri;
                        if (!Uri.TryCreate(objHttpWebResponse.Headers.Get("Location"), UriKind.RelativeOrAbsolute, out thisUri))
                        {
                            throw new ArgumentException("TryCreate Uri Failed.");
                        }

                        objHttpWebRequest = (HttpWebRequest)HttpWebRequest.Create(thisUri);
                        objHttpWebRequest.Credentials = objNetworkCredential;  //認証情報の取得
                    }
                }

                if (tmpStatus == HttpStatusCode.Found)
                {
                    using (var objHttpWebResponse = (HttpWebResponse)objHttpWebRequest.GetResponse())
                    {
                        tmpStatus = objHttpWebResponse.StatusCode;
                    }
                }

                List<HttpStatusCode> successStatusCodes = new List<HttpStatusCode>() 
                {
                    HttpStatusCode.Continue,
                    HttpStatusCode.SwitchingProtocols,
                    HttpStatusCode.OK,
                    HttpStatusCode.Created,
                    HttpStatusCode.Accepted,
                    HttpStatusCode.NonAuthoritativeInformation,
                    HttpStatusCode.NoContent,
                    HttpStatusCode.ResetContent,
                    HttpStatusCode.PartialContent
                };

                if (successStatusCodes.Any(n => n == tmpStatus))
                {
                    objSPError.ErrID = ErrorID.S1;
                    return true;
                }
                else
                {
                    objSPError.ErrID = ErrorID.E1;
                    return false;
                }
            }
            catch (WebException e)
            {
                switch (e.Status)
                {

                    case WebExceptionStatus.ProtocolError:
                        if (e.Response != null)
                        {
                            int statusCode = Convert.ToInt32(e.Message.Substring(e.Message.IndexOf("(") + 1, e.Message.IndexOf(")") - e.Message.IndexOf("(") - 1));
                            if ((statusCode >= 300 && statusCode <= 305) || statusCode == 307)
                            {
                                objSPError.ErrID = ErrorID.E1;
                            }
                            else if (400 <= statusCode && statusCode <= 417)
                            {
                                // A 4xx here discards the cached credential, so the next call
                                // starts again with the probe. No prompt is shown in this call.
                                objSPError.ErrID = ErrorID.E3;
                                objNetworkCredential = null;
                            }
                            else if (500 <= statusCode && statusCode <= 505)
                            {
                                objSPError.ErrID = ErrorID.E4;
                            }
                            else
                            {
                                objSPError.ErrID = ErrorID.E1;
                            }
                        }
                        else
                        {
                            objSPError.ErrID = ErrorID.E1;
                        }
                        break;
                    case WebExceptionStatus.ConnectFailure:
                    case WebExceptionStatus.Timeout:
                    case WebExceptionStatus.NameResolutionFailure:
                        objSPError.ErrID = ErrorID.EU1;
                        break;
                    default:
                        objSPError.ErrID = ErrorID.E1;
                        break;
                }
            }
            catch (Exception ex)
            {
                objSPError.ErrID = ErrorID.E1;
            }
            // Every catch path falls through to false.
            return false;
        }

        private string clearServerPath(string path)
        {
            string retStr = path;
            try 
            {
                HttpWebRequest objHttpWebRequest = (HttpWebRequest)HttpWebRequest.Create(path);
                string[] segments = objHttpWebRequest.Address.Segments;
                if (segments[segments.Length - 1].Contains(".aspx"))
                {
                    retStr = objHttpWebRequest.Address.Scheme + "://" + objHttpWebRequest.Host;
                    for (int i = 0; i < segments.Length-2; i++)
                    {
                        retStr = retStr + segments[i];
                    }
                }
            }
            catch
            {
            }

            return retStr;
        }

        public int ConnectTest(string site, IntPtr hWnd)
        {
            site = HttpUtility.UrlDecode(site, Encoding.UTF8);

            string startPage = "/_layouts/15/start.aspx#";
            if (site.Contains(startPage))
            {
                site = site.Replace(startPage, "");
            }

            if (!_ConnectTest(site, hWnd))
            {
                return -2;
            }

            return 1;
        }
        /// <summary>
        /// Strips the start.aspx# marker, decodes the address and trims a trailing .aspx page
        /// through clearServerPath before uploading. A missing or empty file path ends with E2 and
        /// -1 before any network call.
        /// </summary>
        public int Upload(string strServerAddr, string strFilePath, IntPtr hWnd)
        {
            string startPage = "/_layouts/15/start.aspx#";
            if (strServerAddr.Contains(startPage))
            {
                strServerAddr = strServerAddr.Replace(startPage, "");
            }

            strServerAddr = HttpUtility.UrlDecode(strServerAddr, Encoding.UTF8);
            string tmpServerAddr = clearServerPath(strServerAddr);
            if (string.IsNullOrEmpty(strFilePath) || !File.Exists(strFilePath))
            {
                objSPError.ErrID = ErrorID.E2;
                return -1;
            }

            return _Upload(tmpServerAddr, strFilePath, hWnd);
        }

        /// <summary>
        /// Reflects the last step on this instance that set ErrID.
        /// </summary>
        public ErrorID GetErrorID()
        {
            return objSPError.ErrID;
        }

        public string GetErrorMessage()
        {
            return objSPError.GetErrorMessage();
        }
    }

    /// <summary>
    /// A single count shared by the whole process, starting at 0.
    /// </summary>
    public static class DlgCounter
    {
        public static int displayedWindowCount = 0;
    }
}
