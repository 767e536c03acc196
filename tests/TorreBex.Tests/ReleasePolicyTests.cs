/*
 * Tests the rules a release must pass before it is trusted. These cover parsing and verifying a
 * version.json envelope, which store URLs count as trusted, and what makes a version string
 * canonical. They also cover building channel URLs and how GARVORO_SERVER_URL rebases every URL.
 * Legacy manifests come from PublishRelease, so their URLs point at the test server. Envelopes
 * built by hand exercise the signature path.
 */
using System;
using System.IO;
using TorreBex.Services;
using Xunit;

namespace TorreBex.Tests
{
    [Collection("TorreBex")]
    public class ReleasePolicyTests
    {
        // A self-signed RSA-2048 certificate that is not a GARVORO publisher, and its
        // PKCS#1 SHA-256 signature over SignedPayload.
        private const string UntrustedCertificate = "MIIDDzCCAfegAwIBAgIUYx070oUT+QIICPVJ6TI/cYPyKlYwDQYJKoZIhvcNAQELBQAwFjEUMBIGA1UEAwwLTm90IEdBUlZPUk8wIBcNMjYxMjEwMTMxMjQzWhgPMjEyNjExMTYxMzEyNDNaMBYxFDASBgNVBAMMC05vdCBHQVJWT1JPMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEApU/gFNnxNCXweXhumBiXNJbD+znUDvY65NST1faO4G0fOe6D1l6CRLro1bMssAwwI99vxVbYjOf6StP2i+Jkm/JeJrinvTkJY35cc6ss6V8NSCZ/nC2ONGvHvUQR6aAugUVJZEHm/FDu4ufRGywz/6NJfvKi2E1TXgoQZ06ErylMo4vZq+wqrAjWtTISnA7xexum0iu5F+5VfimGiGfkm+zi8lbJB9qfHMfKsz7oni8QqbegTvGpVdFnYSiee2ofyQr1UYSwVLNhzX427aq2+39ZJ0WiLUREnnutKlRdmqsGgGvo83WDOv7aDrHb8TkoGZzFsIpcmzuZIdB7RRfD3QIDAQABo1MwUTAdBgNVHQ4EFgQUSjoStL0LV5e57Cj/HBJLF4L8QyAwHwYDVR0jBBgwFoAUSjoStL0LV5e57Cj/HBJLF4L8QyAwDwYDVR0TAQH/BAUwAwEB/zANBgkqhkiG9w0BAQsFAAOCAQEAlkx1xw0v3OXRe/qiVcIwaRAq0PR/X0zaFkCGSfuN1mR0+XosUr972wOs9aGLgRSdmW7qHTLDGP8TpWfcCbRtSieuB2HP/VmuVDPp7iFO0reV5BS0Htr4jBbFKWB6E0o4Ysw/tGogbblpTXAL/KdWEnn0sybOqkSAChT10u48ssN5Egr6/+0i28yC/Lj/fKsCcfZMx1Ta1dhiVd8rLc45IXDT6h+apZkBV/sxlxYjBRldNkUCYCRO8kT5W+2Unp1jZZwlg09ZK97KdnkaH3jOht546GvwxskP5ODahycEyblRZuVb3JWlclRUfdGaP8Xr9gLroI1Fhhi6aZCXx6GLgA==";
        private const string Signature = "dlnmYxSQO0+QPxxQbaoda8nf1qFu6CFdWQxW+6JOhUqiVlQ01hHuYvSNuIVXhuAT1mUtX3MsLayEt152locIpYwHQswxLZOCqRN5Q7ulrQowmqg1O8W2ERyKJ9e2btVSy5NdOWXHN3oJcg3q0tAtt6wbXmvYh3Z+zpa6WY7pt7rlYk5/4a9+GrswrZmo2twMpw/XUxp5L2nhw/AY1rG1V7+XfxWqbPafSDxb6FKzbaZwiT/iPkM7y4LIikA8YFu6S6eLiebWvbL0zLo+4lFawvE4yOzyFtw07v/WTNKdOuIWbAYU5UT4WJu3cL6fCtmFBibgactB8+yXXOFafiH1cg==";
        private const string SignedPayload = "R0FSVk9STy1SRUxFQVNFLVBBWUxPQUQtVjEK";

        private readonly TestEnvironment _env;

        public ReleasePolicyTests(TestEnvironment env)
        {
            _env = env;
            env.Reset();
        }

