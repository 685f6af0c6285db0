// Stand-in (stubs/) for the platform's community service clients and contracts (companies,
// administration, events, tendering, interests, applications), with only the operations the agent
// calls. Each operation answers from the stand-in store; a response's QueryResult is null when
// nothing matches.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Fenlalio.CommonLibrary.BusinessTransactions;
using Fenlalio.CommonLibrary.Collections;
using PlatformStandIns;

namespace AlneDex.Services.Community.Contracts
{
    /// <summary>A request, made in the caller's business transaction context.</summary>
    public abstract class RequestMessage
    {
        protected RequestMessage(BusinessTransaction context)
        {
        }
    }

    public abstract class ResponseMessage<TResult> where TResult : class
    {
        public TResult QueryResult { get; set; }
    }

    public class ListDataContract<T>
    {
        public List<T> Items { get; set; }

        /// <summary>The items as a result, or null when there are none.</summary>
        public static ListDataContract<T> OrNull(IEnumerable<T> items)
        {
            var list = items.ToList();
            return list.Any() ? new ListDataContract<T> { Items = list } : null;
        }
    }

    public abstract class ServiceClient : IDisposable
    {
        protected static CompanyRecord FindCompany(string companyCode)
        {
            return StandInData.Load().Companies.FirstOrDefault(item => item.Code == companyCode);
        }

        public void Dispose()
        {
        }
    }
}

namespace AlneDex.Services.Community.Contracts.Companies
{
    public class GetCompanyLocalizationSettingsRequestMessage : RequestMessage
    {
        public GetCompanyLocalizationSettingsRequestMessage(BusinessTransaction context) : base(context) { }
        public string CompanyCode { get; set; }
    }

    public class CompanyLocalizationSettingsDataContract
    {
        public string DefaultLanguageCode { get; set; }
    }

    public class GetCompanyLocalizationSettingsResponseMessage : ResponseMessage<CompanyLocalizationSettingsDataContract>
    {
    }

    public class GetCompanyMarketplaceConfigurationCodeRequestMessage : RequestMessage
    {
        public GetCompanyMarketplaceConfigurationCodeRequestMessage(BusinessTransaction context) : base(context) { }
        public string CompanyCode { get; set; }
        public string PortalCode { get; set; }
    }

    public class CompanyMarketplaceConfigurationCodeDataContract
    {
        public string MarketplaceConfigurationCode { get; set; }
    }

    public class GetCompanyMarketplaceConfigurationCodeResponseMessage : ResponseMessage<CompanyMarketplaceConfigurationCodeDataContract>
    {
    }

    public class CompaniesServiceClient : ServiceClient
    {
        public GetCompanyLocalizationSettingsResponseMessage GetCompanyLocalizationSettings(GetCompanyLocalizationSettingsRequestMessage request)
        {
            var company = FindCompany(request.CompanyCode);
            return new GetCompanyLocalizationSettingsResponseMessage
            {
                QueryResult = company == null ? null : new CompanyLocalizationSettingsDataContract { DefaultLanguageCode = company.DefaultLanguageCode }
            };
        }

        public GetCompanyMarketplaceConfigurationCodeResponseMessage GetCompanyMarketplaceConfigurationCode(GetCompanyMarketplaceConfigurationCodeRequestMessage request)
        {
            var company = FindCompany(request.CompanyCode);
            return new GetCompanyMarketplaceConfigurationCodeResponseMessage
            {
                QueryResult = company == null ? null : new CompanyMarketplaceConfigurationCodeDataContract { MarketplaceConfigurationCode = company.MarketplaceConfigurationCode }
            };
        }
    }
}

namespace AlneDex.Services.Community.Contracts.Administration
{
    public class GetCompanySkinCodeByCompanyCodeRequestMessage : RequestMessage
    {
        public GetCompanySkinCodeByCompanyCodeRequestMessage(BusinessTransaction context) : base(context) { }
        public string CompanyCode { get; set; }
    }

    public class CompanySkinCodeDataContract
    {
        public string SkinCode { get; set; }
    }

    public class GetCompanySkinCodeByCompanyCodeResponseMessage : ResponseMessage<CompanySkinCodeDataContract>
    {
    }

