/*
 * Declares the data behind the opportunities digest mail. It holds the frequency and alert-group
 * enums, a notification record with a user's address, frequency and alert group, the per-notice
 * items, the two digest shapes that group those items with their counts, and the string values
 * filled into the mail's tokens. The types carry no logic. The two digest classes create their
 * lists in their constructors, so a fresh instance can be added to without null checks.
 */
using System;
using System.Collections.Generic;
using Fenlalio.CommonLibrary.Collections;

namespace AlneDex.Entities.Marketplace.Tendering
{
    /// <summary>
    /// The members have no explicit values, so Daily is 0, Weekly 1 and Monthly 2. Inserting or
    /// reordering members shifts these numbers for anything that stores or casts them.
    /// </summary>
    public enum PericiodityEnum
    {
        Daily,
        Weekly,
        Monthly
    }

    /// <summary>
    /// Explicit values starting at 1 keep each code stable under a cast; for example,
    /// (int)ResumeDigest is 3. The default value 0 matches no member.
    /// </summary>
    public enum AlertGroupCodesEnum
    {
        NewOpportunities = 1,
        NewOpportunitiesGlobal = 2,
        ResumeDigest = 3
    }

    public class DigestNotificationItem
    {
        public string UserEmail { get; set; }
        /// <summary>
        /// An item built without setting this property gets Daily, the value 0. AlertGroupCode, by
        /// contrast, defaults to 0, which names no member.
        /// </summary>
        public PericiodityEnum Periciodity { get; set; }
        public AlertGroupCodesEnum AlertGroupCode { get; set; }
        /// <summary>
        /// This property is nullable, so a missing group id is null rather than 0.
        /// </summary>
        public long? AlertGroupId { get; set; }
        public string InterestTitle { get; set; }
        public string CompanyCode { get; set; }
    }

    /// <summary>
    /// Holds a notice's fields for one row of the digest. Both dates are plain DateTime, so an
    /// unset date is DateTime.MinValue.
    /// </summary>
    public class OpportunitiesDigestItem
    {
        public string RequestUniqueIdentifier { get; set; }
        public string ManagingAuthorityCompanyCode { get; set; }
        public string ManagingAuthorityName { get; set; }
        public string ProcedureType { get; set; }
        public string RequestReference { get; set; }
        public string RequestDescription { get; set; }
        public string FullLocation { get; set; }
        public DateTime PublishingDate { get; set; }
        public DateTime ExpirationDate { get; set; }
    }

    /// <summary>
    /// Has the same members as OpportunitiesDigestItem but is a distinct type, so items move
    /// between the two only by copying each property.
    /// </summary>
    public class ResumeDigestItem
    {
        public string RequestUniqueIdentifier { get; set; }
        public string ManagingAuthorityCompanyCode { get; set; }
        public string ManagingAuthorityName { get; set; }
        public string ProcedureType { get; set; }
        public string RequestReference { get; set; }
        public string RequestDescription { get; set; }
        public string FullLocation { get; set; }
        public DateTime PublishingDate { get; set; }
        public DateTime ExpirationDate { get; set; }
    }

    public class OpportunitiesDigest
    {
        /// <summary>
        /// Creates the three lists so a fresh digest can be added to at once. The setters are
        /// public, so a list can still be replaced, or set to null, afterwards.
        /// </summary>
        public OpportunitiesDigest()
        {
            OpportunitesWithInvite = new EntityList<OpportunitiesDigestItem>();
            OpportunitesByCategory = new EntityList<OpportunitiesDigestItem>();
            OtherOpportunites = new EntityList<OpportunitiesDigestItem>();
        }

