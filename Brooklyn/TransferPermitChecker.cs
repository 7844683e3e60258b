/*
 * Queries an HTTP endpoint for a transfer permit by country code and returns the response body
 * with its HTTP status. The constructor sets up one HttpClient shared by all instances, and
 * GetAsync builds the query URL, switching to the staging URL and code when UseTestServer is set.
 * Exceptions are caught and reported through the returned status, and diagnostics go to an
 * optional injected logger.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Brooklyn
{
    public class TransferPermitChecker : IDisposable
    {
        #region logger injection
        /// <summary>
        /// Null until LoggerInjector is called, so Log does nothing until then.
        /// </summary>
        private Action<string> _logger;
        public void LoggerInjector(Action<string> logger) => _logger = logger;
        private void Log(string logMessage) => _logger?.Invoke(logMessage);
        #endregion

        /// <summary>
        /// Static and created only once, so the proxy given to the first instance is used by every
        /// later instance.
        /// </summary>
        private static HttpClient httpClient;
        private const string POC_SERVER_URL_TEST = "https://dev-check-transfer.example/api/StagingCheckTransfer";
        private const string POC_CODE_TEST = "YOUR_TEST_API_CODE";
        
        private const string POC_SERVER_URL = "https://check-transfer.example/api/ActCheckTransfer";
        private const string POC_CODE = "YOUR_API_CODE";

        public TransferPermitChecker(IWebProxy proxy = null)
        {
            this.UseTestServer = false;

            // With no proxy given, the system proxy is used with the current user's default
            // network credentials.
            if (proxy == null)
            {
                proxy = WebRequest.GetSystemWebProxy();
                proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
            }

            httpClient = httpClient ?? new HttpClient(new HttpClientHandler()
            {
                AllowAutoRedirect = false,
                Proxy = proxy,
                UseProxy = true
            });
        }

        public bool UseTestServer { get; set; }

        /// <summary>
        /// 横断使用許可を取得する
        /// </summary>
        /// <param name="iso3166_1_alpha2_code">ISO3166-1 ALPHA-2で使用される国内コード2桁 最大60桁</param>
        /// <param name="server_url">照会先サーバURL</param>
        /// <param name="code">API認証用コード</param>
        /// <returns>使用許可 (Value1) , レスポンスコード (Value2)</returns>
        public async Task<(string,HttpStatusCode)> GetAsync(string iso3166_1_alpha2_code
            , string server_url = POC_SERVER_URL
            , string code = POC_CODE
            , int retryCount = 3)
        {
            // When set, this replaces any server_url and code passed by the caller.
            if (UseTestServer)
            {
                server_url = POC_SERVER_URL_TEST;
                code = POC_CODE_TEST;
            }

            HttpStatusCode status = HttpStatusCode.OK;
            
            try
            {
                // The locale is upper-cased, so "jp" is sent as Locale=JP.
                var baseUrl = server_url + $"?code={code}&Locale={iso3166_1_alpha2_code.ToUpper()}";
                var response = await httpClient.GetAsync(baseUrl).ConfigureAwait(false);
                this.Log($"Response from {server_url} [{response}]");
                // A non-success status returns null as the body, while other failures below return
                // an empty string.
                if (!response.IsSuccessStatusCode)
                {
                    System.Diagnostics.Trace.WriteLine("response has failed : " + response.ToString());
                    return (null, response.StatusCode);
                }

                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // A success status other than 200, such as 204, falls through and returns an empty
                // string with that status.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    return (content, response.StatusCode);
                }
                else
                {
                    status = response.StatusCode;
                }
            }
            catch (WebException ex)
            {
                this.Log($"WebException : " + ex.ToString());
                status = (ex.Response as HttpWebResponse).StatusCode;
            }

            catch (Exception ex)
            {
                this.Log($"Exception : " + ex.ToString());
                // Any exception other than WebException is reported as 500.
                status = HttpStatusCode.InternalServerError;
            }

            return (string.Empty, status);
        }

        public void Dispose()
        {

        }
    }
}
