/*
 * Runs TransferPermitChecker against a TransferPermitServer on a free loopback port that accepts
 * only the code "secret" and permits "JP" and "US". Each test gets a new instance, with its own
 * server and checker, and Dispose closes the listener. Get blocks on GetAsync and returns the body
 * and status pair.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Brooklyn;
using Stubs;
using Xunit;

namespace Tests
{
    public class TransferPermitCheckerTests : IDisposable
    {
        private readonly int port = Ports.Free();
        private readonly TransferPermitServer server;
        private readonly TransferPermitChecker checker = new TransferPermitChecker();

        public TransferPermitCheckerTests()
        {
            server = new TransferPermitServer(port, "secret", new[] { "JP", "US" });
        }

        public void Dispose()
        {
            server.Dispose();
        }

        private (string, HttpStatusCode) Get(string country, string code, int toPort)
        {
            return checker.GetAsync(country, $"http://127.0.0.1:{toPort}/api/ActCheckTransfer", code).Result;
        }

        [Fact]
        public void PermittedCountryInLowerCaseIsTrue()
        {
            // The server compares locales case-sensitively, so "jp" giving "true" holds only if
            // the checker sends the locale in upper case.
            Assert.Equal(("true", HttpStatusCode.OK), Get("jp", "secret", port));
            Assert.Equal(("false", HttpStatusCode.OK), Get("FR", "secret", port));
        }

        [Fact]
        public void WrongCodeGivesNullAndUnauthorized()
        {
            // The server answers 401 with an empty body, yet the checker must give a null body.
            Assert.Equal((null, HttpStatusCode.Unauthorized), Get("JP", "wrong", port));
        }

        [Fact]
        public void FailuresGiveEmptyBodyAndInternalServerError()
        {
            List<string> log = new List<string>();
            checker.LoggerInjector(log.Add);
            // A second free port has nothing listening, so the request fails outright. The checker
            // must log a line starting with "Exception : " and return an empty body with status
            // 500. A null country must give the same result, not the server's 400.
            Assert.Equal((string.Empty, HttpStatusCode.InternalServerError), Get("JP", "secret", Ports.Free()));
            Assert.Contains(log, line => line.StartsWith("Exception : "));
            Assert.Equal((string.Empty, HttpStatusCode.InternalServerError), Get(null, "secret", port));
        }
    }
}
