/*
 * Turns one outbox item, whose XML content names a company, its recipients, its interests and a
 * periodicity, into a single HTML digest mail that it hands to ClientDispatcher, and reports the
 * outcome as one delivery report. SendItem reads the XML and looks up the company's default
 * language. For Daily or Weekly it gathers invitations and opportunities from tendering services
 * and repositories into an OpportunitiesDigest; for any other periodicity it unpacks flat
 * key/value series from _028_DigestNotifications into a ResumeDigest. Each digest then goes to a
 * Prepare method, which fetches the alert group's template, merges in a body file, fills
 * DigestParameters and swaps in the placeholders listed in a parameters XML file. Only after that
 * are the $ApplicationBaseAddress[...]$ tokens, which the generated HTML itself contains, resolved
 * and the skin CSS applied. GetCategoriesByInterestList must run before the mail is built, because
 * it sets the InterestTitle field that the Daily/Weekly path copies.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using AlneDex.BLTemplate.Entities.Helpers;
using AlneDex.Communication.Dispatcher.Client;
using AlneDex.Entities.Marketplace.Tendering;
using AlneDex.ReferenceData.Entities.Client.Helpers;
using AlneDex.Services.Community.Contracts.Administration;
using AlneDex.Services.Community.Contracts.Applications;
using AlneDex.Services.Community.Contracts.Companies;
using AlneDex.Services.Community.Contracts.Events;
using AlneDex.Services.Community.Contracts.Interests;
using AlneDex.Services.Community.Contracts.Tendering;
using Fenlalio.BI.HighChartsDataSources;
using Fenlalio.Communication.Library.DispatcherAgent;
using Fenlalio.CommonLibrary.BusinessTransactions;
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.Entities.Communications;
using Fenlalio.CommonLibrary.Helpers;
using Fenlalio.CommonLibrary.MvcLib.Helpers;
using Fenlalio.ReferenceData.Entities.Core;
using Fenlalio.Translator.Services.Contracts.Core;
using DigestNotificationMessages = AlneDex.BLTemplate.Entities.Helpers.BusinessLineSentences.DigestNotificationMessages;

namespace Fenlalio.Communication.Library.EmailDigestDispatcherAgent
{
    /// <summary>
    /// Dispatcher agent whose only override is SendItem; every other member is a helper reached
    /// from it. The one mutable instance field, InterestTitle, is written by
    /// GetCategoriesByInterestList and read later in the same SendItem call, so one instance
    /// carries that value from step to step and from call to call.
    /// </summary>
    public class EmailDigestDispatcherAgent : DispatcherAgentBase
    {
        /// <summary>
        /// Key under which GetSkinCode stores the skin name. GetSkinCode always adds this key and
        /// SkinCodeUrlStr, so indexing its result with either key never throws.
        /// </summary>
        private const string SkinCodeStr = "SkinCode";
        /// <summary>
        /// Key under which GetSkinCode stores the skin segment used in the login link of
        /// MarketLogo.
        /// </summary>
        private const string SkinCodeUrlStr = "SkinCodeUrl";
        /// <summary>
        /// Value returned by DefaultApplicationBaseAddress. ReplaceBaseAddressesPlaceHolders uses
        /// it only when the base-address lookups give back null.
        /// </summary>
        private const string _defaultBaseAddress = @"";

        /// <summary>
        /// Matches tokens such as $ApplicationBaseAddress[literal:STS]$: a first kind:name argument
        /// and an optional second one that is another kind:name, the word
        /// firstMessageReceiverCompany, or userDefaultMarketplace(...) with letters, digits and
        /// dots inside. Names allow only letters and digits, and the match ignores case. A token
        /// that strays from this shape is left in the HTML unchanged.
        /// </summary>
        private static readonly Regex BASE_ADDRESS_PLACEHOLDER_REGEX = new Regex(@"\$ApplicationBaseAddress\[(parameter|literal):[a-zA-Z0-9]+(,(((parameter|literal):[a-zA-Z0-9]+)|(firstMessageReceiverCompany|userDefaultMarketplace\([a-zA-Z0-9\.]+\))))?\]\$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Parts of one placeholder as split by ParsePlaceholderExpression. ApplicationName comes
        /// from the first argument. ReplaceBaseAddressesPlaceHolders checks MarketplaceCode first,
        /// then CompanyCode, to choose which base-address lookup to call.
        /// </summary>
        private class ApplicationBaseAddressSearchParameters
        {
            public string MarketplaceCode 
            { get; set; }

            public string CompanyCode
            { get; set; }

            public string ApplicationName
            { get; set; }
        }

        /// <summary>
        /// Fallback base address for placeholders whose lookups end with null; changing
        /// _defaultBaseAddress changes every such unresolved link in sent mails.
        /// </summary>
        private string DefaultApplicationBaseAddress
        {
            get
            {
                return _defaultBaseAddress;
            }
        }

        /// <summary>
        /// Builds and sends one digest mail for the item and returns a list holding exactly one
        /// report for item.Recipients[0]: Delivered when no exception reached the catch, otherwise
        /// an error report carrying the exception text. The recipient list it mails to comes from
        /// the Recipients node of the XML, not from the parameters.
        /// </summary>
        public override IEnumerable<DeliveryReport> SendItem(OutboxItem item, IEnumerable<CommunicationAddress> targetRecipients,
            bool isAsyncCall)
        {
            var deliveryReportList = new List<DeliveryReport>();
            
            // LoadXml runs before the try block, so content that is not well-formed XML throws out
            // of SendItem instead of producing an error delivery report.
            var xmlToParseDoc = new XmlDocument();
            xmlToParseDoc.LoadXml(item.ContentData);
            var content = xmlToParseDoc.DocumentElement;

            try
            {
                // Each node is looked up as a direct child of the root. A missing node makes
                // InnerText throw a NullReferenceException, which the catch turns into an error
                // report.
                var callerCompanyCode = content.SelectSingleNode("CompanyCode").InnerText;
                var recipients = content.SelectSingleNode("Recipients").InnerText;
                var interests = content.SelectSingleNode("Interests").InnerText;
                // Enum.Parse accepts a member name (case-sensitive) or a numeric string. Any other
                // text throws ArgumentException and the item is reported as failed.
                var periodicity=
                    (PericiodityEnum)Enum.Parse(typeof (PericiodityEnum), content.SelectSingleNode("Periodicity").InnerText);
                // Convert.ToBoolean accepts only "True" or "False" in any letter case; other text
                // throws FormatException, which the catch reports.
                var isGlobal = Convert.ToBoolean(content.SelectSingleNode("IsGlobal").InnerText);
                
                // Read as given and copied unchanged into the Daily/Weekly digest. The resume
                // branch ignores it and counts suggested opportunities instead.
                var totalOpportunities = Convert.ToInt32(content.SelectSingleNode("TotalOpportunities").InnerText);
                var isGetCategoriesSucceeded = true;
                // Stays null when the company has no default language, and null is then passed as
                // the language to every translator and template call.
                string defaultLanguageCode = null;

                GetCompanyLocalizationSettingsResponseMessage localizationSettings;
                // The client is disposed right after the one call; every service call in this
                // class opens and closes its own client the same way.
                using (var adminServiceProxy = new CompaniesServiceClient())
                {
                    var localizationRequest = new GetCompanyLocalizationSettingsRequestMessage(BusinessTransaction.CurrentContext)
                    {
                        CompanyCode = callerCompanyCode,
                    };

                    localizationSettings = adminServiceProxy.GetCompanyLocalizationSettings(localizationRequest);
                }

                // The default language is taken only when the response, its result and the code
                // are all present and non-empty; otherwise it stays null.
                if (localizationSettings != null && localizationSettings.QueryResult != null && !string.IsNullOrEmpty(localizationSettings.QueryResult.DefaultLanguageCode))
                {
                    defaultLanguageCode = localizationSettings.QueryResult.DefaultLanguageCode;
                }

                // Only Daily and Weekly take the opportunities path; Monthly and any other value
                // fall into the default resume branch.
                switch (periodicity)
                {
                    case PericiodityEnum.Daily:
                    case PericiodityEnum.Weekly:
                        // UserEmail holds the raw Recipients text;
                        // PrepareOpportunityDigestMailMessage later splits it on semicolons.
                        DigestNotificationItem digestNotificationItem = new DigestNotificationItem()
                        {
                            UserEmail = recipients,
                            Periciodity = periodicity,
                            CompanyCode = callerCompanyCode
                        };

                        var digestItems = new OpportunitiesDigest()
                        {
                            OwnerCompanyCode = callerCompanyCode
                        };

                        // The interests text is split on commas with empty entries dropped, so
                        // "12,,30" gives [12, 30]; a non-numeric entry makes long.Parse throw and
                        // the item fails. The call also sets InterestTitle as a side effect, and
                        // the returned ids are used only for the other-opportunities request
                        // further down.
                        var idsList = GetCategoriesByInterestList(interests.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(long.Parse).ToList(), isGlobal, callerCompanyCode);

                        if (isGetCategoriesSucceeded)
                        {
                            digestNotificationItem.AlertGroupCode = AlertGroupCodesEnum.NewOpportunitiesGlobal;
                        }
                        else
                        {
                            digestNotificationItem.AlertGroupCode = AlertGroupCodesEnum.NewOpportunities;
                        }

                        // Resolves the alert group id from its code. If the service returns
                        // nothing, AlertGroupId stays null and HandleBodyHtml returns an empty
                        // string, so the mail is sent with an empty body.
                        using (var eventServiceProxy = new EventsServiceClient())
                        {
                            GetEmailAlertGroupByCodeRequestMessage request = new GetEmailAlertGroupByCodeRequestMessage(BusinessTransaction.CurrentContext)
                            {
                                Code = (int) digestNotificationItem.AlertGroupCode
                            };
                            var response = eventServiceProxy.GetEmailAlertGroupByCode(request);
                            if (response != null && response.QueryResult != null)
                            {
                                digestNotificationItem.AlertGroupId = response.QueryResult.Id;
                            }
                        }

                        // Starts as an empty response object so the variable is set even when the
                        // tendering call is skipped.
                        var invitationsResponse = new GetContractNoticeDirectInvitationsByCompanyCodeResponseMessage();
                        if (isGetCategoriesSucceeded)
                        {
                            using (var tenderingServiceClient = new TenderingServiceClient())
                            {
                                var directInvitationsRequest =
                                    new GetContractNoticeDirectInvitationsByCompanyCodeRequestMessage(BusinessTransaction.CurrentContext)
                                    {
                                        CompanyCode = callerCompanyCode
                                    };
                                invitationsResponse = tenderingServiceClient.GetContractNoticeDirectInvitationsByCompanyCode(directInvitationsRequest);
                            }

                            // Holds the invitation count. When the count call gives no result the
                            // flag turns false, which also skips the top invitations list below.
                            if (invitationsResponse != null && invitationsResponse.QueryResult != null)
                            {
                                digestItems.NumberOfInvites = invitationsResponse.QueryResult.CountOfDirectInvitations;
                            }
                            else
                            {
                                isGetCategoriesSucceeded = false;
                            }
                        }

                        // Repository counter for the company against the configured opportunity
                        // system company. Only the first row's NumberOfOpportunities is used; with
                        // no rows the count keeps its default, and the category block below is
                        // then skipped.
                        var totalOpportunitiesAvailableResponse = OpportunityDossierGenerated.Repository.GetOpportunityDossierCounterByCompanyCode(
                            callerCompanyCode, CommonSettings.OpportunitySystemCompanyCode);
                        if (totalOpportunitiesAvailableResponse != null && totalOpportunitiesAvailableResponse.FirstOrDefault() != null)
                        {
                            digestItems.NumberOfOpportunitiesWithAccess = totalOpportunitiesAvailableResponse.First().NumberOfOpportunities;
                        }

                        digestItems.TotalOpportunities = totalOpportunities;

                        // Runs only when the invitation count call succeeded, reusing the same
                        // flag as a gate.
                        if (isGetCategoriesSucceeded)
                        {
                            using (var tenderingServiceClient = new TenderingServiceClient())
                            {
                                var invitationsListRequest =
                                    new Top6GetContractNoticeDirectInvitationsByCompanyCodeRequestMessage(BusinessTransaction.CurrentContext)
                                    {
                                        CompanyCode = callerCompanyCode
                                    };

                                // Fetches the invitation rows themselves; each row is copied field
                                // by field into an OpportunitiesDigestItem.
                                var invitationsListResponse = tenderingServiceClient.Top6GetContractNoticeDirectInvitationsByCompanyCode(invitationsListRequest);
                                // A fresh list is created only when items came back; otherwise
                                // OpportunitesWithInvite keeps its initial value from
                                // OpportunitiesDigest.
                                if (invitationsListResponse.QueryResult != null && invitationsListResponse.QueryResult.Items != null)
                                {
                                    digestItems.OpportunitesWithInvite = new EntityList<OpportunitiesDigestItem>();
                                    foreach (var invitation in invitationsListResponse.QueryResult.Items)
                                    {
                                        OpportunitiesDigestItem itemResolveInvite = new OpportunitiesDigestItem
                                        {
                                            RequestUniqueIdentifier = invitation.UniqueIdentifier,
                                            ManagingAuthorityCompanyCode = invitation.ManagingAuthorityCompanyCode,
                                            ManagingAuthorityName = invitation.ManagingAuthorityName,
                                            ProcedureType = invitation.ProcedureProfileName,
                                            RequestReference = invitation.RequestReference,
                                            RequestDescription = invitation.Description,
                                            FullLocation = invitation.FullLocation,
                                            PublishingDate = invitation.RequestOnlinePublishingDate,
                                            ExpirationDate = invitation.DueDateForReceivingReplies
                                        };
                                        digestItems.OpportunitesWithInvite.Add(itemResolveInvite);
                                    }
                                }
                            }
                        }

                        // Category rows are fetched only when the counter above reported at least
                        // one accessible opportunity, which saves the second repository call when
                        // there are none.
                        if (digestItems.NumberOfOpportunitiesWithAccess > 0)
                        {
                            var digestOpportunityResponse =
                                OpportunityDossierGenerated.Repository.Top6GetOpportunityDossierCounterByCompanyCode(callerCompanyCode,
                                    CommonSettings.OpportunitySystemCompanyCode);

                            if (digestOpportunityResponse != null)
                            {
                                digestItems.OpportunitesByCategory = new EntityList<OpportunitiesDigestItem>();
                                // Rows are added newest publication date first, so the five shown
                                // by FillDigestParametersForNewOpportunities are the most recent.
                                foreach (Top6GetOpportunityDossierCounterByCompanyCodeQueryResultSet categoryOpportunity in
                                    digestOpportunityResponse.OrderByDescending(cItem => cItem.RequestOnlinePublishingDate))
                                {
                                    var itemByCategory = new OpportunitiesDigestItem
                                    {
                                        RequestUniqueIdentifier = categoryOpportunity.UniqueIdentifier,
                                        ManagingAuthorityCompanyCode = categoryOpportunity.ManagingAuthorityCompanyCode,
                                        ManagingAuthorityName = categoryOpportunity.ManagingAuthorityName,
                                        ProcedureType = categoryOpportunity.ProcedureProfileName,
                                        RequestReference = categoryOpportunity.RequestReference,
                                        RequestDescription = categoryOpportunity.Description,
                                        FullLocation = categoryOpportunity.FullLocation,
                                        PublishingDate = categoryOpportunity.RequestOnlinePublishingDate,
                                        ExpirationDate = categoryOpportunity.DueDateForReceivingReplies
                                    };

                                    digestItems.OpportunitesByCategory.Add(itemByCategory);
                                }
                            }
                        }
                        // The portal-code comparison is an ordinal, case-sensitive Equals. For the
                        // "Colombia" portal the other-opportunities list is neither fetched nor
                        // replaced.
                        if (!CommonSettings.PortalCode.Equals("Colombia"))
                        {
                            digestItems.OtherOpportunites = new EntityList<OpportunitiesDigestItem>();
                            var possibleOpportunitiesResponse = new GetContractNoticePossibleOpportunitiesByCompanyResponseMessage();
                            using (var apiProxy = new TenderingServiceClient())
                            {
                                // The category ids built by GetCategoriesByInterestList from the
                                // company's interests select which possible opportunities come
                                // back.
                                var possibleOpportunitiesRequest = new GetContractNoticePossibleOpportunitiesByCompanyRequestMessage(BusinessTransaction.CurrentContext)
                                {
                                    CategoriesIdsList = idsList,
                                    CompanyCode = callerCompanyCode
                                };
                                possibleOpportunitiesResponse = apiProxy.GetContractNoticePossibleOpportunitiesByCompany(possibleOpportunitiesRequest);
                            }
                            if (possibleOpportunitiesResponse != null && possibleOpportunitiesResponse.QueryResult != null)
                            {
                                // Sorted newest first and cut to five before mapping, so at most
                                // five other opportunities reach the digest.
                                foreach (var possibleOpportunity in possibleOpportunitiesResponse.QueryResult.Items.OrderByDescending(cItem => cItem.RequestOnlinePublishingDate).Take(5))
                                {
                                    var resultItem = new OpportunitiesDigestItem
                                        {
                                            RequestUniqueIdentifier = possibleOpportunity.UniqueIdentifier,
                                            ManagingAuthorityCompanyCode = possibleOpportunity.ManagingAuthorityCompanyCode,
                                            ManagingAuthorityName = possibleOpportunity.ManagingAuthorityName,
                                            ProcedureType = possibleOpportunity.ProcedureProfileName,
                                            RequestReference = possibleOpportunity.RequestReference,
                                            RequestDescription = possibleOpportunity.Description,
                                            FullLocation = possibleOpportunity.FullLocation,
                                            PublishingDate = possibleOpportunity.RequestOnlinePublishingDate,
                                            ExpirationDate = possibleOpportunity.DueDateForReceivingReplies
                                        };
                                    digestItems.OtherOpportunites.Add(resultItem);
                                }
                            }
                        }

                        // Copied only after GetCategoriesByInterestList has run, because that call
                        // is what writes InterestTitle.
                        digestNotificationItem.InterestTitle = this.InterestTitle;
                        if (digestItems != null)
                        {
                            ClientDispatcher clientDispatcher = new ClientDispatcher();

                            // The body, subject and receivers are all built here; SendMail then
                            // goes out under the configured system company and user codes, not the
                            // caller's.
                            var mailMessage = PrepareOpportunityDigestMailMessage(digestNotificationItem, digestItems, defaultLanguageCode);
                            clientDispatcher.SendMail(CommonSettings.SystemCompanyCode, CommonSettings.SystemUserCode,
                                mailMessage);
                        }
                        break;

                    default:
                        // Resume path: the data comes from the digest helper's series rather than
                        // from separate service calls.
                        var digestHelper = new _028_DigestNotifications();
                        // The digest type name passed to GetSeries depends on the portal code, and
                        // for the "Colombia" portal it is replaced on the next lines.
                        var digestType = "DM-Fenlalio-Tendering";
                        if (CommonSettings.PortalCode.Equals("Colombia"))
                        {
                            digestType = "DM-CCE-Tendering";
                        }

                        // GetSeries returns series keyed by name, each a flat list of key/value
                        // pairs. Here it is called with an empty parameter dictionary and false,
                        // and its out value is discarded.
                        var groupSeries = digestHelper.GetSeries(
                            new Dictionary<string, string>(),
                            callerCompanyCode, digestType,
                            false, out _);
                        //Initialize ResumeDigest object
                        var resumeDigestItem = new ResumeDigest()
                        {
                            OwnerCompanyCode = callerCompanyCode
                        };

                        //Invites
                        var invitesFieldCounter = 0;
                        // A FieldCounter series holds the number of fields per record as the value
                        // of its first pair. int.Parse throws on non-numeric text, which fails the
                        // item through the catch.
                        if (groupSeries.ContainsKey("InvitesDigestFieldCounter"))
                        {
                            invitesFieldCounter = int.Parse(groupSeries["InvitesDigestFieldCounter"].FirstOrDefault().Value);
                        }

                        if (invitesFieldCounter > 0)
                        {
                            // serieListTemp is the same list object stored in groupSeries, so the
                            // loop empties the series itself. The count must therefore be taken
                            // before the loop, as the next line does. A counter key present
                            // without its data series throws KeyNotFoundException.
                            List<KeyValuePair<string, string>> serieListTemp = groupSeries["InvitesDigest"];
                            // Each series is a flat list of key/value pairs where every record
                            // occupies invitesFieldCounter consecutive entries, so the record
                            // count is the list length divided by the counter. For example, 12
                            // pairs with a counter of 4 give 3 invites, and a trailing partial
                            // record is dropped by the integer division.
                            resumeDigestItem.NumberOfInvites = groupSeries["InvitesDigest"].Count / invitesFieldCounter;
                            while (serieListTemp.Any())
                            {
                                // Fields are matched by key inside each slice. SingleOrDefault
                                // throws if a key appears twice in one slice; a missing key yields
                                // a pair with a null Value, and Convert.ToDateTime(null) gives
                                // DateTime.MinValue.
                                List<KeyValuePair<string, string>> pairList = serieListTemp.Take(invitesFieldCounter).ToList();
                                // Only these five fields are read from the slice; every other
                                // ResumeDigestItem field keeps whatever the type initialises it
                                // to.
                                var itemResolveInvite = new ResumeDigestItem
                                {
                                    RequestUniqueIdentifier =
                                        pairList.SingleOrDefault(x => x.Key.Equals("RequestUniqueIdentifier")).Value,
                                    RequestReference =
                                        pairList.SingleOrDefault(x => x.Key.Equals("ProcedureReference")).Value,
                                    RequestDescription = pairList.SingleOrDefault(x => x.Key.Equals("ProcedureName")).Value,
                                    PublishingDate =
                                        Convert.ToDateTime(pairList.SingleOrDefault(x => x.Key.Equals("PublishingDate")).Value),
                                    ExpirationDate =
                                        Convert.ToDateTime(pairList.SingleOrDefault(x => x.Key.Equals("ExpirationDate")).Value)
                                };
                                resumeDigestItem.OpportunitesWithInvite.Add(itemResolveInvite);

                                // When the list length is not a multiple of invitesFieldCounter,
                                // the last slice is shorter. RemoveRange then throws ArgumentException
                                // because the count exceeds the remaining items, and the catch
                                // reports the delivery as failed.
                                serieListTemp.RemoveRange(0, invitesFieldCounter);
                            }
                        }

                        //Opportunities in their interests
                        var interestsFieldCounter = 0;
                        if (groupSeries.ContainsKey("OpportunitiesInTheirInterestsAllMarketsFieldCounter"))
                        {
                            interestsFieldCounter = int.Parse(groupSeries["OpportunitiesInTheirInterestsAllMarketsFieldCounter"].FirstOrDefault()
                                .Value);
                        }

                        if (interestsFieldCounter > 0)
                        {
                            // This and the following All Markets block read the same counter key.
                            // The list is emptied here, so the All Markets block below takes the
                            // record count worked out here.
                            List<KeyValuePair<string, string>> serieListTemp = groupSeries["OpportunitiesInTheirInterestsAllMarkets"];
                            // Record count for this series, worked out the same way as for
                            // invites: for example, 15 pairs with a counter of 5 give 3.
                            resumeDigestItem.NumberOfOpportunitiesWithAccess =
                                groupSeries["OpportunitiesInTheirInterestsAllMarkets"].Count / interestsFieldCounter;
                            while (serieListTemp.Any())
                            {
                                List<KeyValuePair<string, string>> pairList = serieListTemp.Take(interestsFieldCounter).ToList();
                                var itemOpportunityInterestsAllMarket = new ResumeDigestItem
                                {
                                    RequestUniqueIdentifier =
                                        pairList.SingleOrDefault(x => x.Key.Equals("RequestUniqueIdentifier")).Value,
                                    RequestReference =
                                        pairList.SingleOrDefault(x => x.Key.Equals("ProcedureReference")).Value,
                                    RequestDescription = pairList.SingleOrDefault(x => x.Key.Equals("ProcedureName")).Value,
                                    PublishingDate =
                                        Convert.ToDateTime(pairList.SingleOrDefault(x => x.Key.Equals("PublishingDate")).Value),
                                    ExpirationDate =
                                        Convert.ToDateTime(pairList.SingleOrDefault(x => x.Key.Equals("ExpirationDate")).Value)
                                };
                                // Opportunities in the company's interests fill the category list,
                                // which FillDigestParametersForResume shows under the with-access
                                // header.
                                resumeDigestItem.OpportunitesByCategory.Add(itemOpportunityInterestsAllMarket);

                                serieListTemp.RemoveRange(0, interestsFieldCounter);
                            }
                        }

                        //Opportunities in their interests All Markets
                        var allMarketsFieldCounter = 0;
                        if (groupSeries.ContainsKey("OpportunitiesInTheirInterestsAllMarketsFieldCounter"))
                        {
                            allMarketsFieldCounter = int.Parse(groupSeries["OpportunitiesInTheirInterestsAllMarketsFieldCounter"].FirstOrDefault()
                                .Value);
                        }
                        if (allMarketsFieldCounter > 0)
                        {
                            resumeDigestItem.NumberOfOpportunitiesAllMarkets = resumeDigestItem.NumberOfOpportunitiesWithAccess;
                        }

                        //Awards
                        var awardsFieldCounter = 0;
                        if (groupSeries.ContainsKey("AwardsFieldCounter"))
                        {
                            awardsFieldCounter = int.Parse(groupSeries["AwardsFieldCounter"].FirstOrDefault().Value);
                        }

                        if (awardsFieldCounter > 0)
                        {
                            List<KeyValuePair<string, string>> serieListTemp = groupSeries["AwardsDigest"];
                            // Same slicing as invites: the count is taken before the loop empties
                            // the series, and each slice becomes one ResumeDigestItem in Awards.
                            resumeDigestItem.NumberOfAwards = groupSeries["AwardsDigest"].Count / awardsFieldCounter;
                            while (serieListTemp.Any())
                            {
                                List<KeyValuePair<string, string>> pairList = serieListTemp.Take(awardsFieldCounter).ToList();
                                var itemAward = new ResumeDigestItem
                                {
                                    RequestUniqueIdentifier =
                                        pairList.SingleOrDefault(x => x.Key.Equals("RequestUniqueIdentifier")).Value,
                                    RequestReference =
                                        pairList.SingleOrDefault(x => x.Key.Equals("ProcedureReference")).Value,
                                    RequestDescription = pairList.SingleOrDefault(x => x.Key.Equals("ProcedureName")).Value,
                                    PublishingDate =
                                        Convert.ToDateTime(pairList.SingleOrDefault(x => x.Key.Equals("PublishingDate")).Value),
                                    ExpirationDate =
                                        Convert.ToDateTime(pairList.SingleOrDefault(x => x.Key.Equals("ExpirationDate")).Value)
                                };
                                resumeDigestItem.Awards.Add(itemAward);

                                serieListTemp.RemoveRange(0, awardsFieldCounter);
                            }
                        }

                        //Proposals in edition
                        var proposalsInEditionFieldCounter = 0;
                        if (groupSeries.ContainsKey("ProposalsInEditionFieldCounter"))
                        {
                            proposalsInEditionFieldCounter = int.Parse(groupSeries["ProposalsInEditionFieldCounter"].FirstOrDefault().Value);
                        }

                        // Proposals in edition are only counted; no items are built from this
                        // series.
                        List<KeyValuePair<string, string>> serieListTemporary = null;
                        if (groupSeries.ContainsKey("ProposalsInEditionDigest"))
                        {
                            serieListTemporary = groupSeries["ProposalsInEditionDigest"];
                        }

                        if (proposalsInEditionFieldCounter > 0)
                        {
                            // For example, 10 pairs with a counter of 5 give 2 proposals. The
                            // series is read but never sliced or emptied.
                            resumeDigestItem.NumberOfProposalsInEdition = serieListTemporary.Count / proposalsInEditionFieldCounter;
                        }

                        //Suggested opportunites
                        var suggestedOpportunitiesFieldCounter = 0;
                        if (groupSeries.ContainsKey("SuggestedOpportunitiesFieldCounter"))
                        {
                            suggestedOpportunitiesFieldCounter = int.Parse(groupSeries["SuggestedOpportunitiesFieldCounter"].FirstOrDefault().Value);
                        }

                        if (suggestedOpportunitiesFieldCounter > 0)
                        {
                            List<KeyValuePair<string, string>> serieListTemp = groupSeries["SuggestedOpportunitiesDigest"];
                            // In this branch TotalOpportunities is the number of
                            // suggested-opportunity records, not the TotalOpportunities value read
                            // from the XML.
                            resumeDigestItem.TotalOpportunities =
                                groupSeries["SuggestedOpportunitiesDigest"].Count / suggestedOpportunitiesFieldCounter;
                            while (serieListTemp.Any())
                            {
                                // Suggested opportunities are later rendered with the shorter
                                // GetOthersBodyContent layout, with no logo or action links.
                                List<KeyValuePair<string, string>> pairList = serieListTemp.Take(suggestedOpportunitiesFieldCounter).ToList();
                                var itemSuggestedOpportunites = new ResumeDigestItem
                                {
                                    RequestUniqueIdentifier =
                                        pairList.SingleOrDefault(x => x.Key.Equals("RequestUniqueIdentifier")).Value,
                                    RequestReference =
                                        pairList.SingleOrDefault(x => x.Key.Equals("ProcedureReference")).Value,
                                    RequestDescription = pairList.SingleOrDefault(x => x.Key.Equals("ProcedureName")).Value,
                                    PublishingDate =
                                        Convert.ToDateTime(pairList.SingleOrDefault(x => x.Key.Equals("PublishingDate")).Value),
                                    ExpirationDate =
                                        Convert.ToDateTime(pairList.SingleOrDefault(x => x.Key.Equals("ExpirationDate")).Value)
                                };
                                resumeDigestItem.SuggestedOpportunites.Add(itemSuggestedOpportunites);

                                serieListTemp.RemoveRange(0, suggestedOpportunitiesFieldCounter);
                            }
                        }

                        // Four is the fallback id used when the alert group lookup below returns
                        // nothing. The lookup always asks for the ResumeDigest code.
                        long? alertGroupId = 4;
                        using (var serviceProxy = new EventsServiceClient())
                        {
                            GetEmailAlertGroupByCodeRequestMessage request = new GetEmailAlertGroupByCodeRequestMessage(BusinessTransaction.CurrentContext)
                            {
                                Code = (int) AlertGroupCodesEnum.ResumeDigest
                            };
                            // The response id replaces the fallback only when both the response
                            // and its result are present.
                            var response = serviceProxy.GetEmailAlertGroupByCode(request);
                            if (response != null && response.QueryResult != null)
                            {
                                alertGroupId = response.QueryResult.Id;
                            }
                        }

                        if (resumeDigestItem != null)
                        {
                            ClientDispatcher clientDispatcher = new ClientDispatcher();

                            // The raw Recipients text and the resolved alert group id go to the
                            // resume mail builder, which splits the recipients and loads the
                            // template for that group.
                            var mailMessage = PrepareResumeDigestMailMessage(resumeDigestItem, callerCompanyCode, alertGroupId.Value, recipients, defaultLanguageCode);
                            clientDispatcher.SendMail(CommonSettings.SystemCompanyCode, CommonSettings.SystemUserCode,
                                mailMessage);
                        }
                        break;
                }

                // Reached only when no step above threw, so success means the mail was handed to
                // ClientDispatcher, not that it arrived.
                AddSuccessToDeliveryReportList(deliveryReportList, item.Recipients[0], AcknowledgeTypeEnum.Delivered);
            }
            catch (Exception ex)
            {
                // Any exception from parsing, service calls, templating or sending ends up here;
                // the full exception text is stored in the report for the first recipient.
                AddErrorsToDeliveryReportList(deliveryReportList, item.Recipients[0], ex.ToString());
            }

            return deliveryReportList;
        }

        

        /// <summary>
        /// Builds the resume mail: high priority, sender address from a translated sentence, body
        /// from HandleResumeBodyHtml, and receivers from the semicolon list. The body is built
        /// while the object is initialised, so its template and service calls happen before the
        /// receivers are added.
        /// </summary>
        protected MailMessage PrepareResumeDigestMailMessage(ResumeDigest digest, string companyCode, long alertGroupId, string recipients, string language)
        {
            var mailMessage = new MailMessage()
            {
                Priority = MailPriorityEnum.High,
                Sender = new MailContact() { EmailAddress = TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.SenderEmail, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.SenderEmail_DefaultValue) },
                Body = HandleResumeBodyHtml(digest, companyCode, alertGroupId, language),
                Receivers = new EntityList<MailContact>(),
                Subject = TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.MonthlyResumeDigestSubject, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.MonthlyOpportunitiesDigestSubject_DefaultValue)
            };

            string[] recipientsList = null;
            // Empty or null recipients leave the receiver list empty rather than failing.
            if (!string.IsNullOrEmpty(recipients))
            {
                recipientsList = recipients.Split(';');
            }

            if (recipientsList != null && recipientsList.Length > 0)
            {
                // Empty segments, such as those left by a trailing or doubled semicolon, are
                // skipped, and the rest are trimmed; "one; two;" gives two receivers.
                foreach (var recipient in recipientsList.Where(item => !string.IsNullOrEmpty(item)))
                {
                    mailMessage.Receivers.Add(new MailContact { EmailAddress = recipient.Trim() });
                }
            }

            return mailMessage;
        }

        /// <summary>
        /// Same assembly as the resume mail, except the body comes from HandleBodyHtml and the
        /// subject follows the periodicity.
        /// </summary>
        protected MailMessage PrepareOpportunityDigestMailMessage(DigestNotificationItem digest,
            OpportunitiesDigest content, string language)
        {
            var mailMessage = new MailMessage()
            {
                Priority = MailPriorityEnum.High,
                Sender = new MailContact() { EmailAddress = TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.SenderEmail, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.SenderEmail_DefaultValue) },
                Body = HandleBodyHtml(digest, content, language),
                Receivers = new EntityList<MailContact>(),
                Subject = string.Empty
            };

            // SendItem calls this method only for Daily and Weekly, so the default subject is
            // reached only by other callers.
            switch (digest.Periciodity)
            {
                case PericiodityEnum.Daily:
                    mailMessage.Subject = TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.DailyOpportunitiesDigestSubject, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.DailyOpportunitiesDigestSubject_DefaultValue);
                    break;
                case PericiodityEnum.Weekly:
                    mailMessage.Subject = TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.WeeklyOpportunitiesDigestSubject, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.WeeklyOpportunitiesDigestSubject_DefaultValue);
                    break;
                default:
                    mailMessage.Subject = TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.EmailSubject, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.EmailSubject_DefaultValue);
                    break;
            }
                
            string[] recipientsList = null;
            // Same splitting as the resume mail: semicolon-separated, empty parts skipped, and
            // each address trimmed.
            if (!string.IsNullOrEmpty(digest.UserEmail))
            {
                recipientsList = digest.UserEmail.Split(';');
            }

            if (recipientsList != null && recipientsList.Length > 0)
            {
                foreach (var recipient in recipientsList.Where(item => !string.IsNullOrEmpty(item)))
                {
                    mailMessage.Receivers.Add(new MailContact { EmailAddress = recipient.Trim() });
                }
            }

            return mailMessage;
        }

        /// <summary>
        /// Builds the resume HTML in stages: alert group by id, its template id, the template HTML
        /// in the requested language, the body file merged in, DigestParameters filled, named
        /// placeholders replaced, base addresses resolved and CSS applied. It returns an empty
        /// string when the alert group, its template id or the template is missing, and the decoded
        /// template unchanged when the body file does not exist.
        /// </summary>
        string HandleResumeBodyHtml(ResumeDigest digest, string companyCode, long alertGroupId, string language)
        {
            string result = string.Empty;

            EmailAlertGroupGetByIdResponseMessage alertGroupResponse;
            using (EventsServiceClient serviceProxy = new EventsServiceClient())
            {
                EmailAlertGroupGetByIdRequestMessage alertGroupRequest = new EmailAlertGroupGetByIdRequestMessage(BusinessTransaction.CurrentContext)
                {
                    Id = alertGroupId
                };

                alertGroupResponse = serviceProxy.EmailAlertGroupGetById(alertGroupRequest);
            }

            if (alertGroupResponse != null && alertGroupResponse.QueryResult != null)
            {
                // An alert group without a template id yields an empty body.
                if (alertGroupResponse.QueryResult.TemplateId != null)
                {
                    var templateId = alertGroupResponse.QueryResult.TemplateId.Value;

                    GetEmailTemplateGetHtmlCodeByIdResponseMessage templateResponse;
                    using (var templateProxy = new EventsServiceClient())
                    {
                        GetEmailTemplateGetHtmlCodeByIdRequestMessage templateRequest = new GetEmailTemplateGetHtmlCodeByIdRequestMessage(BusinessTransaction.CurrentContext)
                        {
                            QueryParameters = new GetEmailTemplateGetHtmlCodeByIdQueryParametersDataContract()
                            {
                                Id = templateId,
                                LanguageCode = language
                            }
                        };

                        templateResponse = templateProxy.GetEmailTemplateGetHtmlCodeById(templateRequest);
                    }

                    // Retries with the current context language only when the whole response is
                    // null; a response whose result is null gets no retry and leaves the body
                    // empty.
                    if (templateResponse == null)
                    {
                        using (var templateProxy = new EventsServiceClient())
                        {
                            GetEmailTemplateGetHtmlCodeByIdRequestMessage templateRequest = new GetEmailTemplateGetHtmlCodeByIdRequestMessage(BusinessTransaction.CurrentContext)
                            {
                                QueryParameters = new GetEmailTemplateGetHtmlCodeByIdQueryParametersDataContract()
                                {
                                    Id = templateId,
                                    LanguageCode = BusinessTransaction.CurrentContext.GetLanguageCode()
                                }
                            };

                            templateResponse = templateProxy.GetEmailTemplateGetHtmlCodeById(templateRequest);
                        }
                    }

                    if(templateResponse != null && templateResponse.QueryResult != null)
                    {
                        // The template is stored HTML-encoded and is decoded before any
                        // placeholder replacement.
                        result = HttpUtility.HtmlDecode(templateResponse.QueryResult.HtmlCode);
                        
                        // GetHtmlFilePath throws when the app setting is missing or empty; the
                        // exception propagates to the catch in SendItem and the item fails.
                        string filePath = GetHtmlFilePath(AlertGroupCodesEnum.ResumeDigest);
                        string fileDigestParameters = ConfigurationManager.AppSettings["ResourcesFolderDigestNotificationsParameters"];
                        var skinList = new Dictionary<string, string>();
                        var cssList = new CustomList<string>();
                        // When the body file is missing, the decoded template is returned with
                        // $Content.Body$ and every other placeholder still in it.
                        if (File.Exists(filePath))
                        {
                            result = result.Replace("$Content.Body$", File.ReadAllText(filePath));
                            if (!string.IsNullOrEmpty(result))
                            {
                                // Skin of the digest's company; it picks both the header logo and
                                // the skin stylesheet.
                                skinList = GetSkinCode(companyCode);

                                // GetCss is called only when a skin name exists; otherwise cssList
                                // stays empty and no CSS is applied.
                                if (!string.IsNullOrEmpty(skinList[SkinCodeStr]))
                                {
                                    cssList = GetCss(skinList[SkinCodeStr]);
                                }

                                // MarketLogo contains $ApplicationBaseAddress[...]$ tokens of its
                                // own; they survive parameter substitution and are resolved in the
                                // base-address step below.
                                var digestParameters = new DigestParameters
                                {
                                    TopTitle = TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.DigestTopTitle, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.DigestTopTitle_DefaultValue),
                                    MarketLogo = string.Format("<a href=\"$ApplicationBaseAddress[literal:STS]${0}/Login.aspx\"><img src=\"$ApplicationBaseAddress[literal:StaticContent]$Skins/{1}/images/logo.png\" alt=\"logo\" height=\"56\" width=\"184\"></a>", skinList[SkinCodeUrlStr], skinList[SkinCodeStr]),
                                    HeaderTitle = TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.DigestHeaderMonthlyTitle, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.DigestHeaderMonthlyTitle_DefaultValue),
                                    MessageSense = TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.DigestOpportunityButton, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.DigestOpportunityButton_DefaultValue),
                                };

                                // Fills the counters and the four body sections from the
                                // ResumeDigest; each section is either filled or set to empty
                                // strings.
                                FillDigestParametersForResume(digestParameters, digest, skinList, language);

                                // The translated footer is used as a format string, with the
                                // current year as argument {0}.
                                digestParameters.FooterInfo = string.Format(TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.EmailFooter, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.EmailFooter_DefaultValue), DateTime.Now.Year);

                                // Maps DigestParameters property names to the placeholder text
                                // found in the template for this alert group. A missing parameters
                                // file gives an empty map and no replacements.
                                var parameters = LoadParameters(fileDigestParameters, AlertGroupCodesEnum.ResumeDigest);
                                foreach (var itemParameter in parameters.Keys)
                                {
                                    // Each parameter name is matched against a DigestParameters
                                    // property by exact name. Names with no matching property are
                                    // skipped, and a matched property must hold a string or the
                                    // cast throws.
                                    PropertyInfo propertyInfo = digestParameters.GetType().GetProperties().FirstOrDefault(itemObj => itemObj.Name == itemParameter);
                                    if (propertyInfo != null)
                                    {
                                        var itemValue = (string)propertyInfo.GetValue(digestParameters, null);
                                        // A null property value is passed to Replace, which then
                                        // removes the placeholder text from the result.
                                        result = result.Replace(parameters[itemParameter], itemValue);
                                    }
                                }
								
                                // Must run after parameter substitution, because the substituted
                                // values (logo, item links, see-more links) carry their own
                                // base-address tokens.
                                result = ReplaceBaseAddressesPlaceHolders(result);
                                EmailCssHelper.ReplaceCssOnContent(cssList, ref result);
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Same pipeline as HandleResumeBodyHtml, but the alert group comes from the digest item,
        /// the header title follows the periodicity, and only NewOpportunities codes get their body
        /// sections filled. A null AlertGroupId skips all of it and returns an empty string.
        /// </summary>
        string HandleBodyHtml(DigestNotificationItem digest, OpportunitiesDigest content, string language)
        {
            string result = string.Empty;

            if (digest.AlertGroupId != null)
            {
                EmailAlertGroupGetByIdResponseMessage alertGroupResponse;
                using (EventsServiceClient serviceProxy = new EventsServiceClient())
                {
                    EmailAlertGroupGetByIdRequestMessage alertGroupRequest = new EmailAlertGroupGetByIdRequestMessage(BusinessTransaction.CurrentContext)
                    {
                        Id = digest.AlertGroupId.Value
                    };

                    alertGroupResponse = serviceProxy.EmailAlertGroupGetById(alertGroupRequest);
                }
                if (alertGroupResponse != null && alertGroupResponse.QueryResult != null)
                {
                    if (alertGroupResponse.QueryResult.TemplateId != null)
                    {
                        var templateId = alertGroupResponse.QueryResult.TemplateId.Value;

                        GetEmailTemplateGetHtmlCodeByIdResponseMessage templateResponse;
                        using (var templateProxy = new EventsServiceClient())
                        {
                            GetEmailTemplateGetHtmlCodeByIdRequestMessage templateRequest = new GetEmailTemplateGetHtmlCodeByIdRequestMessage(BusinessTransaction.CurrentContext)
                            {
                                QueryParameters = new GetEmailTemplateGetHtmlCodeByIdQueryParametersDataContract()
                                {
                                    Id = templateId,
                                    LanguageCode = language
                                }
                            };

                            templateResponse = templateProxy.GetEmailTemplateGetHtmlCodeById(templateRequest);
                        }

                        // As in the resume body, the fallback to the context language happens only
                        // when the response itself is null.
                        if (templateResponse == null)
                        {
                            using (var templateProxy = new EventsServiceClient())
                            {
                                GetEmailTemplateGetHtmlCodeByIdRequestMessage templateRequest = new GetEmailTemplateGetHtmlCodeByIdRequestMessage(BusinessTransaction.CurrentContext)
                                {
                                    QueryParameters = new GetEmailTemplateGetHtmlCodeByIdQueryParametersDataContract()
                                    {
                                        Id = templateId,
                                        LanguageCode = BusinessTransaction.CurrentContext.GetLanguageCode()
                                    }
                                };

                                templateResponse = templateProxy.GetEmailTemplateGetHtmlCodeById(templateRequest);
                            }
                        }

                        if(templateResponse != null && templateResponse.QueryResult != null)
                        {
                            result = HttpUtility.HtmlDecode(templateResponse.QueryResult.HtmlCode);
                        
                            // Throws for alert group codes other than the NewOpportunities pair
                            // and ResumeDigest, or when the matching setting is empty.
                            string filePath = GetHtmlFilePath(digest.AlertGroupCode);
                            string fileDigestParameters = ConfigurationManager.AppSettings["ResourcesFolderDigestNotificationsParameters"];
                            var skinList = new Dictionary<string, string>();
                            var cssList = new CustomList<string>();
                            if (File.Exists(filePath))
                            {
                                result = result.Replace("$Content.Body$", File.ReadAllText(filePath));
                                if (!string.IsNullOrEmpty(result))
                                {
                                    skinList = GetSkinCode(digest.CompanyCode);

                                    if (!string.IsNullOrEmpty(skinList[SkinCodeStr]))
                                    {
                                        cssList = GetCss(skinList[SkinCodeStr]);
                                    }

                                    var digestParameters = new DigestParameters
                                    {
                                        TopTitle = TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.DigestTopTitle, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.DigestTopTitle_DefaultValue),
                                        MarketLogo = string.Format("<a href=\"$ApplicationBaseAddress[literal:STS]${0}/Login.aspx\"><img src=\"$ApplicationBaseAddress[literal:StaticContent]$Skins/{1}/images/logo.png\" alt=\"logo\" height=\"56\" width=\"184\"></a>", skinList[SkinCodeUrlStr], skinList[SkinCodeStr])
                                    };

                                    // No default case: any other periodicity leaves HeaderTitle
                                    // unset.
                                    switch (digest.Periciodity)
                                    {
                                        case PericiodityEnum.Daily:
                                            digestParameters.HeaderTitle = TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.DigestHeaderDailyTitle, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.DigestHeaderDailyTitle_DefaultValue);
                                            break;
                                        case PericiodityEnum.Weekly:
                                            digestParameters.HeaderTitle = TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.DigestHeaderWeeklyTitle, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.DigestHeaderWeeklyTitle_DefaultValue);
                                            break;
                                        case PericiodityEnum.Monthly:
                                            digestParameters.HeaderTitle = TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.DigestHeaderMonthlyTitle, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.DigestHeaderMonthlyTitle_DefaultValue);
                                            break;
                                    }

                                    digestParameters.MessageSense = TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.DigestOpportunityButton, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.DigestOpportunityButton_DefaultValue);

                                    // Other alert group codes leave the counter and body
                                    // parameters unset, so their placeholders are replaced with
                                    // null and removed.
                                    switch (digest.AlertGroupCode)
                                    {
                                        case AlertGroupCodesEnum.NewOpportunities:
                                        case AlertGroupCodesEnum.NewOpportunitiesGlobal:
                                            FillDigestParametersForNewOpportunities(digestParameters, content, skinList, language);
                                            break;
                                    }

                                    digestParameters.FooterInfo = string.Format(TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.EmailFooter, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.EmailFooter_DefaultValue), DateTime.Now.Year);

                                    // Parameters are looked up under the element named after the
                                    // alert group code, so NewOpportunities and
                                    // NewOpportunitiesGlobal read different sections of the same
                                    // file.
                                    var parameters = LoadParameters(fileDigestParameters, digest.AlertGroupCode);
                                    foreach (var itemParameter in parameters.Keys)
                                    {
                                        PropertyInfo propertyInfo = digestParameters.GetType().GetProperties().FirstOrDefault(itemObj => itemObj.Name == itemParameter);
                                        if (propertyInfo != null)
                                        {
                                            var itemValue = (string)propertyInfo.GetValue(digestParameters, null);
                                            result = result.Replace(parameters[itemParameter], itemValue);
                                        }
                                    }

                                    result = ReplaceBaseAddressesPlaceHolders(result);
                                    EmailCssHelper.ReplaceCssOnContent(cssList, ref result);
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Resolves every base-address token in the HTML. Each distinct token, compared ignoring
        /// case, is resolved once, through its marketplace, through the company's marketplace, or
        /// by application name only, with a fallback to the configured marketplace and finally to
        /// the default address. All occurrences are then replaced in one pass per token.
        /// </summary>
        private string ReplaceBaseAddressesPlaceHolders(string pBody)
        {
            // Case-insensitive, so tokens that differ only in letter case share one resolved
            // value.
            var placeHolderValuesDictionary = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
            // Case-sensitive and in order of first occurrence; each spelling of a token is listed
            // once so the replacement loop covers every variant.
            var usedPlaceholdersList = new LinkedList<string>();
            // Per-call cache of company code to marketplace configuration code, so several tokens
            // naming the same company trigger one companies-service call.
            var companyMarketplaceCodeDictionary = new Dictionary<string, string>();
            foreach (Match match in BASE_ADDRESS_PLACEHOLDER_REGEX.Matches(pBody))
            {
                //Check if regex matches are already in the dictionary. If not then
                //trying to get the value. If the value cannot be gotten, default
                //base address is used.
                if (!placeHolderValuesDictionary.ContainsKey(match.Value))
                {
                    // Splits the token into application name and an optional company or
                    // marketplace value; for example, [literal:BusinessLine] gives only
                    // ApplicationName "BusinessLine".
                    var matchSearchParameters = ParsePlaceholderExpression(match.Value);
                    string searchResultBaseAddress;
                    // A new applications client is opened for each distinct token, not for each
                    // occurrence.
                    using (var applicationsServiceProxy = new ApplicationsServiceClient())
                    {
                        // Order of precedence: an explicit marketplace code, then no company code
                        // (application name only), then the company's marketplace configuration
                        // code.
                        if (!string.IsNullOrWhiteSpace(matchSearchParameters.MarketplaceCode))
                        {
                            searchResultBaseAddress = applicationsServiceProxy.GetCachedApplicationBaseAddressByMarketplace(
                                matchSearchParameters.ApplicationName, matchSearchParameters.MarketplaceCode);
                        }
                        else if (string.IsNullOrWhiteSpace(matchSearchParameters.CompanyCode))
                        {
                            searchResultBaseAddress = applicationsServiceProxy.GetCachedApplicationBaseAddressByApplicationName(
                                matchSearchParameters.ApplicationName);
                        }
                        else
                        {
                            if (!companyMarketplaceCodeDictionary.ContainsKey(matchSearchParameters.CompanyCode))
                            {
                                companyMarketplaceCodeDictionary.Add(
                                    matchSearchParameters.CompanyCode,
                                    GetCompanyMarketplaceConfigurationCode(matchSearchParameters.CompanyCode));
                            }

                            searchResultBaseAddress = applicationsServiceProxy.GetCachedApplicationBaseAddressByMarketplace(
                                matchSearchParameters.ApplicationName, companyMarketplaceCodeDictionary[matchSearchParameters.CompanyCode]);
                        }

                        // A null or empty first result triggers a second lookup against the
                        // MarketplaceName app setting.
                        if (string.IsNullOrEmpty(searchResultBaseAddress))
                        {
                            searchResultBaseAddress = applicationsServiceProxy.GetCachedApplicationBaseAddressByMarketplace(
                                matchSearchParameters.ApplicationName, ConfigurationManager.AppSettings["MarketplaceName"]);
                        }
                    }

                    var baseAddressToUseInPage = DefaultApplicationBaseAddress;
                    // Only null falls back to the default here; an empty string from the second
                    // lookup is kept as the base address.
                    if (searchResultBaseAddress != null)
                    {
                        baseAddressToUseInPage = searchResultBaseAddress;
                    }
                    else
                    {
                        LogHelper.Instance.Warn(string.Format(
                                "Could not load base address for application with name '{0}' and company code '{1}'. Using default base address '{2}'",
                                matchSearchParameters.ApplicationName,
                                matchSearchParameters.CompanyCode,
                                DefaultApplicationBaseAddress));
                    }

                    // Cached under the exact matched text; later matches that differ only in case
                    // hit this entry through the case-insensitive comparer.
                    placeHolderValuesDictionary.Add(match.Value, baseAddressToUseInPage);
                }

                if (!usedPlaceholdersList.Contains(match.Value))
                {
                    usedPlaceholdersList.AddLast(match.Value);
                }
            }

            var emailContentBuilder = new StringBuilder(pBody);
            foreach (var usedPlaceholder in usedPlaceholdersList)
            {
                // StringBuilder.Replace swaps every occurrence of this exact, case-sensitive
                // spelling, which is why each spelling has its own entry in the list.
                emailContentBuilder.Replace(usedPlaceholder, placeHolderValuesDictionary[usedPlaceholder]);
            }

            return emailContentBuilder.ToString();
        }

        /// <summary>
        /// Returns the company's marketplace configuration code for the PortalCode app setting, or
        /// null when the code is blank, the call gives no result or the returned code is blank.
        /// </summary>
        private static string GetCompanyMarketplaceConfigurationCode(string pCompanyCode)
        {
            if (!string.IsNullOrWhiteSpace(pCompanyCode))
            {
                GetCompanyMarketplaceConfigurationCodeResponseMessage codeResponse;
                using (var companiesServiceProxy = new CompaniesServiceClient())
                {
                    codeResponse = companiesServiceProxy.GetCompanyMarketplaceConfigurationCode(new GetCompanyMarketplaceConfigurationCodeRequestMessage(BusinessTransaction.CurrentContext)
                    {
                        CompanyCode = pCompanyCode,
                        PortalCode = ConfigurationManager.AppSettings["PortalCode"]
                    });
                }

                if (codeResponse != null && codeResponse.QueryResult != null && !string.IsNullOrWhiteSpace(codeResponse.QueryResult.MarketplaceConfigurationCode))
                {
                    return codeResponse.QueryResult.MarketplaceConfigurationCode;
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the text between the first '[' and the first ']' and splits it on commas. The
        /// first argument's value becomes ApplicationName; later ones go to MarketplaceCode when
        /// the flag is set and to CompanyCode otherwise. For example,
        /// [literal:BusinessLine,parameter:Abc] gives ApplicationName "BusinessLine" and
        /// CompanyCode "Abc".
        /// </summary>
        private static ApplicationBaseAddressSearchParameters ParsePlaceholderExpression(string pBaseAddressPlaceHolder)
        {
            var parameters = new ApplicationBaseAddressSearchParameters();
            var placeholderParametersStartPosition = pBaseAddressPlaceHolder.IndexOf('[');
            // The regex forbids ']' inside the brackets, so the first ']' is always the closing
            // one; the length is the gap between the two brackets.
            var rawParameters = pBaseAddressPlaceHolder.Substring(placeholderParametersStartPosition + 1, pBaseAddressPlaceHolder.IndexOf(']') - placeholderParametersStartPosition - 1).Split(',');

            //The firstMessageReceiverCompany and userDefaultMarketplace() parameters are not supported.
            for (var i = 0; i < rawParameters.Length; i++)
            {
                bool userDefaultMarketplace;
                // The part before ':' is dropped, so the "parameter" and "literal" kinds yield
                // their text in the same way.
                string parameterValue = GetBaseAddressParameterValue(rawParameters[i], out userDefaultMarketplace);
                if (i == 0)
                {
                    //ApplicationName is the first parameter
                    parameters.ApplicationName = parameterValue;
                }
                else if (userDefaultMarketplace)
                {
                    parameters.MarketplaceCode = parameterValue;
                }
                else
                {
                    parameters.CompanyCode = parameterValue;
                }
            }

            return parameters;
        }

        /// <summary>
        /// Returns the text after the first ':' of one argument, or null with a logged warning when
        /// there is none, as for firstMessageReceiverCompany or userDefaultMarketplace(...). The
        /// out flag is set to false at the start, before any other step.
        /// </summary>
        private static string GetBaseAddressParameterValue(string pBaseAddressParameter, out bool pUserDefaultMarketplace)
        {
            pUserDefaultMarketplace = false;
            // For example, "literal:StaticContent" gives "StaticContent".
            var parameterValueStart = pBaseAddressParameter.IndexOf(':');
            if (parameterValueStart != -1)
            {
                return pBaseAddressParameter.Substring(parameterValueStart + 1);
            }

            LogHelper.Instance.Warn(string.Format("Could not extract base address parameters from value '{0}'", pBaseAddressParameter));
            return null;
        }

        /// <summary>
        /// Fills the resume-specific DigestParameters: five counters with their translated labels,
        /// then four sections (invitations, category opportunities, suggested opportunities and
        /// awards). Each section shows up to five rows and adds a see-more link only when the list
        /// holds more than five; an empty list sets its header, body and link to empty strings.
        /// </summary>
        static void FillDigestParametersForResume(DigestParameters digestParameters, ResumeDigest contentData, Dictionary<string, string> skinList, string language)
        {
            var item = contentData;

            // Counters are formatted with the invariant culture so numbers look the same whatever
            // the thread culture.
            digestParameters.InvitesTotal = item.NumberOfInvites.ToString(CultureInfo.InvariantCulture);
            digestParameters.InvitesDesc = TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.InvitesCounter, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.InvitesCounter_DefaultValue);



            digestParameters.OpportunitiesAccessTotal = item.NumberOfOpportunitiesWithAccess.ToString(CultureInfo.InvariantCulture);
            digestParameters.OpportunitiesAccessDesc = TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.InvitesWithAccessCounter, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.InvitesWithAccessCounter_DefaultValue);

            digestParameters.OpportunitiesTotal = item.TotalOpportunities.ToString(CultureInfo.InvariantCulture);
            digestParameters.OpportunitiesTotalDesc = TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.TotalOpportunitiesCounter, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.TotalOpportunitiesCounter_DefaultValue);

            digestParameters.AwardsTotal = item.NumberOfAwards.ToString(CultureInfo.InvariantCulture);
            digestParameters.AwardsTotalDesc = TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.AwardsTotalDesc, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.AwardsTotalDesc_DefaultValue);

            digestParameters.OpportunitiesInEditionTotal = item.NumberOfProposalsInEdition.ToString(CultureInfo.InvariantCulture);
            digestParameters.OpportunitiesInEditionTotalDesc = TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.OpportunitiesInEditionTotalDesc, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.OpportunitiesInEditionTotalDesc_DefaultValue);

            #region Body

            #region InvitationsToSelect
            if (item.OpportunitesWithInvite.Any())
            {
                // The translated title is a format string that takes the invite counter, not the
                // length of the list.
                digestParameters.InvitationsHeader = string.Format(TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.InvitesTitle, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.InvitesTitle_DefaultValue), item.NumberOfInvites);

                // Rows are appended with += to the parameter, so each section concatenates up to
                // five HTML tables.
                foreach (var newItem in item.OpportunitesWithInvite.Take(5))
                {
                    digestParameters.InvitationsBody += GetBodyContent(newItem, skinList[SkinCodeStr], language);
                }

                // The see-more link points to the contract notice management page; its
                // base-address token is resolved later, in ReplaceBaseAddressesPlaceHolders.
                digestParameters.SeeMoreMessageInvitations = item.OpportunitesWithInvite.Count > 5 ? string.Format("<div style=\"position:relative;\"><a style=\"position:absolute;margin-left:80%;\" href=\"$ApplicationBaseAddress[literal:BusinessLine]$Tendering/ContractNoticeManagement/Index\">{0}</a></div>", TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.SeeMoreMessage, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.SeeMoreMessage_DefaultValue)) : string.Empty;
            }
            else
            {
                digestParameters.InvitationsHeader = string.Empty;
                digestParameters.InvitationsBody = string.Empty;
                digestParameters.SeeMoreMessageInvitations = string.Empty;
            }
            #endregion

            #region OpportunitiesInCategory

            if (item.OpportunitesByCategory.Any())
            {
                // Unlike the invitations header, this one is formatted with the number of items in
                // the list.
                digestParameters.OpportunitiesInCategoriesHeader = string.Format(TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.InvitesWithAccessTitle, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.InvitesWithAccessTitle_DefaultValue), item.OpportunitesByCategory.Count());

                foreach (var newItem in item.OpportunitesByCategory.Take(5))
                {
                    digestParameters.OpportunitiesInCategoriesBody += GetBodyContent(newItem, skinList[SkinCodeStr], language);
                }

                digestParameters.SeeMoreMessageInCategories = item.OpportunitesByCategory.Count > 5 ? string.Format("<div style=\"position:relative;\"><a style=\"position:absolute;margin-left:80%;\" href=\"$ApplicationBaseAddress[literal:BusinessLine]$Tendering/ContractNoticeManagement/Index\">{0}</a></div>", TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.SeeMoreMessage, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.SeeMoreMessage_DefaultValue)) : string.Empty;
            }
            else
            {
                digestParameters.OpportunitiesInCategoriesHeader = string.Empty;
                digestParameters.OpportunitiesInCategoriesBody = string.Empty;
                digestParameters.SeeMoreMessageInCategories = string.Empty;
            }
            #endregion

            #region OtherOpportunities
            // Suggested opportunities use the shorter row from GetOthersBodyContent, without logo
            // or action links.
            if (item.SuggestedOpportunites.Any())
            {
                digestParameters.OthersOpportunitiesHeader = TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.TotalOpportunitiesTitle, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.TotalOpportunitiesTitle_DefaultValue);

                foreach (var newItem in item.SuggestedOpportunites.Take(5))
                {
                    digestParameters.OthersOpportunitiesBody += GetOthersBodyContent(newItem, language);
                }

                digestParameters.SeeMoreMessageOpportunities = item.SuggestedOpportunites.Count > 5 ? string.Format("<div style=\"position:relative;\"><a style=\"position:absolute;margin-left:80%;\" href=\"$ApplicationBaseAddress[literal:BusinessLine]$Tendering/ContractNoticeManagement/Index\">{0}</a></div>", TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.SeeMoreMessage, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.SeeMoreMessage_DefaultValue)) : string.Empty;
            }
            else
            {
                digestParameters.OthersOpportunitiesHeader = string.Empty;
                digestParameters.OthersOpportunitiesBody = string.Empty;
                digestParameters.SeeMoreMessageOpportunities = string.Empty;
            }
            #endregion

            #region Awards
            // Awards appear only in the resume digest; FillDigestParametersForNewOpportunities has
            // no awards section.
            if (item.Awards.Any())
            {
                digestParameters.AwardsHeader = TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.AwardsTitle, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.AwardsTitle_DefaultValue);
                foreach (var newItem in item.Awards.Take(5))
                {
                    // Award rows use the full row layout, logo included, like invitations and
                    // category opportunities.
                    digestParameters.AwardsBody += GetBodyContent(newItem, skinList[SkinCodeStr], language);
                }

                digestParameters.SeeMoreAwards = item.Awards.Count > 5 ? string.Format("<div style=\"position:relative;\"><a style=\"position:absolute;margin-left:80%;\" href=\"$ApplicationBaseAddress[literal:BusinessLine]$Tendering/ContractNoticeManagement/Index\">{0}</a></div>", TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.SeeMoreMessage, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.SeeMoreMessage_DefaultValue)) : string.Empty;
            }
            else
            {
                digestParameters.AwardsHeader = string.Empty;
                digestParameters.AwardsBody = string.Empty;
                digestParameters.SeeMoreAwards = string.Empty;
            }
            #endregion

            #endregion
        }

        /// <summary>
        /// Daily/Weekly counterpart of FillDigestParametersForResume: the same counters except
        /// awards and proposals, and three sections, with OtherOpportunites in place of suggested
        /// opportunities. It uses the same five-row limit and see-more rule.
        /// </summary>
        static void FillDigestParametersForNewOpportunities(DigestParameters digestParameters, OpportunitiesDigest contentData, Dictionary<string, string> skinList, string language)
        {

            var item = contentData;

            digestParameters.InvitesTotal = item.NumberOfInvites.ToString(CultureInfo.InvariantCulture);
            digestParameters.InvitesDesc = TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.InvitesCounter, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.InvitesCounter_DefaultValue);

            digestParameters.OpportunitiesAccessTotal = item.NumberOfOpportunitiesWithAccess.ToString(CultureInfo.InvariantCulture);
            digestParameters.OpportunitiesAccessDesc = TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.InvitesWithAccessCounter, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.InvitesWithAccessCounter_DefaultValue);

            digestParameters.OpportunitiesTotal = item.TotalOpportunities.ToString(CultureInfo.InvariantCulture);
            digestParameters.OpportunitiesTotalDesc = TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.TotalOpportunitiesCounter, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.TotalOpportunitiesCounter_DefaultValue);
           
            #region Body
            #region InvitationsToSelect
            // Reads Count directly, so the invitation list from OpportunitiesDigest must not be
            // null when no invitations were fetched.
            if (item.OpportunitesWithInvite.Count > 0)
            {
                digestParameters.InvitationsHeader = string.Format(TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.InvitesTitle, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.InvitesTitle_DefaultValue), item.NumberOfInvites);

                foreach (var newItem in item.OpportunitesWithInvite.Take(5))
                {
                    digestParameters.InvitationsBody += GetBodyContent(newItem, skinList[SkinCodeStr], language);
                }

                digestParameters.SeeMoreMessageInvitations = item.OpportunitesWithInvite.Count > 5 ? string.Format("<div style=\"position:relative;\"><a style=\"position:absolute;margin-left:80%;\" href=\"$ApplicationBaseAddress[literal:BusinessLine]$Tendering/ContractNoticeManagement/Index\">{0}</a></div>", TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.SeeMoreMessage, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.SeeMoreMessage_DefaultValue)) : string.Empty;
            }
            else
            {
                digestParameters.InvitationsHeader = string.Empty;
                digestParameters.InvitationsBody = string.Empty;
                digestParameters.SeeMoreMessageInvitations = string.Empty;
            }
            #endregion

            #region OpportunitiesInCategory
            if (item.OpportunitesByCategory.Count > 0)
            {
                digestParameters.OpportunitiesInCategoriesHeader = string.Format(TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.InvitesWithAccessTitle, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.InvitesWithAccessTitle_DefaultValue), item.OpportunitesByCategory.Count());

                foreach (var newItem in item.OpportunitesByCategory.Take(5))
                {
                    digestParameters.OpportunitiesInCategoriesBody += GetBodyContent(newItem, skinList[SkinCodeStr], language);
                }

                digestParameters.SeeMoreMessageInCategories = item.OpportunitesByCategory.Count > 5 ? string.Format("<div style=\"position:relative;\"><a style=\"position:absolute;margin-left:80%;\" href=\"$ApplicationBaseAddress[literal:BusinessLine]$Tendering/ContractNoticeManagement/Index\">{0}</a></div>", TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.SeeMoreMessage, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.SeeMoreMessage_DefaultValue)) : string.Empty;
            }
            else
            {
                digestParameters.OpportunitiesInCategoriesHeader = string.Empty;
                digestParameters.OpportunitiesInCategoriesBody = string.Empty;
                digestParameters.SeeMoreMessageInCategories = string.Empty;
            }
            #endregion

            #region OtherOpportunities
            // The other-opportunities list is already cut to five in SendItem before it reaches
            // this check.
            if (item.OtherOpportunites.Count > 0)
            {
                digestParameters.OthersOpportunitiesHeader = TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.TotalOpportunitiesTitle, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.TotalOpportunitiesTitle_DefaultValue);

                foreach (var newItem in item.OtherOpportunites.Take(5))
                {
                    digestParameters.OthersOpportunitiesBody += GetOthersBodyContent(newItem, language);
                }

                digestParameters.SeeMoreMessageOpportunities = item.OtherOpportunites.Count > 5 ? string.Format("<div style=\"position:relative;\"><a style=\"position:absolute;margin-left:80%;\" href=\"$ApplicationBaseAddress[literal:BusinessLine]$Tendering/ContractNoticeManagement/Index\">{0}</a></div>", TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.SeeMoreMessage, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.SeeMoreMessage_DefaultValue)) : string.Empty;
            }
            else
            {
                digestParameters.OthersOpportunitiesHeader = string.Empty;
                digestParameters.OthersOpportunitiesBody = string.Empty;
                digestParameters.SeeMoreMessageOpportunities = string.Empty;
            }            
            #endregion
            #endregion
        }

        /// <summary>
        /// Maps an alert group code to the app setting that holds its body HTML file path. Any
        /// other code, or an empty setting, throws instead of returning an empty path.
        /// </summary>
        protected static string GetHtmlFilePath(AlertGroupCodesEnum alertGroupCode)
        {
            var result = String.Empty;
            switch (alertGroupCode)
            {
                case AlertGroupCodesEnum.NewOpportunities:
                case AlertGroupCodesEnum.NewOpportunitiesGlobal:
                    result = ConfigurationManager.AppSettings["ResourcesFolderDigestNotifications"];
                    break;
                case AlertGroupCodesEnum.ResumeDigest:
                    result = ConfigurationManager.AppSettings["DigestNotificationsSupplierResumeHTML"];
                    break;
            }

            if (string.IsNullOrEmpty(result))
            {
                throw new Exception("web.config file missing property.");
            }
            return result;
        }
        /// <summary>
        /// Converts an integer to AlertGroupCodesEnum, throwing when no member has that value
        /// instead of producing an undefined enum value.
        /// </summary>
        protected static AlertGroupCodesEnum GetAlertGroupCodeEnum(int alertGroupCode)
        {
            if (!Enum.IsDefined(typeof(AlertGroupCodesEnum), alertGroupCode))
            {
                throw new Exception("AlertGroupCodesEnum not found. Value does not exist in enum.");
            }

            return (AlertGroupCodesEnum)alertGroupCode;
        }
        /// <summary>
        /// The row's logo is shown only when the managing authority has a skin of its own, or the
        /// default skin is configured. The image is the authority's skin's logo.
        /// </summary>
        protected static string GetBodyContent(OpportunitiesDigestItem opportunitiesItem, string skinCode, string language)
        {
            var result = string.Empty;

            // One administration-service call per row, so a section of five rows costs five skin
            // lookups.
            var skins = GetSkinCode(opportunitiesItem.ManagingAuthorityCompanyCode);

            if (!string.IsNullOrEmpty(skins[SkinCodeStr]))
            {
                result =
                    string.Format("<img src=\"$ApplicationBaseAddress[literal:StaticContent]$Skins/{0}/images/logo.png\" alt=\"logo\" height=\"56\" width=\"184\">",
                    skins[SkinCodeStr]);
            }

            // Reference and description link to the same notice view page; the text is
            // HTML-encoded and the identifier goes into the query string as given.
            var referenceUrl =
                string.Format("<a href=\"$ApplicationBaseAddress[literal:BusinessLine]$Tendering/ContractNoticeView/Index?notice={0}\">{1}</a>",
                opportunitiesItem.RequestUniqueIdentifier, HttpUtility.HtmlEncode(opportunitiesItem.RequestReference));

            var descriptionUrl =
                string.Format("<a href=\"$ApplicationBaseAddress[literal:BusinessLine]$Tendering/ContractNoticeView/Index?notice={0}\">{1}</a>",
                opportunitiesItem.RequestUniqueIdentifier, HttpUtility.HtmlEncode(opportunitiesItem.RequestDescription));

            var buttonMakeInterest =
                string.Format("<a href=\"$ApplicationBaseAddress[literal:BusinessLine]$Tendering/ContractNoticeView/Index?notice={0}\">{1}</a>",
                opportunitiesItem.RequestUniqueIdentifier, TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.MakeInterest, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.MakeInterest_DefaultValue));

            var buttonMakeFavorite =
                string.Format("<a href=\"$ApplicationBaseAddress[literal:BusinessLine]$Tendering/ContractNoticeManagement/Index\">{0}</a>",
                TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.MakeFavorite, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.MakeFavorite_DefaultValue));

            // In the custom format "dd/M/yyyy", '/' is the current culture's date separator, so
            // day 5 of month 3 shows as 05/3 followed by the year, with dots instead of slashes
            // under a culture that uses them.
            var expirationDate = TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.ExpirationDate, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.ExpirationDate_DefaultValue) + ": " + opportunitiesItem.ExpirationDate.ToString("dd/M/yyyy");
            var publishingDate = TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.PublicationDate, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.PublicationDate_DefaultValue) + ": " + opportunitiesItem.PublishingDate.ToString("dd/M/yyyy");
            // Three columns: logo (60px), authority with procedure, reference and description,
            // location and dates (380px), and the two action links (150px). An empty logo leaves
            // the first cell blank.
            var body = string.Format(
                "<table style=\"height:60px; border-collapse:collapse; table-layout:fixed;\" border=\"0\" cellspacing=\"0\" cellpadding=\"0\"><tr style=\"height:60px;\"><td style=\"height:60px;width:60px;\">{0}</td><td style=\"height:60px;width:380px;\"><p class=\"emailparagraph\"><b>{1}</b>&nbsp;{2}</p><p class=\"emailparagraph\">{3}&nbsp;|&nbsp;{4}</p><p class=\"emailparagraph\">{5}&nbsp;{6}&nbsp;{7}</p></td><td style=\"height:60px;width:150px;\"><p class=\"emailparagraph\">{8}&nbsp;{9}</p></td></tr></table>",
                result, HttpUtility.HtmlEncode(opportunitiesItem.ManagingAuthorityName), HttpUtility.HtmlEncode(opportunitiesItem.ProcedureType),
                referenceUrl, descriptionUrl, HttpUtility.HtmlEncode(opportunitiesItem.FullLocation),
                publishingDate, expirationDate, buttonMakeInterest, buttonMakeFavorite);
            return body;
        }

        /// <summary>
        /// ResumeDigestItem overload with the same layout, used by FillDigestParametersForResume.
        /// </summary>
        private static string GetBodyContent(ResumeDigestItem resumeItem, string skinCode, string language)
        {
            var result = string.Empty;

            var skins = GetSkinCode(resumeItem.ManagingAuthorityCompanyCode);

            if (!string.IsNullOrEmpty(skins[SkinCodeStr]))
            {
                result =
                    string.Format("<img src=\"$ApplicationBaseAddress[literal:StaticContent]$Skins/{0}/images/logo.png\" alt=\"logo\" height=\"56\" width=\"184\">",
                    skins[SkinCodeStr]);
            }

            var referenceUrl =
                string.Format("<a href=\"$ApplicationBaseAddress[literal:BusinessLine]$Tendering/ContractNoticeView/Index?notice={0}\">{1}</a>",
                resumeItem.RequestUniqueIdentifier, HttpUtility.HtmlEncode(resumeItem.RequestReference));

            var descriptionUrl =
                string.Format("<a href=\"$ApplicationBaseAddress[literal:BusinessLine]$Tendering/ContractNoticeView/Index?notice={0}\">{1}</a>",
                resumeItem.RequestUniqueIdentifier, HttpUtility.HtmlEncode(resumeItem.RequestDescription));

            var buttonMakeInterest =
                string.Format("<a href=\"$ApplicationBaseAddress[literal:BusinessLine]$Tendering/ContractNoticeView/Index?notice={0}\">{1}</a>",
                resumeItem.RequestUniqueIdentifier, TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.MakeInterest, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.MakeInterest_DefaultValue));

            var buttonMakeFavorite =
                string.Format("<a href=\"$ApplicationBaseAddress[literal:BusinessLine]$Tendering/ContractNoticeManagement/Index\">{0}</a>",
                TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.MakeFavorite, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.MakeFavorite_DefaultValue));

            var expirationDate = TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.ExpirationDate, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.ExpirationDate_DefaultValue) + ": " + resumeItem.ExpirationDate.ToString("dd/M/yyyy");
            var publishingDate = TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.PublicationDate, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.PublicationDate_DefaultValue) + ": " + resumeItem.PublishingDate.ToString("dd/M/yyyy");
            var body = string.Format(
                "<table style=\"height:60px; border-collapse:collapse; table-layout:fixed;\" border=\"0\" cellspacing=\"0\" cellpadding=\"0\"><tr style=\"height:60px;\"><td style=\"height:60px;width:60px;\">{0}</td><td style=\"height:60px;width:380px;\"><p class=\"emailparagraph\"><b>{1}</b>&nbsp;{2}</p><p class=\"emailparagraph\">{3}&nbsp;|&nbsp;{4}</p><p class=\"emailparagraph\">{5}&nbsp;{6}&nbsp;{7}</p></td><td style=\"height:60px;width:150px;\"><p class=\"emailparagraph\">{8}&nbsp;{9}</p></td></tr></table>",
                result, HttpUtility.HtmlEncode(resumeItem.ManagingAuthorityName), HttpUtility.HtmlEncode(resumeItem.ProcedureType),
                referenceUrl, descriptionUrl, HttpUtility.HtmlEncode(resumeItem.FullLocation),
                publishingDate, expirationDate, buttonMakeInterest, buttonMakeFavorite);
            return body;
        }

        /// <summary>
        /// Compact row for other opportunities: one 590px cell with reference, description,
        /// location and dates, and no logo, authority or action links.
        /// </summary>
        private static string GetOthersBodyContent(OpportunitiesDigestItem opportunitiesItem, string language)
        {
            var referenceUrl =
                string.Format("<a href=\"$ApplicationBaseAddress[literal:BusinessLine]$Tendering/ContractNoticeView/Index?notice={0}\">{1}</a>",
                opportunitiesItem.RequestUniqueIdentifier, HttpUtility.HtmlEncode(opportunitiesItem.RequestReference));

            var descriptionUrl =
                string.Format("<a href=\"$ApplicationBaseAddress[literal:BusinessLine]$Tendering/ContractNoticeView/Index?notice={0}\">{1}</a>",
                opportunitiesItem.RequestUniqueIdentifier, HttpUtility.HtmlEncode(opportunitiesItem.RequestDescription));

            var expirationDate = TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.ExpirationDate, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.ExpirationDate_DefaultValue) + ": " + opportunitiesItem.ExpirationDate.ToString("dd/M/yyyy");

            var publishingDate = TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.PublicationDate, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.PublicationDate_DefaultValue) + ": " + opportunitiesItem.PublishingDate.ToString("dd/M/yyyy");

            var body = string.Format(
                "<table style=\"height:60px; border-collapse:collapse; table-layout:fixed;\" border=\"0\" cellspacing=\"0\" cellpadding=\"0\"><tr style=\"height:60px;\"><td style=\"height:60px;width:590px;\"><p class=\"emailparagraph\">{0}&nbsp;|&nbsp;{1}</p><p class=\"emailparagraph\">{2}&nbsp;{3}&nbsp;{4}</p></td></tr></table>",
                referenceUrl, descriptionUrl, HttpUtility.HtmlEncode(opportunitiesItem.FullLocation),
                publishingDate, expirationDate);
            return body;
        }

        /// <summary>
        /// ResumeDigestItem overload of the compact row, used for suggested opportunities in the
        /// resume digest.
        /// </summary>
        private static string GetOthersBodyContent(ResumeDigestItem resumeItem, string language)
        {
            var referenceUrl =
                string.Format("<a href=\"$ApplicationBaseAddress[literal:BusinessLine]$Tendering/ContractNoticeView/Index?notice={0}\">{1}</a>",
                resumeItem.RequestUniqueIdentifier, HttpUtility.HtmlEncode(resumeItem.RequestReference));

            var descriptionUrl =
                string.Format("<a href=\"$ApplicationBaseAddress[literal:BusinessLine]$Tendering/ContractNoticeView/Index?notice={0}\">{1}</a>",
                resumeItem.RequestUniqueIdentifier, HttpUtility.HtmlEncode(resumeItem.RequestDescription));

            var expirationDate = TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.ExpirationDate, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.ExpirationDate_DefaultValue) + ": " + resumeItem.ExpirationDate.ToString("dd/M/yyyy");

            var publishingDate = TranslatorManager.GetSpecificSentenceValue(DigestNotificationMessages.PublicationDate, language, SentenceTypeDataContract.PlainText, null, DigestNotificationMessages.PublicationDate_DefaultValue) + ": " + resumeItem.PublishingDate.ToString("dd/M/yyyy");

            var body = string.Format(
                "<table style=\"height:60px; border-collapse:collapse; table-layout:fixed;\" border=\"0\" cellspacing=\"0\" cellpadding=\"0\"><tr style=\"height:60px;\"><td style=\"height:60px;width:590px;\"><p class=\"emailparagraph\">{0}&nbsp;|&nbsp;{1}</p><p class=\"emailparagraph\">{2}&nbsp;{3}&nbsp;{4}</p></td></tr></table>",
                referenceUrl, descriptionUrl, HttpUtility.HtmlEncode(resumeItem.FullLocation),
                publishingDate, expirationDate);
            return body;
        }

        /// <summary>
        /// Returns an empty XDocument when the file does not exist, so callers see no elements
        /// instead of an exception.
        /// </summary>
        private static XDocument LoadXmlDocumentNodes(string filePath)
        {
            XDocument htmlDocument = new XDocument();

            if (!File.Exists(filePath)) return htmlDocument;

            // The reader is disposed once the document is loaded.
            using (XmlReader reader = XmlReader.Create(filePath))
            {
                htmlDocument = XDocument.Load(reader);
            }

            return htmlDocument;
        }

        /// <summary>
        /// Reads Parameter elements with Name and Value attributes under the element named after
        /// the alert group code. For example, a Parameter with Name "TopTitle" maps that property
        /// to its Value text in the template.
        /// </summary>
        private static Dictionary<string, string> LoadParameters(string filePath, AlertGroupCodesEnum alertGroupCode)
        {
            var document = LoadXmlDocumentNodes(filePath);
            // Descendants at both levels, so Parameter elements nested at any depth under any
            // element with that name count. A duplicate Name makes ToDictionary throw, and a
            // missing attribute throws a NullReferenceException.
            var parameters = document.Descendants(alertGroupCode.ToString()).Descendants("Parameter").ToDictionary(node => node.Attribute("Name").Value, node => node.Attribute("Value").Value);

            return parameters;
        }

        /// <summary>
        /// Returns a dictionary holding exactly the two skin keys. Both come from the company's
        /// skin code when the service supplies one; otherwise both come from the default skin app
        /// settings.
        /// </summary>
        private static Dictionary<string, string> GetSkinCode(string companyCode)
        {
            string skinCode = string.Empty;
            string skinCodeUrl = string.Empty;
            var skinList = new Dictionary<string, string>();

            GetCompanySkinCodeByCompanyCodeResponseMessage response;
            using (var serviceProxy = new AdministrationServiceClient())
            {
                GetCompanySkinCodeByCompanyCodeRequestMessage request =
                    new GetCompanySkinCodeByCompanyCodeRequestMessage(BusinessTransaction.CurrentContext)
                    {
                        CompanyCode = companyCode
                    };
                response = serviceProxy.GetCompanySkinCodeByCompanyCode(request);
            }

            if (response != null && response.QueryResult != null)
            {
                skinCode = response.QueryResult.SkinCode;
                // Both entries are set from the same SkinCode, so with a company skin the login
                // link segment and the image folder are equal.
                skinCodeUrl = response.QueryResult.SkinCode;
            }

            // The fallback is decided on skinCode alone, and then both values are replaced from
            // configuration.
            if (string.IsNullOrEmpty(skinCode))
            {
                skinCode = ConfigurationManager.AppSettings["DefaultApplicationSkinName"];
                skinCodeUrl = ConfigurationManager.AppSettings["DefaultApplicationSkinUrl"];
            }

            skinList.Add(SkinCodeStr, skinCode);
            skinList.Add(SkinCodeUrlStr, skinCodeUrl);

            return skinList;

        }

        /// <summary>
        /// Lists the stylesheets to inline: the default CSS first, then the skin's Styles.css. A
        /// file is added only if it exists, so the result can be empty.
        /// </summary>
        public CustomList<string> GetCss(string skinCode)
        {
            var result = new CustomList<string>();
            string defaultCss = ConfigurationManager.AppSettings["DefaultCssPath"];
            // Plain concatenation, so DefaultSkinPath needs its trailing separator: a root of
            // "root\" and skin "blue" give "root\Skins\blue\Static\Styles.css".
            string skinCss = string.Format("{0}Skins\\{1}\\Static\\Styles.css", ConfigurationManager.AppSettings["DefaultSkinPath"], skinCode);

            if (File.Exists(defaultCss))
            {
                result.Add(defaultCss);
            }

            if (File.Exists(skinCss))
            {
                result.Add(skinCss);
            }

            return result;
        }

        /// <summary>
        /// Title of the last interest that GetCategoriesByInterestList resolved. It is never reset,
        /// so when no interest resolves it keeps the value from an earlier call on the same
        /// instance.
        /// </summary>
        string InterestTitle = string.Empty;
        /// <summary>
        /// Collects tendering category ids for the company's interests. It takes the given interest
        /// ids, or every interest of the company when isGlobal is set or no id is non-zero; it
        /// resolves each interest's manually introduced categories to their current catalog version
        /// and adds every tendering category id returned for that code, norm and version.
        /// </summary>
        private EntityIdListDataRecord GetCategoriesByInterestList(List<long> interestList, bool isGlobal, string companyCode)
        {
            var categoriesIdsList = new EntityIdListDataRecord();

            var interestIdsList = new List<long>();
            // An empty list or one holding only zeros, such as [0, 0], counts as no explicit
            // interests and loads all the company's interests.
            if (isGlobal || interestList.Where(item => item != 0).Count() == 0)
            {
                var allInterestResult = new InterestGetByCompanyCodeResponseMessage();
                using (var serviceProxy = new InterestsServiceClient())
                {
                    InterestGetByCompanyCodeRequestMessage request = new InterestGetByCompanyCodeRequestMessage(BusinessTransaction.CurrentContext)
                    {
                        CompanyCode = companyCode
                    };
                    allInterestResult = serviceProxy.InterestGetByCompanyCode(request);
                }

                if (allInterestResult != null && allInterestResult.QueryResult != null)
                {
                    foreach (var item in allInterestResult.QueryResult.Items)
                    {
                        interestIdsList.Add(item.Id);
                    }
                }
            }
            else
            {
                // The given list is used as is, so [3, 0, 7] also looks up interest 0.
                interestIdsList = interestList;
            }
            foreach (var itemId in interestIdsList)
            {
                // One interests-service call per interest id, each with its own client.
                var interestResult = new InterestGetByIdResponseMessage();
                using (var serviceProxy = new InterestsServiceClient())
                {
                    InterestGetByIdRequestMessage request = new InterestGetByIdRequestMessage(BusinessTransaction.CurrentContext)
                    {
                        Id = itemId
                    };
                    interestResult = serviceProxy.InterestGetById(request);
                }

                if (interestResult != null && interestResult.QueryResult != null)
                {
                    // Overwritten on each resolved interest, so the mail shows the title of the
                    // last one in the list.
                    InterestTitle = interestResult.QueryResult.Title;

                    // Interests with no manually introduced categories add no ids.
                    if (interestResult.QueryResult.ManuallyIntroducedCategories != null)
                    {
                        foreach (var item in interestResult.QueryResult.ManuallyIntroducedCategories.ExistingEntities.Items)
                        {
                            // A category missing from the reference data cache is skipped without
                            // a tendering call.
                            CategoryRefData categoryRefData = CategoryRefDataCache.Instance.GetCurrentCatalogVersion(item.InterestCategoryCode, item.InterestCategoryTypeCode);
                            if (categoryRefData != null)
                            {
                                var tenderingCategoryResult = new GetCategoriesByCodeNormVersionResponseMessage();
                                using (var tenderingProxy = new TenderingServiceClient())
                                {
                                    GetCategoriesByCodeNormVersionRequestMessage tenderingRequest = new GetCategoriesByCodeNormVersionRequestMessage(BusinessTransaction.CurrentContext)
                                    {
                                        CategoryRefDataCode = categoryRefData.Code,
                                        CategoryRefDataNorm = categoryRefData.Norm,
                                        CategoryRefDataVersion = categoryRefData.Version
                                    };
                                    tenderingCategoryResult = tenderingProxy.GetCategoriesByCodeNormVersion(tenderingRequest);
                                }

                                if (tenderingCategoryResult != null && tenderingCategoryResult.QueryResult != null)
                                {
                                    // Ids are appended without removing duplicates, so categories
                                    // shared by several interests can appear more than once.
                                    tenderingCategoryResult.QueryResult.Items.Each(objItem => categoriesIdsList.Add(objItem.Id));
                                }
                            }
                        }
                    }
                }
            }

            // Returned to SendItem, where it is used only as CategoriesIdsList in the
            // possible-opportunities request.
            return categoriesIdsList;
        }
    }
}
