/*
 * Runs the agent's SendItem against one test's own world: a temporary folder holding the store
 * XML, a generated configuration file and the mail pickup folder. The order of calls is: construct
 * the host, call Store, call Send, then read the result with Mail or Body. Dispose deletes the
 * folder. Each Send writes the current Settings to a configuration file and creates a fresh
 * application domain that reads it, so the stubs and the agent find this host's store through the
 * StandInDataFile setting. The static builders return XML fragments for Store and the digest
 * content for Send.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Util;
using System.Xml.Linq;
using AlneDex.Entities.Marketplace.Tendering;
using Fenlalio.CommonLibrary.Entities.Communications;
using Xunit;

// Mono's AppDomain.CreateDomain is not safe to call from several threads at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EmailDigestDispatcherAgent.Tests
{
    /// <summary>
    /// Hosts the agent as the dispatcher does, in an application domain of its own whose
    /// configuration file holds this test's settings, over a store and a pickup folder of its own.
    /// </summary>
    public sealed class DigestHost : IDisposable
    {
        /// <summary>
        /// Template Id 1 in language en; the CDATA section keeps the HTML markup as the element's
        /// text, which the store reads as HtmlCode.
        /// </summary>
        public const string Template = "<EmailTemplate Id=\"1\" LanguageCode=\"en\"><![CDATA[<html><body>$Content.Body$</body></html>]]></EmailTemplate>";
        /// <summary>
        /// Groups with codes 1, 2 and 3 all point at template 1, so whichever of these codes the
        /// agent uses, it finds a template.
        /// </summary>
        public const string AlertGroups = "<AlertGroup Id=\"10\" Code=\"1\" TemplateId=\"1\" /><AlertGroup Id=\"20\" Code=\"2\" TemplateId=\"1\" /><AlertGroup Id=\"30\" Code=\"3\" TemplateId=\"1\" />";
        /// <summary>
        /// These are the STS, StaticContent and BusinessLine base addresses. The tests check login,
        /// logo and notice links that are built from them.
        /// </summary>
        public const string Addresses = "<ApplicationAddress ApplicationName=\"STS\" BaseAddress=\"https://sts.example.com/\" />"
            + "<ApplicationAddress ApplicationName=\"StaticContent\" BaseAddress=\"https://static.example.com/\" />"
            + "<ApplicationAddress ApplicationName=\"BusinessLine\" BaseAddress=\"https://tendering.example.com/\" />";

        /// <summary>
        /// The interest names a category by code and type. RoadsCategory gives that pair Id 5, and
        /// a notice reaches the interest by listing 5 in its CategoryIds.
        /// </summary>
        public const string RoadsInterest = "<Interest Id=\"1\" CompanyCode=\"ACME\" Title=\"Roads\"><Category CategoryCode=\"45233000\" CategoryTypeCode=\"CPV\" /></Interest>";
        public const string RoadsCategory = "<Category Id=\"5\" Code=\"45233000\" TypeCode=\"CPV\" Norm=\"CPV\" Version=\"2008\" />";

        /// <summary>
        /// The trailing slash is needed because the settings below append file names directly to
        /// this path.
        /// </summary>
        private static readonly string Resources = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources") + "/";

        /// <summary>
        /// A GUID in "N" format keeps each host's store, configuration and mail apart from those of
        /// any other host.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "digest-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Run rewrites the configuration from this dictionary on every call, so a change takes
        /// effect at the next Send. A null value drops that key.
        /// </summary>
        public readonly Dictionary<string, string> Settings;

        public DigestHost()
        {
            // Only the root folder is created here. Store and Run write into it, and the mail
            // subfolder is left for the agent to create.
            Directory.CreateDirectory(Folder);
            // StandInDataFile points every stub at this host's store, and MailPickupFolder sits
            // under Folder so Dispose removes it too.
            Settings = new Dictionary<string, string>
            {
                { "ResourcesFolderDigestNotifications", Resources + "DigestNotifications.html" },
                { "DigestNotificationsSupplierResumeHTML", Resources + "DigestNotificationsSupplierResume.html" },
                { "ResourcesFolderDigestNotificationsParameters", Resources + "DigestNotificationsParameters.xml" },
                { "DefaultApplicationSkinName", "Default" },
                { "DefaultApplicationSkinUrl", "Default" },
                { "DefaultCssPath", Resources + "Default.css" },
                { "DefaultSkinPath", Resources },
                { "MarketplaceName", "MK-MAIN" },
                { "PortalCode", "Europe" },
                { "SystemCompanyCode", "SYSTEM" },
                { "SystemUserCode", "dispatcher" },
                { "OpportunitySystemCompanyCode", "OPPORTUNITIES" },
                { "StandInDataFile", Path.Combine(Folder, "store.xml") },
                { "MailPickupFolder", Path.Combine(Folder, "mail") }
            };
        }

        /// <summary>
        /// Each argument is the raw inner XML of one store list. Store must run before Send,
        /// because the stubs open the file on every call and fail if it is missing.
        /// </summary>
        public void Store(string notices = "", string interests = "", string categories = "", string series = "",
            string company = "<Company Code=\"ACME\" DefaultLanguageCode=\"en\" MarketplaceConfigurationCode=\"MK-ACME\" />",
            string alertGroups = AlertGroups, string templates = Template, string addresses = Addresses)
        {
            // No Sentences element is written, so the list stays empty and every translator lookup
            // returns its default value.
            File.WriteAllText(Settings["StandInDataFile"], "<StandInData><Companies>" + company + "</Companies><AlertGroups>" + alertGroups
                + "</AlertGroups><EmailTemplates>" + templates + "</EmailTemplates><ApplicationAddresses>" + addresses
                + "</ApplicationAddresses><Interests>" + interests + "</Interests><Categories>" + categories
                + "</Categories><ContractNotices>" + notices + "</ContractNotices><Series>" + series + "</Series></StandInData>");
        }

        /// <summary>
        /// The id fills the identifier, names and REF- reference, and the day is the day of the
        /// month for publishing and for the due date. For example, day 3 is written as "03" through
        /// {1:00}.
        /// </summary>
        public static string Notice(string id, int day, string categoryIds = "", string invited = "", string dossier = "")
        {
            return string.Format("<ContractNotice UniqueIdentifier=\"{0}\" ManagingAuthorityName=\"Authority {0}\" ProcedureProfileName=\"Open\" RequestReference=\"REF-{0}\" "
                + "Description=\"Works {0}\" FullLocation=\"Town {0}\" RequestOnlinePublishingDate=\"2026-12-{1:00}T09:00:00\" DueDateForReceivingReplies=\"2027-01-{1:00}T17:00:00\" "
                + "{2}{3}{4} />", id, day, List("CategoryIds", categoryIds), List("InvitedCompanyCodes", invited), List("DossierCompanyCodes", dossier));
        }

        private static string List(string name, string values)
        {
            // An empty value writes no attribute at all, so the record keeps its empty array.
            // Several values go space-separated, as XmlSerializer reads an array attribute.
            return values == "" ? "" : string.Format(" {0}=\"{1}\"", name, values);
        }

        public static string Series(string key, IEnumerable<string> pairs, string digestType = "DM-Fenlalio-Tendering")
        {
            // Every series built here belongs to the company ACME. The pairs become its child Pair
            // elements in the order given.
            return string.Format("<Series CompanyCode=\"ACME\" DigestType=\"{0}\" Key=\"{1}\">{2}</Series>", digestType, key, string.Concat(pairs));
        }

        /// <summary>A counter series: the number of pairs per record of its series.</summary>
        public static string Counter(string key, int fields, string digestType = "DM-Fenlalio-Tendering")
        {
            // A single FieldCounter pair holds the count; Counter(key, 5) would match the five
            // pairs that Record gives.
            return Series(key, new[] { "<Pair Key=\"FieldCounter\" Value=\"" + fields + "\" />" }, digestType);
        }

        /// <summary>The five pairs of one series record.</summary>
        public static IEnumerable<string> Record(string id)
        {
            // Each entry is split at '=', so a value containing '=' would be cut at that
            // character.
            return new[] { "RequestUniqueIdentifier=" + id, "ProcedureReference=REF-" + id, "ProcedureName=Works " + id, "PublishingDate=2026-12-01", "ExpirationDate=2027-01-01" }
                .Select(pair => string.Format("<Pair Key=\"{0}\" Value=\"{1}\" />", pair.Split('=')[0], pair.Split('=')[1]));
        }

        public static string Content(string periodicity, string interests = "", bool isGlobal = false, int totalOpportunities = 7)
        {
            // Recipients holds two addresses, which the mail's To header repeats. IsGlobal is
            // written as True or False, and TotalOpportunities is passed through unchanged.
            return string.Format("<EmailDigest><CompanyCode>ACME</CompanyCode><Recipients>buyer@acme.example.com; sales@acme.example.com</Recipients>"
                + "<Interests>{0}</Interests><Periodicity>{1}</Periodicity><IsGlobal>{2}</IsGlobal><TotalOpportunities>{3}</TotalOpportunities></EmailDigest>",
                interests, periodicity, isGlobal, totalOpportunities);
        }

        /// <summary>Empties the pickup folder, calls SendItem and returns its one delivery report as (acknowledge type, error).</summary>
        public string[] Send(string content, string uiCulture = null)
        {
            if (Directory.Exists(Settings["MailPickupFolder"]))
            {
                // Clearing earlier mail lets Mail find only this send's file, and after a failed
                // send the folder stays absent.
                Directory.Delete(Settings["MailPickupFolder"], true);
            }

            return Run(runner => runner.Send(content, uiCulture));
        }

        /// <summary>The one mail written to the pickup folder.</summary>
        public string Mail()
        {
            // Assert.Single fails when the folder holds no mail or more than one.
            return File.ReadAllText(Assert.Single(Directory.GetFiles(Settings["MailPickupFolder"])));
        }

        /// <summary>The mail's body, the part after the blank line that ends its headers.</summary>
        public string Body()
        {
            var mail = Mail();
            // The headers end at the first blank line; the mails use bare "\n" line ends, as the
            // header check in the opportunities tests shows.
            return mail.Substring(mail.IndexOf("\n\n", StringComparison.Ordinal) + 2);
        }

        public T Run<T>(Func<AgentRunner, T> call)
        {
            var configFile = Path.Combine(Folder, "host.config");
            // The appSettings file is rebuilt on each run, so settings edited after the last Send
            // are picked up.
            new XElement("configuration", new XElement("appSettings",
                Settings.Where(setting => setting.Value != null).Select(setting => new XElement("add", new XAttribute("key", setting.Key), new XAttribute("value", setting.Value)))))
                .Save(configFile);
            // Sharing ApplicationBase loads the same assemblies, and ConfigurationFile makes
            // ConfigurationManager.AppSettings in the new domain read this host's settings.
            var domain = AppDomain.CreateDomain("dispatcher", null, new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                ConfigurationFile = configFile
            });
            // The domain is left loaded: unloading one that has run the agent crashes Mono.
            return call((AgentRunner)domain.CreateInstanceAndUnwrap(typeof(AgentRunner).Assembly.FullName, typeof(AgentRunner).FullName));
        }

        public void Dispose()
        {
            // Removing the folder deletes the store, the configuration and the mail, but the
            // created domains remain loaded.
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>The agent's side of the host, in the test's application domain.</summary>
    public class AgentRunner : MarshalByRefObject
    {
        /// <summary>
        /// Reaches the agent's static GetHtmlFilePath from a subclass so that it can run inside the
        /// runner's domain.
        /// </summary>
        private class DerivedAgent : Fenlalio.Communication.Library.EmailDigestDispatcherAgent.EmailDigestDispatcherAgent
        {
            public static string HtmlFilePath(AlertGroupCodesEnum code)
            {
                return GetHtmlFilePath(code);
            }
        }

        /// <summary>
        /// CreateInstanceAndUnwrap builds the runner inside the new domain, so this constructor
        /// runs there before any agent code.
        /// </summary>
        public AgentRunner()
        {
            // Under Mono, System.Web's first look-up of its encoder in a domain other than the
            // default one installs the web configuration system, which hides this domain's
            // appSettings from the agent. Setting the default encoder first keeps them.
            HttpEncoder.Current = new HttpEncoder();
        }

        public string[] Send(string content, string uiCulture)
        {
            if (uiCulture != null)
            {
                // A null culture leaves the thread's UI culture unchanged.
                CultureInfo.CurrentUICulture = new CultureInfo(uiCulture);
            }

            // The report's address comes from this single recipient, while the mail's To header is
            // taken from the content's Recipients element.
            var item = new OutboxItem
            {
                ContentData = content,
                Recipients = new List<CommunicationAddress> { new CommunicationAddress { Address = "buyer@acme.example.com" } }
            };
            // One recipient is passed, so exactly one report is expected.
            var report = Assert.Single(new DerivedAgent().SendItem(item, item.Recipients, false));
            Assert.Equal("buyer@acme.example.com", report.Address.Address);
            // Plain strings are returned because the result crosses back to the test's domain;
            // Error is null for a delivered mail.
            return new[] { report.AcknowledgeType.ToString(), report.Error };
        }

        public string[] GetCss(string skinCode)
        {
            // The call runs inside the runner's domain, and ToArray turns the result into an array
            // before it is passed back.
            return new DerivedAgent().GetCss(skinCode).ToArray();
        }

        public string HtmlFilePath(AlertGroupCodesEnum code)
        {
            return DerivedAgent.HtmlFilePath(code);
        }
    }
}