    public class AdministrationServiceClient : ServiceClient
    {
        public GetCompanySkinCodeByCompanyCodeResponseMessage GetCompanySkinCodeByCompanyCode(GetCompanySkinCodeByCompanyCodeRequestMessage request)
        {
            var company = FindCompany(request.CompanyCode);
            return new GetCompanySkinCodeByCompanyCodeResponseMessage
            {
                QueryResult = company == null ? null : new CompanySkinCodeDataContract { SkinCode = company.SkinCode }
            };
        }
    }
}

namespace AlneDex.Services.Community.Contracts.Events
{
    public class GetEmailAlertGroupByCodeRequestMessage : RequestMessage
    {
        public GetEmailAlertGroupByCodeRequestMessage(BusinessTransaction context) : base(context) { }
        public int Code { get; set; }
    }

    public class EmailAlertGroupGetByIdRequestMessage : RequestMessage
    {
        public EmailAlertGroupGetByIdRequestMessage(BusinessTransaction context) : base(context) { }
        public long Id { get; set; }
    }

    public class EmailAlertGroupDataContract
    {
        public long Id { get; set; }
        public long? TemplateId { get; set; }
    }

    public class GetEmailAlertGroupByCodeResponseMessage : ResponseMessage<EmailAlertGroupDataContract>
    {
    }

    public class EmailAlertGroupGetByIdResponseMessage : ResponseMessage<EmailAlertGroupDataContract>
    {
    }

    public class GetEmailTemplateGetHtmlCodeByIdQueryParametersDataContract
    {
        public long Id { get; set; }
        public string LanguageCode { get; set; }
    }

    public class GetEmailTemplateGetHtmlCodeByIdRequestMessage : RequestMessage
    {
        public GetEmailTemplateGetHtmlCodeByIdRequestMessage(BusinessTransaction context) : base(context) { }
        public GetEmailTemplateGetHtmlCodeByIdQueryParametersDataContract QueryParameters { get; set; }
    }

    public class EmailTemplateHtmlCodeDataContract
    {
        public string HtmlCode { get; set; }
    }

    public class GetEmailTemplateGetHtmlCodeByIdResponseMessage : ResponseMessage<EmailTemplateHtmlCodeDataContract>
    {
    }

    public class EventsServiceClient : ServiceClient
    {
        public GetEmailAlertGroupByCodeResponseMessage GetEmailAlertGroupByCode(GetEmailAlertGroupByCodeRequestMessage request)
        {
            return new GetEmailAlertGroupByCodeResponseMessage { QueryResult = FindAlertGroup(item => item.Code == request.Code) };
        }

        public EmailAlertGroupGetByIdResponseMessage EmailAlertGroupGetById(EmailAlertGroupGetByIdRequestMessage request)
        {
            return new EmailAlertGroupGetByIdResponseMessage { QueryResult = FindAlertGroup(item => item.Id == request.Id) };
        }

        /// <summary>Null, as a whole response, when the template has no text in that language.</summary>
        public GetEmailTemplateGetHtmlCodeByIdResponseMessage GetEmailTemplateGetHtmlCodeById(GetEmailTemplateGetHtmlCodeByIdRequestMessage request)
        {
            var template = StandInData.Load().EmailTemplates.FirstOrDefault(item =>
                item.Id == request.QueryParameters.Id && item.LanguageCode == request.QueryParameters.LanguageCode);
            return template == null ? null : new GetEmailTemplateGetHtmlCodeByIdResponseMessage
            {
                QueryResult = new EmailTemplateHtmlCodeDataContract { HtmlCode = template.HtmlCode }
            };
        }

        private static EmailAlertGroupDataContract FindAlertGroup(Func<AlertGroupRecord, bool> predicate)
        {
            return StandInData.Load().AlertGroups.Where(predicate)
                .Select(item => new EmailAlertGroupDataContract { Id = item.Id, TemplateId = item.TemplateId == 0 ? (long?)null : item.TemplateId })
                .FirstOrDefault();
        }
    }
}

namespace AlneDex.Services.Community.Contracts.Tendering
{
    public class ContractNoticeDataContract
    {
        [XmlAttribute] public string UniqueIdentifier { get; set; }
        [XmlAttribute] public string ManagingAuthorityCompanyCode { get; set; }
        [XmlAttribute] public string ManagingAuthorityName { get; set; }
        [XmlAttribute] public string ProcedureProfileName { get; set; }
        [XmlAttribute] public string RequestReference { get; set; }
        [XmlAttribute] public string Description { get; set; }
        [XmlAttribute] public string FullLocation { get; set; }
        [XmlAttribute] public DateTime RequestOnlinePublishingDate { get; set; }
        [XmlAttribute] public DateTime DueDateForReceivingReplies { get; set; }
    }

