// Stand-in (stubs/): the one data store behind every stand-in of the platform. The platform's
// services, BI source and repository read their own databases; here they all read this XML file,
// named by the appSetting StandInDataFile and read afresh on each call.
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Xml.Serialization;
using AlneDex.Services.Community.Contracts.Tendering;

namespace PlatformStandIns
{
    [XmlRoot("StandInData")]
    public class StandInData
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(StandInData));

        [XmlArrayItem("Company")]
        public List<CompanyRecord> Companies { get; set; } = new List<CompanyRecord>();

        [XmlArrayItem("AlertGroup")]
        public List<AlertGroupRecord> AlertGroups { get; set; } = new List<AlertGroupRecord>();

        [XmlArrayItem("EmailTemplate")]
        public List<EmailTemplateRecord> EmailTemplates { get; set; } = new List<EmailTemplateRecord>();

        [XmlArrayItem("ApplicationAddress")]
        public List<ApplicationAddressRecord> ApplicationAddresses { get; set; } = new List<ApplicationAddressRecord>();

        [XmlArrayItem("Sentence")]
        public List<SentenceRecord> Sentences { get; set; } = new List<SentenceRecord>();

        [XmlArrayItem("Interest")]
        public List<InterestRecord> Interests { get; set; } = new List<InterestRecord>();

        [XmlArrayItem("Category")]
        public List<CategoryRecord> Categories { get; set; } = new List<CategoryRecord>();

        [XmlArrayItem("ContractNotice")]
        public List<ContractNoticeRecord> ContractNotices { get; set; } = new List<ContractNoticeRecord>();

        [XmlArrayItem("Series")]
        public List<SeriesRecord> Series { get; set; } = new List<SeriesRecord>();

        internal static StandInData Load()
        {
            using (var reader = File.OpenText(ConfigurationManager.AppSettings["StandInDataFile"]))
            {
                return (StandInData)Serializer.Deserialize(reader);
            }
        }
    }

    public class CompanyRecord
    {
        [XmlAttribute] public string Code { get; set; }
        [XmlAttribute] public string DefaultLanguageCode { get; set; }
        [XmlAttribute] public string SkinCode { get; set; }
        [XmlAttribute] public string MarketplaceConfigurationCode { get; set; }
    }

    public class AlertGroupRecord
    {
        [XmlAttribute] public long Id { get; set; }
        [XmlAttribute] public int Code { get; set; }
        /// <summary>0 when the group has no template.</summary>
        [XmlAttribute] public long TemplateId { get; set; }
    }

    public class EmailTemplateRecord
    {
        [XmlAttribute] public long Id { get; set; }
        [XmlAttribute] public string LanguageCode { get; set; }
        [XmlText] public string HtmlCode { get; set; }
    }

    public class ApplicationAddressRecord
    {
        [XmlAttribute] public string ApplicationName { get; set; }
        /// <summary>Empty for the address found by the application name alone.</summary>
        [XmlAttribute] public string MarketplaceCode { get; set; }
        [XmlAttribute] public string BaseAddress { get; set; }
    }

    public class SentenceRecord
    {
        [XmlAttribute] public string Code { get; set; }
        [XmlAttribute] public string LanguageCode { get; set; }
        [XmlAttribute] public string Value { get; set; }
    }

    public class InterestRecord
    {
        [XmlAttribute] public long Id { get; set; }
        [XmlAttribute] public string CompanyCode { get; set; }
        [XmlAttribute] public string Title { get; set; }
        [XmlElement("Category")]
        public List<InterestCategoryRecord> Categories { get; set; } = new List<InterestCategoryRecord>();
    }

    public class InterestCategoryRecord
    {
        [XmlAttribute] public string CategoryCode { get; set; }
        [XmlAttribute] public string CategoryTypeCode { get; set; }
    }

    /// <summary>A category of the current catalog.</summary>
    public class CategoryRecord
    {
        [XmlAttribute] public long Id { get; set; }
        [XmlAttribute] public string Code { get; set; }
        [XmlAttribute] public string TypeCode { get; set; }
        [XmlAttribute] public string Norm { get; set; }
        [XmlAttribute] public string Version { get; set; }
    }

    public class ContractNoticeRecord : ContractNoticeDataContract
    {
        // The serializer sets a list attribute that is left out to null: it reads as empty.
        private long[] _categoryIds = new long[0];
        private string[] _invitedCompanyCodes = new string[0];
        private string[] _dossierCompanyCodes = new string[0];

        [XmlAttribute] public long[] CategoryIds { get => _categoryIds; set => _categoryIds = value ?? new long[0]; }
        /// <summary>Companies invited directly to the notice.</summary>
        [XmlAttribute] public string[] InvitedCompanyCodes { get => _invitedCompanyCodes; set => _invitedCompanyCodes = value ?? new string[0]; }
        /// <summary>Companies whose opportunity dossier holds the notice.</summary>
        [XmlAttribute] public string[] DossierCompanyCodes { get => _dossierCompanyCodes; set => _dossierCompanyCodes = value ?? new string[0]; }

        internal T CopyAs<T>() where T : ContractNoticeDataContract, new()
        {
            return new T
            {
                UniqueIdentifier = UniqueIdentifier,
                ManagingAuthorityCompanyCode = ManagingAuthorityCompanyCode,
                ManagingAuthorityName = ManagingAuthorityName,
                ProcedureProfileName = ProcedureProfileName,
                RequestReference = RequestReference,
                Description = Description,
                FullLocation = FullLocation,
                RequestOnlinePublishingDate = RequestOnlinePublishingDate,
                DueDateForReceivingReplies = DueDateForReceivingReplies
            };
        }
    }

    public class SeriesRecord
    {
        [XmlAttribute] public string CompanyCode { get; set; }
        [XmlAttribute] public string DigestType { get; set; }
        [XmlAttribute] public string Key { get; set; }
        [XmlElement("Pair")]
        public List<SeriesPairRecord> Pairs { get; set; } = new List<SeriesPairRecord>();
    }

    public class SeriesPairRecord
    {
        [XmlAttribute] public string Key { get; set; }
        [XmlAttribute] public string Value { get; set; }
    }
}
