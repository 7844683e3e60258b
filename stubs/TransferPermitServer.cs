using System.Linq;
using System.Net;

namespace Stubs
{
    /// <summary>
    /// 横断使用許可 API のスタンドイン (check-transfer.example はここにない)。
    /// Stand-in for the transfer-permit web API: GET ?code=CODE&amp;Locale=XX on any path answers 401 for
    /// a missing or other code, 400 for a missing Locale, else 200 with "true" when the Locale is one
    /// of the permitted countries and "false" when it is not.
    /// </summary>
    public class TransferPermitServer : StubServer
    {
        private readonly string code;
        private readonly string[] countries;

        public TransferPermitServer(int port, string code, string[] countries) : base(port)
        {
            this.code = code;
            this.countries = countries;
        }

        protected override void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string locale = request.QueryString["Locale"];
            if (request.QueryString["code"] != code)
            {
                Reply(response, 401, "Unauthorized", "");
            }
            else if (string.IsNullOrEmpty(locale))
            {
                Reply(response, 400, "Bad Request", "");
            }
            else
            {
                Reply(response, 200, "OK", countries.Contains(locale) ? "true" : "false");
            }
        }
    }
}
