/*
 * Checks how the digest fills its templates: base-address placeholders, the template language
 * fallback, missing body files or alert groups, how HTML body paths come from settings, and the
 * Colombia portal. Each test opens its own DigestHost and seeds it through Store or Settings. Most
 * tests then send a Content of some periodicity, expect the report "Delivered" with a null error
 * entry, and inspect the rendered body. One test calls the runner directly through Run instead.
 */
using System;
using System.IO;
using AlneDex.Entities.Marketplace.Tendering;
using Xunit;
using static EmailDigestDispatcherAgent.Tests.DigestHost;

namespace EmailDigestDispatcherAgent.Tests
{
    public class RenderingTests
    {
        /// <summary>
        /// Four placeholders, one per lookup path. "Portal" has only an entry without a marketplace
        /// code, so it matches by name. "Shop" with parameter ACME takes the MK-ACME address over
        /// the MK-MAIN one. "Help" exists only on MK-MAIN, so it is found by marketplace name.
        /// "Nowhere" has no entry, so the placeholder renders empty and only the trailing "d" is
        /// left.
        /// </summary>
        [Fact]
        public void BaseAddressesResolveByNameByCompanyMarketplaceThenByMarketplaceNameElseKeepThePath()
        {
            using (var host = new DigestHost())
            {
                host.Store(
                    templates: "<EmailTemplate Id=\"1\" LanguageCode=\"en\"><![CDATA[<p>$ApplicationBaseAddress[literal:Portal]$a</p><p>$ApplicationBaseAddress[literal:Shop,parameter:ACME]$b</p>"
                        + "<p>$ApplicationBaseAddress[literal:Help]$c</p><p>$ApplicationBaseAddress[literal:Nowhere]$d</p>$Content.Body$]]></EmailTemplate>",
                    addresses: Addresses + "<ApplicationAddress ApplicationName=\"Portal\" BaseAddress=\"https://portal.example.com/\" />"
                        + "<ApplicationAddress ApplicationName=\"Shop\" MarketplaceCode=\"MK-ACME\" BaseAddress=\"https://shop.example.com/\" />"
                        + "<ApplicationAddress ApplicationName=\"Shop\" MarketplaceCode=\"MK-MAIN\" BaseAddress=\"https://main-shop.example.com/\" />"
                        + "<ApplicationAddress ApplicationName=\"Help\" MarketplaceCode=\"MK-MAIN\" BaseAddress=\"https://help.example.com/\" />");

                // Send returns the delivery status first and the error text second; null means no
                // error was recorded.
                Assert.Equal(new[] { "Delivered", null }, host.Send(Content("Daily")));

                var body = host.Body();
                Assert.Contains("<p>https://portal.example.com/a</p><p>https://shop.example.com/b</p><p>https://help.example.com/c</p><p>d</p>", body);
            }
        }

        /// <summary>
        /// Whichever culture is given, delivery succeeds. Only "en" finds the English template's
        /// "Today's opportunities" text once the company's own language has no template.
        /// </summary>
        [Theory]
        [InlineData("en", true)]
        [InlineData("fr", false)]
        public void TemplateMissingInTheCompanysLanguageIsTakenInTheContextsLanguage(string uiCulture, bool rendered)
        {
            using (var host = new DigestHost())
            {
                // The company's default language is "es", and no Spanish template is stored, so
                // the lookup must fall back to the culture passed to Send.
                host.Store(company: "<Company Code=\"ACME\" DefaultLanguageCode=\"es\" />");

                Assert.Equal(new[] { "Delivered", null }, host.Send(Content("Daily"), uiCulture));

                Assert.Equal(rendered, host.Body().Contains("Today's opportunities"));
            }
        }