        public string OwnerCompanyCode { get; set; }
        /// <summary>
        /// The counts are separate fields, not derived from the lists. NumberOfInvites may
        /// therefore differ from OpportunitesWithInvite.Count, for instance when the list holds
        /// only a selection.
        /// </summary>
        public int NumberOfInvites { get; set; }
        public int NumberOfOpportunitiesWithAccess { get; set; }
        public int TotalOpportunities { get; set; }
        public EntityList<OpportunitiesDigestItem> OpportunitesWithInvite { get; set; }
        public EntityList<OpportunitiesDigestItem> OpportunitesByCategory { get; set; }
        public EntityList<OpportunitiesDigestItem> OtherOpportunites { get; set; }
    }

    public class ResumeDigest
    {
        /// <summary>
        /// Uses List rather than EntityList, unlike OpportunitiesDigest. All four lists, including
        /// Awards and SuggestedOpportunites, start empty.
        /// </summary>
        public ResumeDigest()
        {
            OpportunitesWithInvite = new List<ResumeDigestItem>();
            OpportunitesByCategory = new List<ResumeDigestItem>();
            Awards = new List<ResumeDigestItem>();
            SuggestedOpportunites = new List<ResumeDigestItem>();
        }

        public string OwnerCompanyCode { get; set; }
        public int NumberOfInvites { get; set; }
        public int NumberOfOpportunitiesWithAccess { get; set; }
        /// <summary>
        /// Besides the counts it shares with OpportunitiesDigest, this class holds the all-markets,
        /// awards and proposals-in-edition totals, again independent of the list sizes.
        /// </summary>
        public int NumberOfOpportunitiesAllMarkets { get; set; }
        public int NumberOfAwards { get; set; }
        public int NumberOfProposalsInEdition { get; set; }
        public int TotalOpportunities { get; set; }
        public List<ResumeDigestItem> OpportunitesWithInvite { get; set; }
        public List<ResumeDigestItem> OpportunitesByCategory { get; set; }
        public List<ResumeDigestItem> Awards { get; set; }
        public List<ResumeDigestItem> SuggestedOpportunites { get; set; }
    }

    /// <summary>
    /// The values put into a digest's body. The parameter file maps each property name to the
    /// token it replaces, so every property is a string.
    /// </summary>
    public class DigestParameters
    {
        /// <summary>
        /// Every value is text, so a count such as 3 is set as "3".
        /// </summary>
        public string TopTitle { get; set; }
        public string MarketLogo { get; set; }
        public string HeaderTitle { get; set; }
        public string MessageSense { get; set; }
        public string FooterInfo { get; set; }
        /// <summary>
        /// Each total pairs with a Desc label: InvitesTotal with InvitesDesc, and likewise for
        /// access, opportunities, awards and proposals in edition.
        /// </summary>
        public string InvitesTotal { get; set; }
        public string InvitesDesc { get; set; }
        public string OpportunitiesAccessTotal { get; set; }
        public string OpportunitiesAccessDesc { get; set; }
        public string OpportunitiesTotal { get; set; }
        public string OpportunitiesTotalDesc { get; set; }
        public string AwardsTotal { get; set; }
        public string AwardsTotalDesc { get; set; }
        public string OpportunitiesInEditionTotal { get; set; }
        public string OpportunitiesInEditionTotalDesc { get; set; }
        /// <summary>
        /// Four sections each repeat the same triple of header, body and see-more text:
        /// invitations, categories, other opportunities and awards.
        /// </summary>
        public string InvitationsHeader { get; set; }
        public string InvitationsBody { get; set; }
        public string SeeMoreMessageInvitations { get; set; }
        public string OpportunitiesInCategoriesHeader { get; set; }
        public string OpportunitiesInCategoriesBody { get; set; }
        public string SeeMoreMessageInCategories { get; set; }
        public string OthersOpportunitiesHeader { get; set; }
        public string OthersOpportunitiesBody { get; set; }
        public string SeeMoreMessageOpportunities { get; set; }
        public string AwardsHeader { get; set; }
        public string AwardsBody { get; set; }
        public string SeeMoreAwards { get; set; }
    }
}
