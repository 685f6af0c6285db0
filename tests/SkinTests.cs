/*
 * Checks how a company's skin supplies stylesheets and branding. WriteSkin writes Styles.css under
 * Skins/<code>/Static in the host folder and points DefaultSkinPath at that folder. One test
 * checks the files GetCss returns. The other checks that a rendered digest uses the skin's logo
 * and link colour.
 */
using System.IO;
using Xunit;
using static EmailDigestDispatcherAgent.Tests.DigestHost;

namespace EmailDigestDispatcherAgent.Tests
{
    public class SkinTests
    {
        /// <summary>
        /// Returns the DefaultSkinPath it sets, ending in "/", so callers can build the expected
        /// file paths from it.
        /// </summary>
        private static string WriteSkin(DigestHost host, string skinCode, string css)
        {
            var folder = Path.Combine(host.Folder, "Skins", skinCode, "Static");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "Styles.css"), css);
            return host.Settings["DefaultSkinPath"] = host.Folder + "/";
        }

        [Fact]
        public void GetCssGivesTheDefaultStylesheetThenTheSkinsSkippingMissingFiles()
        {
            using (var host = new DigestHost())
            {
                var skinPath = WriteSkin(host, "Acme", "a { color: #123456; }");

                // The default stylesheet comes first, then the skin's. The skin part is appended
                // with backslashes to the "/"-terminated skin path.
                Assert.Equal(new[] { host.Settings["DefaultCssPath"], skinPath + "Skins\\Acme\\Static\\Styles.css" }, host.Run(runner => runner.GetCss("Acme")));
                // An unknown skin has no file, so only the default remains.
                Assert.Equal(new[] { host.Settings["DefaultCssPath"] }, host.Run(runner => runner.GetCss("Missing")));

                // The default is dropped the same way once its file no longer exists.
                host.Settings["DefaultCssPath"] = Path.Combine(host.Folder, "missing.css");
                Assert.Equal(new[] { skinPath + "Skins\\Acme\\Static\\Styles.css" }, host.Run(runner => runner.GetCss("Acme")));
            }
        }

        [Fact]
        public void DigestTakesTheLogoAndStylesheetOfTheCompanysSkin()
        {
            using (var host = new DigestHost())
            {
                WriteSkin(host, "Acme", "a { color: #123456; }");
                // The invited notice gives the digest content to render; SkinCode ties the company
                // to the written skin.
                host.Store(notices: Notice("INV", 1, invited: "ACME"),
                    company: "<Company Code=\"ACME\" DefaultLanguageCode=\"en\" SkinCode=\"Acme\" />");

                Assert.Equal(new[] { "Delivered", null }, host.Send(Content("Daily")));

                var body = host.Body();
                // The login link uses the skin code in its path and takes its colour from the
                // skin's stylesheet.
                Assert.Contains("href=\"https://sts.example.com/Acme/Login.aspx\" style=\"color: #123456\"", body);
                Assert.Contains("<img src=\"https://static.example.com/Skins/Acme/images/logo.png\"", body);
            }
        }
    }
}
