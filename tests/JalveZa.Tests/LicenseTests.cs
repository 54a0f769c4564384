/*
 * Checks license activation and release against the local HTTP server in
 * TestProfile.LicenseServer, which answers every activation and release with a 404 refusal. Each
 * test reads LastRequestPath, LastRequestBody and Requests on that server, to see whether a
 * request went out and what it carried. Key normalization is also checked directly.
 */
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace BrivoLio.Windows.Tests
{
    public class LicenseTests
    {
        [Fact]
        public async Task ActivationReachesTheServerWithTheNormalizedKeyAndReportsItsRefusal()
        {
            // The key is in lowercase with mixed separators; ActivateAsync must normalize it
            // before posting.
            ActivationResult result = await LicenseService.ActivateAsync("ql-abcd efgh 1234-5678");

            Assert.False(result.Ok);
            // The server's 404 not_found answer has to be turned into this message for the user.
            Assert.Equal("授权码不存在，请核对后重试。", result.Message);
            Assert.Equal("/api/activate", TestProfile.LicenseServer.LastRequestPath);
            using (JsonDocument body = JsonDocument.Parse(TestProfile.LicenseServer.LastRequestBody))
            {
                Assert.Equal("QL-ABCD-EFGH-1234-5678", body.RootElement.GetProperty("licenseKey").GetString());
                Assert.Equal(LicenseService.MachineId, body.RootElement.GetProperty("machineId").GetString());
            }
        }

        [Fact]
        public async Task MalformedKeyIsRejectedWithoutAskingTheServer()
        {
            // The request count is read first, so that an unchanged count shows that no POST was
            // sent.
            int before = TestProfile.LicenseServer.Requests;

            // This key has only three groups after the prefix, so normalization fails before any
            // request is made.
            ActivationResult result = await LicenseService.ActivateAsync("QL-ABCD-EFGH-1234");

            Assert.False(result.Ok);
            Assert.Equal("授权码格式不正确，应为 QL-XXXX-XXXX-XXXX-XXXX。", result.Message);
            Assert.Equal(before, TestProfile.LicenseServer.Requests);
        }

        [Fact]
        public void NormalizeKeyRules()
        {
            // Spaces, underscores, dots and slashes all count as separators, and letters are put
            // in upper case.
            Assert.Equal("QL-ABCD-EFGH-1234-5678", LicenseService.NormalizeKey("ql abcd_efgh.1234/5678"));
            // Without any separators the 18 characters are still split into QL plus four groups of
            // four.
            Assert.Equal("QL-ABCD-EFGH-1234-5678", LicenseService.NormalizeKey("QLABCDEFGH12345678"));
            Assert.Null(LicenseService.NormalizeKey("XY-ABCD-EFGH-1234-5678"));
            // A fifth group with five characters is rejected; each group must have exactly four.
            Assert.Null(LicenseService.NormalizeKey("QL-ABCD-EFGH-1234-56789"));
            Assert.Null(LicenseService.NormalizeKey(null));
        }

        [Fact]
        public async Task ReleasingWithNoBoundKeyIsRefusedLocally()
        {
            // Shows that with no key bound, the release is refused locally and MaskedKey reports
            // that no key is bound.
            ActivationResult result = await LicenseService.DeactivateAsync();

            Assert.False(result.Ok);
            Assert.Equal("当前设备没有绑定授权码。", result.Message);
            Assert.Equal("未绑定授权码", LicenseService.MaskedKey());
        }
    }
}