    public class CompanyCodeRequestMessage : RequestMessage
    {
        public CompanyCodeRequestMessage(BusinessTransaction context) : base(context) { }
        public string CompanyCode { get; set; }
    }

    public class GetContractNoticeDirectInvitationsByCompanyCodeRequestMessage : CompanyCodeRequestMessage
    {
        public GetContractNoticeDirectInvitationsByCompanyCodeRequestMessage(BusinessTransaction context) : base(context) { }
    }

    public class ContractNoticeDirectInvitationsCountDataContract
    {
        public int CountOfDirectInvitations { get; set; }
    }

    public class GetContractNoticeDirectInvitationsByCompanyCodeResponseMessage : ResponseMessage<ContractNoticeDirectInvitationsCountDataContract>
    {
    }

    public class Top6GetContractNoticeDirectInvitationsByCompanyCodeRequestMessage : CompanyCodeRequestMessage
    {
        public Top6GetContractNoticeDirectInvitationsByCompanyCodeRequestMessage(BusinessTransaction context) : base(context) { }
    }

    public class Top6GetContractNoticeDirectInvitationsByCompanyCodeResponseMessage : ResponseMessage<ListDataContract<ContractNoticeDataContract>>
    {
    }

    public class GetContractNoticePossibleOpportunitiesByCompanyRequestMessage : CompanyCodeRequestMessage
    {
        public GetContractNoticePossibleOpportunitiesByCompanyRequestMessage(BusinessTransaction context) : base(context) { }
        public EntityIdListDataRecord CategoriesIdsList { get; set; }
    }

    public class GetContractNoticePossibleOpportunitiesByCompanyResponseMessage : ResponseMessage<ListDataContract<ContractNoticeDataContract>>
    {
    }

    public class GetCategoriesByCodeNormVersionRequestMessage : RequestMessage
    {
        public GetCategoriesByCodeNormVersionRequestMessage(BusinessTransaction context) : base(context) { }
        public string CategoryRefDataCode { get; set; }
        public string CategoryRefDataNorm { get; set; }
        public string CategoryRefDataVersion { get; set; }
    }

    public class CategoryDataContract
    {
        public long Id { get; set; }
    }

    public class GetCategoriesByCodeNormVersionResponseMessage : ResponseMessage<ListDataContract<CategoryDataContract>>
    {
    }

    public class TenderingServiceClient : ServiceClient
    {
        public GetContractNoticeDirectInvitationsByCompanyCodeResponseMessage GetContractNoticeDirectInvitationsByCompanyCode(GetContractNoticeDirectInvitationsByCompanyCodeRequestMessage request)
        {
            return new GetContractNoticeDirectInvitationsByCompanyCodeResponseMessage
            {
                QueryResult = new ContractNoticeDirectInvitationsCountDataContract { CountOfDirectInvitations = Invitations(request.CompanyCode).Count() }
            };
        }

        /// <summary>The six most recently published notices the company is invited to.</summary>
        public Top6GetContractNoticeDirectInvitationsByCompanyCodeResponseMessage Top6GetContractNoticeDirectInvitationsByCompanyCode(Top6GetContractNoticeDirectInvitationsByCompanyCodeRequestMessage request)
        {
            return new Top6GetContractNoticeDirectInvitationsByCompanyCodeResponseMessage
            {
                QueryResult = ListDataContract<ContractNoticeDataContract>.OrNull(
                    Invitations(request.CompanyCode).OrderByDescending(item => item.RequestOnlinePublishingDate).Take(6))
            };
        }

        /// <summary>The notices in any of the given categories.</summary>
        public GetContractNoticePossibleOpportunitiesByCompanyResponseMessage GetContractNoticePossibleOpportunitiesByCompany(GetContractNoticePossibleOpportunitiesByCompanyRequestMessage request)
        {
            return new GetContractNoticePossibleOpportunitiesByCompanyResponseMessage
            {
                QueryResult = ListDataContract<ContractNoticeDataContract>.OrNull(
                    StandInData.Load().ContractNotices.Where(item => item.CategoryIds.Intersect(request.CategoriesIdsList).Any()))
            };
        }

