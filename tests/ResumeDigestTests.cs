/*
 * Checks the monthly resume digest built from stored series. Counter stores how many fields make
 * one record of a series, and Series stores the flat list of pairs that Record produces. The send
 * renders section counts and notice links from these records. A series whose length is not a
 * multiple of its counter fails the whole send.
 */
using System.Linq;
using Xunit;
using static EmailDigestDispatcherAgent.Tests.DigestHost;

namespace EmailDigestDispatcherAgent.Tests
{
    public class ResumeDigestTests
    {
        [Fact]
        public void ResumeIsRenderedFromTheSeriesAndDelivered()
        {
            using (var host = new DigestHost())
            {
                // Counts come from records, not pairs. The two Invites records give 2. Proposals
                // has a counter of 1, so each of its three pairs counts as a record, giving 3.
                host.Store(series: Counter("InvitesDigestFieldCounter", 5) + Series("InvitesDigest", Record("I1").Concat(Record("I2")))
                    + Counter("OpportunitiesInTheirInterestsAllMarketsFieldCounter", 5) + Series("OpportunitiesInTheirInterestsAllMarkets", Record("M1"))
                    + Counter("AwardsFieldCounter", 5) + Series("AwardsDigest", Record("A1"))
                    + Counter("ProposalsInEditionFieldCounter", 1) + Series("ProposalsInEditionDigest", Record("P1").Take(3))
                    + Counter("SuggestedOpportunitiesFieldCounter", 5) + Series("SuggestedOpportunitiesDigest", Record("S1")));

                Assert.Equal(new[] { "Delivered", null }, host.Send(Content("Monthly")));

                var mail = host.Mail();
                // Headers come first in fixed order; the two recipients are joined with "; ".
                Assert.StartsWith("Priority: High\nFrom: noreply@example.com\nTo: buyer@acme.example.com; sales@acme.example.com\nSubject: Your monthly activity summary\n", mail);
                Assert.Contains(">This month's activity</h1>", mail);
                Assert.Contains(">2</span> Invitations", mail);
                Assert.Contains(">1</span> Opportunities you can access", mail);
                Assert.Contains(">1</span> Opportunities published", mail);
                Assert.Contains(">1</span> Awards", mail);
                Assert.Contains(">3</span> Proposals in edition", mail);
                Assert.Contains("You have 2 invitations", mail);
                foreach (var id in new[] { "I1", "I2", "M1", "A1", "S1" })
                {
                    // Every record's reference links to the notice view with its id as the notice
                    // parameter.
                    Assert.Contains("<a href=\"https://tendering.example.com/Tendering/ContractNoticeView/Index?notice=" + id + "\" style=\"color: #0a5ea8\">REF-" + id + "</a>", mail);
                }

                // Any leftover "$" would mean a placeholder was left unreplaced.
                Assert.DoesNotContain("$", mail);
            }
        }

        [Fact]
        public void SeriesAreSlicedIntoRecordsAndAPartialRecordFailsTheSend()
        {
            using (var host = new DigestHost())
            {
                // Three records at five fields each make 15 pairs, which the counter of 5 splits
                // into exactly 3 invitations.
                var pairs = Record("I1").Concat(Record("I2")).Concat(Record("I3")).ToList();
                host.Store(series: Counter("InvitesDigestFieldCounter", 5) + Series("InvitesDigest", pairs));
                Assert.Equal(new[] { "Delivered", null }, host.Send(Content("Monthly")));
                Assert.Contains(">3</span> Invitations", host.Body());

                // Taking 14 pairs leaves an incomplete last record.
                host.Store(series: Counter("InvitesDigestFieldCounter", 5) + Series("InvitesDigest", pairs.Take(14)));
                var report = host.Send(Content("Monthly"));
                // The failure report holds "Failed" and the exception text, which begins with its
                // type name.
                Assert.Equal("Failed", report[0]);
                Assert.StartsWith("System.ArgumentException", report[1]);
            }
        }
    }
}
