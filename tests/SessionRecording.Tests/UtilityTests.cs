using SessionRecording.Utils;
using SessionRecordingAgent.Utils;
using Xunit;

namespace SessionRecording.Tests
{
    public class UtilityTests
    {
        [Theory]
        [InlineData("~")]
        [InlineData("ab cd~#Z")]
        public void UnobfuscateUndoesObfuscate(string text)
        {
            // The round trip must return the input unchanged, for a single character as well as
            // for spaces and symbols.
            Assert.Equal(text, RegistryHelper.Unobfuscate(RegistryHelper.Obfuscate(text)));
        }

        [Theory]
        [InlineData("http://sr.corp.example/api/mqdata", "ws://sr.corp.example/api/mqdata")]
        [InlineData("https://sr.corp.example:8443/api/mqdata", "wss://sr.corp.example:8443/api/mqdata")]
        public void ConvertHttpToWebSocketKeepsHostPortAndPath(string httpUrl, string webSocketUrl)
        {
            Assert.Equal(webSocketUrl, UriHelper.ConvertHttpToWebSocket(httpUrl));
        }

        [Fact]
        public void NonHttpUrlIsRefused()
        {
            // Both helpers return a message starting "Invalid URL:" instead of throwing.
            Assert.StartsWith("Invalid URL:", UriHelper.ConvertHttpToWebSocket("ftp://sr.corp.example/"));
            Assert.StartsWith("Invalid URL:", UriHelper.BuildWebSocketUrl("ftp://sr.corp.example/"));
        }

        [Theory]
        [InlineData("https://cloud.example/base/")]
        [InlineData("https://cloud.example/base")]
        public void BuildWebSocketUrlAppendsTheDataPath(string serverBaseUrl)
        {
            // With or without a trailing slash on the base, exactly one slash precedes the data
            // path, and https becomes wss.
            Assert.Equal("wss://cloud.example/base/SREndpointDataApiServiceDsAuth/api/mqdata3", UriHelper.BuildWebSocketUrl(serverBaseUrl));
        }

        [Theory]
        [InlineData("http://localhost:8080/", true)]
        [InlineData("http://10.1.2.3/", true)]
        [InlineData("http://172.16.0.1/", true)]
        [InlineData("http://172.32.0.1/", false)]
        [InlineData("http://192.168.1.1/", true)]
        [InlineData("http://169.254.1.1/", true)]
        [InlineData("http://8.8.8.8/", false)]
        public void IsInternalAddressTellsPrivateRangesFromPublic(string url, bool isInternal)
        {
            Assert.Equal(isInternal, UriHelper.IsInternalAddress(new Uri(url)));
        }

        [Fact]
        public void EndMetadataSoapCarriesBothTicksAndTheReason()
        {
            // Both tick values must appear exactly as passed, next to the fixed end reason.
            string soap = EndMetadata.MemoryStreamToString(new EndMetadata().SerializeToSoap(638000000000000001, 638000000000000002));

            Assert.Contains("<endTimeTicks>638000000000000001</endTimeTicks>", soap);
            Assert.Contains("<endTimeUtcTicks>638000000000000002</endTimeUtcTicks>", soap);
            Assert.Contains("<endReason>EndpointRecordEnded</endReason>", soap);
        }
    }
}
