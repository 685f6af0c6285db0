/*
 * Maps alert-group code 3 to ResumeDigest and expects code 7 to throw, reaching the agent's static
 * mapping through a subclass.
 */
using System;
using AlneDex.Entities.Marketplace.Tendering;
using Xunit;

namespace EmailDigestDispatcherAgent.Tests
{
    public class AlertGroupCodeTests
    {
        private class DerivedAgent : Fenlalio.Communication.Library.EmailDigestDispatcherAgent.EmailDigestDispatcherAgent
        {
            public static AlertGroupCodesEnum Map(int code)
            {
                return GetAlertGroupCodeEnum(code);
            }
        }

        [Fact]
        public void KnownCodeMapsAndUnknownCodeThrows()
        {
            Assert.Equal(AlertGroupCodesEnum.ResumeDigest, DerivedAgent.Map(3));
            // Assert.Throws passes only when exactly System.Exception is thrown, so a derived
            // exception type would fail this check.
            Assert.Throws<Exception>(() => DerivedAgent.Map(7));
        }
    }
}
