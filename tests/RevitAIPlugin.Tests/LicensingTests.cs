/*
 * Tests the licence checks in three parts. The first is parsing a signed envelope and refusing a
 * wrong format or a signature that does not verify. The second is validating payload claims
 * against the installation id, fingerprint and Revit version, where the first broken rule sets the
 * reason. The third is the HTTP client, run against a local server that always refuses, which must
 * report the refusal as data rather than throw.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LicenceServer;
using Newtonsoft.Json;
using RevitAIPlugin.Shared.Licensing;
using Xunit;

namespace RevitAIPlugin.Tests
{
    public class LicensingTests
    {
        /// <summary>
        /// Produces unpadded base64url: standard Base64 with '=' trimmed and '+' and '/' mapped to
        /// '-' and '_'. For example, "{}" encodes to "e30=" and comes out as "e30".
        /// </summary>
        private static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        [Fact]
        public void EnvelopeWithWrongFormatOrUnverifiableSignatureIsRefused()
        {
            // The envelope JSON is built by hand so that only the format is wrong while the
            // algorithm is the expected one. The refusal message must therefore come from the
            // format check.
            string wrongFormat = "{\"format\":\"Other-v1\",\"algorithm\":\"" + GalroLiaSignedLicenceVerifier.ExpectedAlgorithm + "\",\"payload\":\"" + B64("{}") + "\",\"signature\":\"" + B64("x") + "\"}";
            var e1 = Assert.Throws<InvalidOperationException>(() => GalroLiaSignedLicenceVerifier.VerifyAndParse(wrongFormat));
            Assert.Contains("Unsupported licence format", e1.Message);

            // The right shape with a forged signature is refused: the server key is not shipped, so nothing verifies.
            var envelope = new SignedLicenceEnvelope
            {
                Format = GalroLiaSignedLicenceVerifier.ExpectedFormat,
                Algorithm = GalroLiaSignedLicenceVerifier.ExpectedAlgorithm,
                Payload = B64("{\"license_version\":1}"),
                Signature = B64("forged")
            };
            // Only the exception type is asserted here, not its message.
            Assert.Throws<InvalidOperationException>(() => GalroLiaSignedLicenceVerifier.VerifyAndParse(JsonConvert.SerializeObject(envelope)));
        }

        [Fact]
        public void ClaimsFailOnTheFirstBrokenRule()
        {
            // Plan and the allowed version carry surrounding spaces, yet the first validation
            // below passes. Those spaces are not a reason for refusal.
            SignedLicencePayload p = new SignedLicencePayload
            {
                LicenseVersion = 1,
                Issuer = GalroLiaSignedLicenceVerifier.ExpectedIssuer,
                Product = GalroLiaSignedLicenceVerifier.ExpectedProduct,
                StripeMode = GalroLiaSignedLicenceVerifier.ExpectedStripeMode,
                AccountId = "a", UserId = "u", DeviceId = "d", LeaseId = "l",
                Plan = " studio ",
                InstallationId = "inst", FingerprintHash = "fp",
                AllowedRevitVersions = new List<string> { " 2024 " }
            };
            // The licence holds p itself, so the later change to p.Issuer is seen by
            // ValidateClaims without building a new licence.
            var licence = new VerifiedLicence { Payload = p };
            string reason;
            // With every claim matching and null as the fourth argument, no reason is set.
            GalroLiaSignedLicenceVerifier.ValidateClaims(licence, "inst", "fp", null, "2024", out reason);
            Assert.Null(reason);

            GalroLiaSignedLicenceVerifier.ValidateClaims(licence, "other", "fp", null, "2024", out reason);
            Assert.Equal("installation_id mismatch.", reason);

            // Only the current version differs here, so the version rule alone sets the reason.
            GalroLiaSignedLicenceVerifier.ValidateClaims(licence, "inst", "fp", null, "2023", out reason);
            Assert.Equal("current Revit version not in allowed_revit_versions.", reason);

            // With the installation id and version matching again, the issuer is the only broken
            // rule, so its reason is reported.
            p.Issuer = "Someone Else";
            GalroLiaSignedLicenceVerifier.ValidateClaims(licence, "inst", "fp", null, "2024", out reason);
            Assert.Equal("issuer mismatch.", reason);

            // Spaces on either side are ignored in the comparison. An empty allowed list admits no
            // version.
            Assert.True(GalroLiaSignedLicenceVerifier.IsRevitVersionAllowed(new List<string> { "2024 " }, " 2024"));
            Assert.False(GalroLiaSignedLicenceVerifier.IsRevitVersionAllowed(new List<string> { "2023" }, "2024"));
            Assert.False(GalroLiaSignedLicenceVerifier.IsRevitVersionAllowed(new List<string>(), "2024"));
        }

        [Fact]
        public void ClientReportsAServerRefusalAsNotOkWithStatusAndError()
        {
            // The server counts the requests it receives, so the test can check that the client
            // made exactly one call. The using block shuts the server down.
            using (var server = new RefusingLicenceServer())
            {
                var client = new GalroLiaLicensingApiClient(server.BaseUrl);
                // GetAwaiter().GetResult() blocks on the async call and would rethrow the original
                // exception rather than an AggregateException.
                RequestCodeResult r = client.RequestCodeAsync("user@example.com").GetAwaiter().GetResult();
                Assert.False(r.Ok);
                // The 403 comes back through the result, and the server's error code is parsed
                // into Error.Code.
                Assert.Equal(403, r.StatusCode);
                Assert.NotNull(r.Error);
                Assert.Equal("licence_refused", r.Error.Code);
                Assert.Equal(1, server.Requests);
            }
        }
    }
}