        /// <summary>
        /// Without its body file the digest is the bare template, without its alert group an
        /// empty body.
        /// </summary>
        [Theory]
        [InlineData("Daily", "ResourcesFolderDigestNotifications", AlertGroups, "<html><body>$Content.Body$</body></html>")]
        [InlineData("Daily", null, "<AlertGroup Id=\"10\" Code=\"1\" TemplateId=\"1\" />", "")]
        [InlineData("Monthly", "DigestNotificationsSupplierResumeHTML", AlertGroups, "<html><body>$Content.Body$</body></html>")]
        [InlineData("Monthly", null, "<AlertGroup Id=\"20\" Code=\"2\" TemplateId=\"1\" />", "")]
        public void MissingBodyFileOrAlertGroupLeavesTheDigestUnrendered(string periodicity, string bodySetting, string alertGroups, string body)
        {
            using (var host = new DigestHost())
            {
                // A null setting marks the alert-group cases; the others point the body-file
                // setting at a path that is never created.
                if (bodySetting != null)
                {
                    host.Settings[bodySetting] = Path.Combine(host.Folder, "missing.html");
                }

                // The inline group list replaces AlertGroups. In the null-setting cases it leaves
                // out the group that periodicity needs, as the expected empty body shows.
                host.Store(alertGroups: alertGroups);

                Assert.Equal(new[] { "Delivered", null }, host.Send(Content(periodicity)));

                // The stored body always ends with a newline, so "" becomes "\n" and the bare
                // template gains one too.
                Assert.Equal(body + "\n", host.Body());
            }
        }

        [Fact]
        public void GetHtmlFilePathThrowsForAnotherCodeOrAMissingSetting()
        {
            using (var host = new DigestHost())
            {
                // NewOpportunities reads the ResourcesFolderDigestNotifications setting.
                // Assert.Throws matches the exact type, so an unmapped code such as 9 must raise a
                // plain Exception.
                Assert.Equal(host.Settings["ResourcesFolderDigestNotifications"], host.Run(runner => runner.HtmlFilePath(AlertGroupCodesEnum.NewOpportunities)));
                Assert.Throws<Exception>(() => host.Run(runner => runner.HtmlFilePath((AlertGroupCodesEnum)9)));

                // Clearing the setting that ResumeDigest reads must fail the same way as an
                // unknown code.
                host.Settings["DigestNotificationsSupplierResumeHTML"] = null;
                Assert.Throws<Exception>(() => host.Run(runner => runner.HtmlFilePath(AlertGroupCodesEnum.ResumeDigest)));
            }
        }

        [Fact]
        public void ColombiaPortalHasNoOtherOpportunitiesAndItsOwnResumeSeries()
        {
            using (var host = new DigestHost())
            {
                // The Colombia portal code switches both which daily sections appear and which
                // series key the monthly resume reads.
                host.Settings["PortalCode"] = "Colombia";
                // The same awards series is stored twice, once under DM-CCE-Tendering and once
                // without a key, so the test can tell which one is read.
                host.Store(
                    notices: Notice("CAT", 1, categoryIds: "5"),
                    interests: RoadsInterest,
                    categories: RoadsCategory,
                    series: Counter("AwardsFieldCounter", 5, "DM-CCE-Tendering") + Series("AwardsDigest", Record("CCE"), "DM-CCE-Tendering")
                        + Counter("AwardsFieldCounter", 5) + Series("AwardsDigest", Record("MAIN")));

                Assert.Equal(new[] { "Delivered", null }, host.Send(Content("Daily")));
                // The roads-category notice would match the stored interest, but on this portal it
                // must not appear as another opportunity.
                Assert.DoesNotContain("REF-CAT", host.Body());

                Assert.Equal(new[] { "Delivered", null }, host.Send(Content("Monthly")));
                // Only the DM-CCE-Tendering series may be rendered; the unkeyed MAIN record must
                // be ignored.
                Assert.Contains(">REF-CCE<", host.Body());
                Assert.DoesNotContain("REF-MAIN", host.Body());
            }
        }
    }
}
