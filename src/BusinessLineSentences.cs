/*
 * Gathers, in one nested class, the sentence codes and English fallback texts for the
 * opportunities digest mail: the sender, a subject for each frequency plus a general one, the top
 * and per-frequency header titles, counter labels, section titles, action buttons, date labels and
 * the footer. Every code is the text DigestNotification. followed by the constant's own name. Each
 * code constant is directly followed by its fallback, so a new sentence is added as such a pair.
 */
namespace AlneDex.BLTemplate.Entities.Helpers
{
    /// <summary>
    /// Sentence codes looked up in the translator, each with the English text used when the
    /// translator has no value for the language asked.
    /// </summary>
    public static class BusinessLineSentences
    {
        /// <summary>
        /// The class holds only constants and serves as a naming scope. A code string must equal
        /// the key under which the translator stores the sentence, so renaming a constant is
        /// harmless, but editing its value cuts it off from any stored translations.
        /// </summary>
        public static class DigestNotificationMessages
        {
            /// <summary>
            /// These are const, so their values are compiled into every assembly that uses them; a
            /// changed value reaches another assembly only after that assembly is rebuilt. The
            /// sender address is itself a translatable sentence, so it can differ by language.
            /// </summary>
            public const string SenderEmail = "DigestNotification.SenderEmail";
            public const string SenderEmail_DefaultValue = "noreply@example.com";
            /// <summary>
            /// There is one subject for each of the three members of PericiodityEnum, and
            /// EmailSubject below is the general one.
            /// </summary>
            public const string DailyOpportunitiesDigestSubject = "DigestNotification.DailyOpportunitiesDigestSubject";
            public const string DailyOpportunitiesDigestSubject_DefaultValue = "Your daily opportunities digest";
            public const string WeeklyOpportunitiesDigestSubject = "DigestNotification.WeeklyOpportunitiesDigestSubject";
            public const string WeeklyOpportunitiesDigestSubject_DefaultValue = "Your weekly opportunities digest";
            public const string MonthlyResumeDigestSubject = "DigestNotification.MonthlyResumeDigestSubject";
            public const string MonthlyOpportunitiesDigestSubject_DefaultValue = "Your monthly activity summary";
            public const string EmailSubject = "DigestNotification.EmailSubject";
            public const string EmailSubject_DefaultValue = "Your opportunities digest";
            public const string DigestTopTitle = "DigestNotification.DigestTopTitle";
            public const string DigestTopTitle_DefaultValue = "Opportunities digest";
            /// <summary>
            /// As with the subjects, there is one header title per digest frequency, separate from
            /// the single top title above.
            /// </summary>
            public const string DigestHeaderDailyTitle = "DigestNotification.DigestHeaderDailyTitle";
            public const string DigestHeaderDailyTitle_DefaultValue = "Today's opportunities";
            public const string DigestHeaderWeeklyTitle = "DigestNotification.DigestHeaderWeeklyTitle";
            public const string DigestHeaderWeeklyTitle_DefaultValue = "This week's opportunities";
            public const string DigestHeaderMonthlyTitle = "DigestNotification.DigestHeaderMonthlyTitle";
            public const string DigestHeaderMonthlyTitle_DefaultValue = "This month's activity";
            public const string DigestOpportunityButton = "DigestNotification.DigestOpportunityButton";
            public const string DigestOpportunityButton_DefaultValue = "See all opportunities";
            public const string EmailFooter = "DigestNotification.EmailFooter";
            /// <summary>
            /// The fallback holds the format item {0}, so it needs string.Format with at least one
            /// argument. Shown without formatting, the literal {0} would appear in the mail.
            /// </summary>
            public const string EmailFooter_DefaultValue = "© {0} All rights reserved.";
            /// <summary>
            /// The counter labels carry no format item, unlike InvitesTitle and
            /// InvitesWithAccessTitle below, so a number is placed next to them rather than into
            /// them.
            /// </summary>
            public const string InvitesCounter = "DigestNotification.InvitesCounter";
            public const string InvitesCounter_DefaultValue = "Invitations";
            public const string InvitesWithAccessCounter = "DigestNotification.InvitesWithAccessCounter";
            public const string InvitesWithAccessCounter_DefaultValue = "Opportunities you can access";
            public const string TotalOpportunitiesCounter = "DigestNotification.TotalOpportunitiesCounter";
            public const string TotalOpportunitiesCounter_DefaultValue = "Opportunities published";
            public const string AwardsTotalDesc = "DigestNotification.AwardsTotalDesc";
            public const string AwardsTotalDesc_DefaultValue = "Awards";
            public const string OpportunitiesInEditionTotalDesc = "DigestNotification.OpportunitiesInEditionTotalDesc";
            public const string OpportunitiesInEditionTotalDesc_DefaultValue = "Proposals in edition";
            public const string InvitesTitle = "DigestNotification.InvitesTitle";
            /// <summary>
            /// The count goes into the fallback text: string.Format with 3 gives "You have 3
            /// invitations".
            /// </summary>
            public const string InvitesTitle_DefaultValue = "You have {0} invitations";
            public const string InvitesWithAccessTitle = "DigestNotification.InvitesWithAccessTitle";
            public const string InvitesWithAccessTitle_DefaultValue = "{0} opportunities you can access";
            public const string TotalOpportunitiesTitle = "DigestNotification.TotalOpportunitiesTitle";
            /// <summary>
            /// TotalOpportunitiesTitle and AwardsTitle have no format item. string.Format ignores
            /// unused arguments, so formatting either of them with a count leaves the text
            /// unchanged.
            /// </summary>
            public const string TotalOpportunitiesTitle_DefaultValue = "Other opportunities for you";
            public const string AwardsTitle = "DigestNotification.AwardsTitle";
            public const string AwardsTitle_DefaultValue = "Awards";
            public const string SeeMoreMessage = "DigestNotification.SeeMoreMessage";
            public const string SeeMoreMessage_DefaultValue = "See more";
            /// <summary>
            /// These are short action labels. Like the other labels, they contain no format item.
            /// </summary>
            public const string MakeInterest = "DigestNotification.MakeInterest";
            public const string MakeInterest_DefaultValue = "I'm interested";
            public const string MakeFavorite = "DigestNotification.MakeFavorite";
            public const string MakeFavorite_DefaultValue = "Add to favourites";
            /// <summary>
            /// These are labels only. With no format item, a date cannot be inserted into them
            /// through string.Format.
            /// </summary>
            public const string ExpirationDate = "DigestNotification.ExpirationDate";
            public const string ExpirationDate_DefaultValue = "Expires";
            public const string PublicationDate = "DigestNotification.PublicationDate";
            public const string PublicationDate_DefaultValue = "Published";
        }
    }
}