        public GetCategoriesByCodeNormVersionResponseMessage GetCategoriesByCodeNormVersion(GetCategoriesByCodeNormVersionRequestMessage request)
        {
            return new GetCategoriesByCodeNormVersionResponseMessage
            {
                QueryResult = ListDataContract<CategoryDataContract>.OrNull(StandInData.Load().Categories
                    .Where(item => item.Code == request.CategoryRefDataCode && item.Norm == request.CategoryRefDataNorm && item.Version == request.CategoryRefDataVersion)
                    .Select(item => new CategoryDataContract { Id = item.Id }))
            };
        }

        private static IEnumerable<ContractNoticeDataContract> Invitations(string companyCode)
        {
            return StandInData.Load().ContractNotices.Where(item => item.InvitedCompanyCodes.Contains(companyCode));
        }
    }
}

namespace AlneDex.Services.Community.Contracts.Interests
{
    public class InterestGetByCompanyCodeRequestMessage : RequestMessage
    {
        public InterestGetByCompanyCodeRequestMessage(BusinessTransaction context) : base(context) { }
        public string CompanyCode { get; set; }
    }

    public class InterestGetByIdRequestMessage : RequestMessage
    {
        public InterestGetByIdRequestMessage(BusinessTransaction context) : base(context) { }
        public long Id { get; set; }
    }

    public class InterestCategoryDataContract
    {
        public string InterestCategoryCode { get; set; }
        public string InterestCategoryTypeCode { get; set; }
    }

    public class InterestCategoryChangesDataContract
    {
        public ListDataContract<InterestCategoryDataContract> ExistingEntities { get; set; }
    }

    public class InterestDataContract
    {
        public long Id { get; set; }
        public string Title { get; set; }
        public InterestCategoryChangesDataContract ManuallyIntroducedCategories { get; set; }
    }

    public class InterestGetByCompanyCodeResponseMessage : ResponseMessage<ListDataContract<InterestDataContract>>
    {
    }

    public class InterestGetByIdResponseMessage : ResponseMessage<InterestDataContract>
    {
    }

    public class InterestsServiceClient : ServiceClient
    {
        public InterestGetByCompanyCodeResponseMessage InterestGetByCompanyCode(InterestGetByCompanyCodeRequestMessage request)
        {
            return new InterestGetByCompanyCodeResponseMessage
            {
                QueryResult = ListDataContract<InterestDataContract>.OrNull(StandInData.Load().Interests
                    .Where(item => item.CompanyCode == request.CompanyCode)
                    .Select(item => new InterestDataContract { Id = item.Id, Title = item.Title }))
            };
        }

        public InterestGetByIdResponseMessage InterestGetById(InterestGetByIdRequestMessage request)
        {
            return new InterestGetByIdResponseMessage
            {
                QueryResult = StandInData.Load().Interests.Where(item => item.Id == request.Id)
                    .Select(item => new InterestDataContract
                    {
                        Id = item.Id,
                        Title = item.Title,
                        ManuallyIntroducedCategories = new InterestCategoryChangesDataContract
                        {
                            ExistingEntities = new ListDataContract<InterestCategoryDataContract>
                            {
                                Items = item.Categories.Select(category => new InterestCategoryDataContract
                                {
                                    InterestCategoryCode = category.CategoryCode,
                                    InterestCategoryTypeCode = category.CategoryTypeCode
                                }).ToList()
                            }
                        }
                    }).FirstOrDefault()
            };
        }
    }
}

namespace AlneDex.Services.Community.Contracts.Applications
{
    public class ApplicationsServiceClient : ServiceClient
    {
        public string GetCachedApplicationBaseAddressByMarketplace(string applicationName, string marketplaceCode)
        {
            return FindAddress(applicationName, item => !string.IsNullOrEmpty(item.MarketplaceCode) && item.MarketplaceCode == marketplaceCode);
        }

        public string GetCachedApplicationBaseAddressByApplicationName(string applicationName)
        {
            return FindAddress(applicationName, item => string.IsNullOrEmpty(item.MarketplaceCode));
        }

        private static string FindAddress(string applicationName, Func<ApplicationAddressRecord, bool> predicate)
        {
            return StandInData.Load().ApplicationAddresses.Where(item => item.ApplicationName == applicationName)
                .Where(predicate).Select(item => item.BaseAddress).FirstOrDefault();
        }
    }
}
