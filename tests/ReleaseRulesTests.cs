/*
 * Calls the window's TryReadRelease on release answers and checks which answers it accepts and
 * what error text each rejection gets. Rejections cover a missing ok, a bad version, and a link
 * that is relative, plain http, on another host, carries user info, a query or fragment, or names
 * another version.
 */
using Xunit;

namespace GroundControl.WebSetup.Tests
{
    public class ReleaseRulesTests
    {
        const string Link = "https://downloads.example/releases/GroundControl-2.4.1-Setup.exe";
        const string NoVersion = "The server did not report a current version.";
        const string BadLink = "The download link for the current version is invalid.";

        // TryReadRelease on a new window: { ok, version, setup link, error }.
        static object[] Read(string json, string uiCulture = "en-US")
        {
            using (var form = SetupForms.Create(uiCulture)) {
                // Single quotes become double quotes. The three nulls fill the out parameters,
                // which Invoke writes back into the array.
                object[] args = { json.Replace('\'', '"'), null, null, null };
                // The return value replaces the JSON in slot 0, so the array reads { ok, version,
                // link, error }.
                args[0] = SetupForms.Call(form, "TryReadRelease", args);
                return args;
            }
        }

        [Theory]
        [InlineData("{'ok':true,'version':'2.4.1','setup_url':'" + Link + "'}", null)]
        [InlineData("<html>", NoVersion)]
        [InlineData("{'ok':false,'version':'2.4.1','setup_url':'" + Link + "'}", NoVersion)]
        [InlineData("{'ok':'true','version':'2.4.1','setup_url':'" + Link + "'}", null)]
        [InlineData("{'ok':true,'version':'2.4-beta','setup_url':'https://downloads.example/releases/GroundControl-2.4-beta-Setup.exe'}", "The server reported an invalid version.")]
        [InlineData("{'ok':true,'version':'2.4.1','setup_url':'releases/GroundControl-2.4.1-Setup.exe'}", BadLink)]
        [InlineData("{'ok':true,'version':'2.4.1','setup_url':'http://downloads.example/releases/GroundControl-2.4.1-Setup.exe'}", BadLink)]
        [InlineData("{'ok':true,'version':'2.4.1','setup_url':'https://mirror.example/releases/GroundControl-2.4.1-Setup.exe'}", BadLink)]
        [InlineData("{'ok':true,'version':'2.4.1','setup_url':'https://user@downloads.example/releases/GroundControl-2.4.1-Setup.exe'}", BadLink)]
        [InlineData("{'ok':true,'version':'2.4.1','setup_url':'" + Link + "?token=secret'}", BadLink)]
        [InlineData("{'ok':true,'version':'2.4.1','setup_url':'" + Link + "#secret'}", BadLink)]
        [InlineData("{'ok':true,'version':'2.4.1','setup_url':'https://downloads.example/releases/GroundControl-2.4.0-Setup.exe'}", BadLink)]
        public void ReleaseAnswerIsCheckedBeforeTheDownload(string json, string error)
        {
            object[] result = Read(json);
            if (error == null) {
                // The string 'true' for ok is accepted too.
                Assert.Equal(new object[] { true, "2.4.1", Link, null }, result);
            } else {
                Assert.False((bool)result[0]);
                Assert.StartsWith(error, (string)result[3]);
                // The query and fragment of a rejected link must not show up in the message.
                Assert.DoesNotContain("secret", (string)result[3]);
            }
        }

        [Fact]
        public void GermanUiLanguageGivesGermanTexts()
        {
            // Create restores the culture before TryReadRelease runs, so the German text has to
            // come from the window's creation.
            Assert.Equal("Der Server hat keine aktuelle Version gemeldet.", Read("<html>", "de-DE")[3]);
        }
    }
}
