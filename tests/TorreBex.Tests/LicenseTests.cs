/*
 * Checks LicenseValidatorService both against the test server and against a loopback port where
 * nothing listens. The constructor's Reset puts GARVORO_SERVER_URL back to the server, undoing
 * what the second test changes.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using TorreBex.Services;
using Xunit;

namespace TorreBex.Tests
{
    [Collection("TorreBex")]
    public class LicenseTests
    {
        public LicenseTests(TestEnvironment env)
        {
            env.Reset();
        }

        [Fact]
        public async Task LicenceCheckReturnsThePortalsVerdict()
        {
            // The test server rejects this key, and its Vietnamese "not accepted" text comes back
            // in Error.
            var result = await new LicenseValidatorService().ValidateAsync("GARVORO-0000-0000");

            Assert.False(result.Valid);
            Assert.Contains("không chấp nhận", result.Error);
        }

        [Fact]
        public async Task LicenceCheckWithoutAServerFailsWithTheConnectionError()
        {
            // Binding to port 0 lets the OS pick a free port. Stopping the listener right away
            // leaves nothing listening there, so the connection is refused.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var closedPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Environment.SetEnvironmentVariable("GARVORO_SERVER_URL", "http://127.0.0.1:" + closedPort);

            var result = await new LicenseValidatorService().ValidateAsync("GARVORO-0000-0000");

            Assert.False(result.Valid);
            // A connection failure is reported as invalid, with a Vietnamese "connection error: "
            // prefix followed by the exception text.
            Assert.StartsWith("Lỗi kết nối: ", result.Error);
        }
    }
}
