// Stand-in (stubs/) for the platform's generated opportunity-dossier repository: a company's
// dossier is the set of notices in the stand-in store that list the company among their
// DossierCompanyCodes.
using System.Collections.Generic;
using System.Linq;
using AlneDex.Services.Community.Contracts.Tendering;
using PlatformStandIns;

namespace Fenlalio.CommonLibrary.Entities
{
    public class GetOpportunityDossierCounterByCompanyCodeQueryResultSet
    {
        public int NumberOfOpportunities { get; set; }
    }

    public class Top6GetOpportunityDossierCounterByCompanyCodeQueryResultSet : ContractNoticeDataContract
    {
    }

    public static class OpportunityDossierGenerated
    {
        public static class Repository
        {
            /// <summary>One row counting the notices in the company's dossier.</summary>
            public static List<GetOpportunityDossierCounterByCompanyCodeQueryResultSet> GetOpportunityDossierCounterByCompanyCode(string companyCode, string systemCompanyCode)
            {
                return new List<GetOpportunityDossierCounterByCompanyCodeQueryResultSet>
                {
                    new GetOpportunityDossierCounterByCompanyCodeQueryResultSet { NumberOfOpportunities = DossierNotices(companyCode).Count() }
                };
            }

            /// <summary>The six most recently published notices of the company's dossier.</summary>
            public static List<Top6GetOpportunityDossierCounterByCompanyCodeQueryResultSet> Top6GetOpportunityDossierCounterByCompanyCode(string companyCode, string systemCompanyCode)
            {
                return DossierNotices(companyCode)
                    .OrderByDescending(item => item.RequestOnlinePublishingDate)
                    .Take(6)
                    .Select(item => item.CopyAs<Top6GetOpportunityDossierCounterByCompanyCodeQueryResultSet>())
                    .ToList();
            }

            private static IEnumerable<ContractNoticeRecord> DossierNotices(string companyCode)
            {
                return StandInData.Load().ContractNotices.Where(item => item.DossierCompanyCodes.Contains(companyCode));
            }
        }
    }
}
