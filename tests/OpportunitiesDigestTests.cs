/*
 * Sends opportunity digests end to end and checks the rendered mail: its subject and header for
 * each periodicity, the counts, links and images, the sections for invitations, dossier and
 * category-matched notices, the limit of five rows per section, and which interests choose the
 * other opportunities.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static EmailDigestDispatcherAgent.Tests.DigestHost;

namespace EmailDigestDispatcherAgent.Tests
{
    public class OpportunitiesDigestTests
    {
        private const string Delivered = "Delivered";

        [Theory]
        [InlineData("Daily", "Your daily opportunities digest", "Today's opportunities")]
        [InlineData("Weekly", "Your weekly opportunities digest", "This week's opportunities")]
        public void DigestIsRenderedAndDelivered(string periodicity, string subject, string header)
        {
            using (var host = new DigestHost())
            {
                // Each notice reaches ACME by one route: a direct invitation, the dossier, or
                // category Id 5 through interest 1.
                host.Store(
                    notices: Notice("INV", 1, invited: "ACME") + Notice("DOS", 2, dossier: "ACME") + Notice("CAT", 3, categoryIds: "5"),
                    interests: RoadsInterest,
                    categories: RoadsCategory);

                // Interest "1" chooses the Roads interest. The count of 42 comes only from the
                // content, not from the store.
                Assert.Equal(new[] { Delivered, null }, host.Send(Content(periodicity, "1", totalOpportunities: 42)));

                var mail = host.Mail();
                // The headers come in this order, and the subject depends on the periodicity.
                Assert.StartsWith("Priority: High\nFrom: noreply@example.com\nTo: buyer@acme.example.com; sales@acme.example.com\nSubject: " + subject + "\n", mail);
                Assert.Contains(">" + header + "</h1>", mail);
                Assert.Contains(">1</span> Invitations", mail);
                Assert.Contains(">1</span> Opportunities you can access", mail);
                // There is one invitation and one dossier notice, and the published total echoes
                // TotalOpportunities.
                Assert.Contains(">42</span> Opportunities published", mail);
                Assert.Contains("You have 1 invitations", mail);
                // The notice link is the BusinessLine base with the notice identifier, and its
                // text is the RequestReference.
                Assert.Contains("<a href=\"https://tendering.example.com/Tendering/ContractNoticeView/Index?notice=INV\" style=\"color: #0a5ea8\">REF-INV</a>", mail);
                Assert.Contains("1 opportunities you can access", mail);
                Assert.Contains(">REF-DOS</a>", mail);
                Assert.Contains("Other opportunities for you", mail);
                Assert.Contains(">REF-CAT</a>", mail);
                // The login link uses the STS base and the Default skin name; the logo uses the
                // StaticContent base.
                Assert.Contains("href=\"https://sts.example.com/Default/Login.aspx\"", mail);
                Assert.Contains("<img src=\"https://static.example.com/Skins/Default/images/logo.png\"", mail);
                Assert.Contains("<h1 style=\"font-size: 20px\">", mail);
                // No '$' remains, so no template placeholder is left unfilled.
                Assert.DoesNotContain("$", mail);
            }
        }

        [Fact]
        public void SectionsShowFiveRowsAndLinkToTheRestPastFive()
        {
            using (var host = new DigestHost())
            {
                // Six invitations are published on days 1 to 6 and five dossier notices on days 1
                // to 5.
                host.Store(notices: string.Concat(Enumerable.Range(1, 6).Select(day => Notice("I" + day, day, invited: "ACME")))
                    + string.Concat(Enumerable.Range(1, 5).Select(day => Notice("D" + day, day, dossier: "ACME"))));

                Assert.Equal(new[] { Delivered, null }, host.Send(Content("Daily")));

                var body = host.Body();
                Assert.Contains("You have 6 invitations", body);
                // Only five invitation rows show, newest first, so I1, published on day 1, is left
                // out.
                Assert.Equal(new[] { "I6", "I5", "I4", "I3", "I2" }, Regex.Matches(body, ">REF-(I\\d)<").Cast<Match>().Select(match => match.Groups[1].Value));
                Assert.Equal(5, Regex.Matches(body, ">REF-D\\d<").Count);
                // Only the six invitations go past five, so exactly one See more link appears,
                // while the five dossier rows get none.
                Assert.Single(Regex.Matches(body, ">See more</a>").Cast<Match>());
            }
        }

        /// <summary>
        /// "1" alone gives Roads, and global adds Software. "0, 0" gives both, and "2" gives only
        /// Software even though its first category code has no catalog entry.
        /// </summary>
        [Theory]
        [InlineData("1", false, true, false)]
        [InlineData("1", true, true, true)]
        [InlineData("0, 0", false, true, true)]
        [InlineData("2", false, false, true)]
        public void OtherOpportunitiesFollowTheCategoriesOfTheInterests(string interests, bool isGlobal, bool roads, bool software)
        {
            using (var host = new DigestHost())
            {
                // Interest 3 belongs to another company, so its category 7, and with it notice
                // OTHER, never reaches ACME.
                host.Store(
                    notices: Notice("ROADS", 1, categoryIds: "5") + Notice("SOFTWARE", 2, categoryIds: "6") + Notice("OTHER", 3, categoryIds: "7"),
                    interests: RoadsInterest
                        + "<Interest Id=\"2\" CompanyCode=\"ACME\" Title=\"Software\"><Category CategoryCode=\"99999999\" CategoryTypeCode=\"CPV\" /><Category CategoryCode=\"48000000\" CategoryTypeCode=\"CPV\" /></Interest>"
                        + "<Interest Id=\"3\" CompanyCode=\"OTHER\" Title=\"Other\"><Category CategoryCode=\"30000000\" CategoryTypeCode=\"CPV\" /></Interest>",
                    categories: RoadsCategory
                        + "<Category Id=\"6\" Code=\"48000000\" TypeCode=\"CPV\" Norm=\"CPV\" Version=\"2008\" />"
                        + "<Category Id=\"7\" Code=\"30000000\" TypeCode=\"CPV\" Norm=\"CPV\" Version=\"2008\" />");

                Assert.Equal(new[] { Delivered, null }, host.Send(Content("Daily", interests, isGlobal)));

                var body = host.Body();
                Assert.Equal(roads, body.Contains(">REF-ROADS<"));
                Assert.Equal(software, body.Contains(">REF-SOFTWARE<"));
                // Notice OTHER matches only the other company's interest, so it is absent in every
                // case.
                Assert.DoesNotContain(">REF-OTHER<", body);
            }
        }
    }
}
