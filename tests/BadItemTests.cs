/*
 * Spoils one part of the digest content and expects a Failed report whose error starts with the
 * exception text, and no mail written.
 */
using System.IO;
using Xunit;
using static EmailDigestDispatcherAgent.Tests.DigestHost;

namespace EmailDigestDispatcherAgent.Tests
{
    public class BadItemTests
    {
        /// <summary>
        /// Dropping the Periodicity element gives a null reference; turning Daily into Yearly names
        /// a periodicity that Enum.Parse cannot find.
        /// </summary>
        [Theory]
        [InlineData("<Periodicity>Daily</Periodicity>", "", "System.NullReferenceException")]
        [InlineData("Daily", "Yearly", "System.ArgumentException: Requested value 'Yearly' was not found.")]
        public void BadItemGivesAnErrorReportWithTheExceptionText(string part, string replacement, string error)
        {
            using (var host = new DigestHost())
            {
                host.Store();

                var report = host.Send(Content("Daily").Replace(part, replacement));

                Assert.Equal("Failed", report[0]);
                Assert.StartsWith(error, report[1]);
                // Send deletes the pickup folder before the run and nothing recreates it here, so
                // its absence shows that no mail was written.
                Assert.False(Directory.Exists(host.Settings["MailPickupFolder"]));
            }
        }
    }
}