        [Fact]
        public void LegacyManifestIsAcceptedOnlyWithTheStoresUrls()
        {
            // PublishRelease returns the plain manifest it wrote: version, URLs, hashes and
            // changelogs, with no signature fields.
            var manifest = _env.PublishRelease("latest", "1.2.3.4", new[] { "2024" });

            var envelope = PayloadReleaseEnvelopePolicy.ParseAndVerifyOrThrow(manifest);
            Assert.Equal("1.2.3.4", envelope.Version);
            // A manifest without signature fields is accepted only as a legacy envelope, which
            // this flag marks.
            Assert.True(envelope.IsLegacyDebugEnvelope);
            // A leading U+FEFF byte-order mark is tolerated, as files saved with one would carry
            // it.
            Assert.Equal("1.2.3.4", PayloadReleaseEnvelopePolicy.ParseAndVerifyOrThrow("\uFEFF" + manifest).Version);

            // Moving payload_url off the store makes the same legacy manifest fail. Legacy
            // acceptance therefore hinges on the URLs being the store's own.
            var elsewhere = manifest.Replace(
                _env.Server.BaseUrl + "/garvoro-releases/latest/GarvoRo_Payload.zip",
                "https://downloads.example/GarvoRo_Payload.zip");
            Assert.Throws<InvalidDataException>(() => PayloadReleaseEnvelopePolicy.ParseAndVerifyOrThrow(elsewhere));
        }

        [Fact]
        public void TrustedUrlsAreLatestAndCanonicalStagingVersionsOnly()
        {
            var store = _env.Server.BaseUrl + "/garvoro-releases/";
            // Trusted payloads are latest/ or staging/v followed by a four-part version. "v1.2"
            // has only two parts and is refused.
            Assert.True(PayloadReleasePolicy.IsTrustedPayloadUrl(store + "latest/GarvoRo_Payload.zip"));
            Assert.True(PayloadReleasePolicy.IsTrustedInstallerUrl(store + "staging/v1.2.3.4/TorreBex.exe"));
            Assert.False(PayloadReleasePolicy.IsTrustedPayloadUrl(store + "staging/v1.2/GarvoRo_Payload.zip"));
            // The ".." segment is refused even though the URL starts with a valid staging prefix.
            Assert.False(PayloadReleasePolicy.IsTrustedPayloadUrl(store + "staging/v1.2.3.4/../x/GarvoRo_Payload.zip"));
            // The installer check also looks at the file name, so a payload URL does not pass as
            // an installer URL.
            Assert.False(PayloadReleasePolicy.IsTrustedInstallerUrl(store + "latest/GarvoRo_Payload.zip"));
        }

        [Fact]
        public void EnvelopeSignedByAnUntrustedCertificateIsRefused()
        {
            // A complete schema-1 envelope with every signature field set. Verification fails
            // because the signer's certificate is not one the policy trusts.
            var envelope = "{\"envelope_schema_version\":1,\"signature_algorithm\":\"RSA-SHA256-PKCS1\"," +
                "\"signed_payload_base64\":\"" + SignedPayload + "\",\"signature_base64\":\"" + Signature + "\"," +
                "\"signer_certificate_base64\":\"" + UntrustedCertificate + "\"}";

            var error = Assert.Throws<InvalidDataException>(() => PayloadReleaseEnvelopePolicy.ParseAndVerifyOrThrow(envelope));
            Assert.Contains("trusted GARVORO publisher", error.Message);
        }

        [Fact]
        public void CanonicalVersionIsFourPartsWrittenAsVersionWritesThem()
        {
            Assert.True(InstallerPayloadArchive.IsCanonicalVersion("1.2.3.4"));
            Assert.False(InstallerPayloadArchive.IsCanonicalVersion("1.2.3"));
            Assert.False(InstallerPayloadArchive.IsCanonicalVersion("01.2.3.4"));
            Assert.False(InstallerPayloadArchive.IsCanonicalVersion("v1.2.3.4"));
            Assert.False(InstallerPayloadArchive.IsCanonicalVersion(null));
        }

        [Fact]
        public void ChannelUrlsRefuseANonCanonicalVersion()
        {
            Assert.Throws<InvalidDataException>(() => UpdateChannelService.PayloadUrlFor(UpdateChannel.Beta, "1.2"));
            Assert.Throws<InvalidDataException>(() => UpdateChannelService.InstallerUrlFor(UpdateChannel.Stable, "1.2.3.4 "));
        }

        [Fact]
        public void ServerSettingRebasesEveryUrlAndUnsetLeavesThemAsNamed()
        {
            Assert.Equal(_env.Server.BaseUrl + "/garvoro-releases/staging/version.json",
                UpdateChannelService.ManifestUrlFor(UpdateChannel.Beta));
            Assert.Equal(_env.Server.BaseUrl, LicenseValidatorService.PortalBaseUrl);

            // Clearing the variable restores the built-in store and portal addresses. The next
            // test's Reset sets it again.
            Environment.SetEnvironmentVariable("GARVORO_SERVER_URL", null);
            Assert.Equal("https://storage.googleapis.com/garvoro-releases/latest/version.json",
                UpdateChannelService.ManifestUrlFor(UpdateChannel.Stable));
            Assert.Equal("https://portal.example", LicenseValidatorService.PortalBaseUrl);
            Assert.True(PayloadReleasePolicy.IsTrustedPayloadUrl(
                "https://storage.googleapis.com/garvoro-releases/latest/GarvoRo_Payload.zip"));
        }
    }
}
