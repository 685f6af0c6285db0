// Stand-in (stubs/) for the communication dispatcher that loads the agent as a plug-in: its agent
// base class, its communication entities, and its mail client, which writes each mail as a file
// into the folder named by the appSetting MailPickupFolder instead of sending it.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.Entities.Communications;

namespace Fenlalio.CommonLibrary.Entities.Communications
{
    public class CommunicationAddress
    {
        public string Address { get; set; }
    }

    public class OutboxItem
    {
        public string ContentData { get; set; }
        public List<CommunicationAddress> Recipients { get; set; }
    }

    public enum AcknowledgeTypeEnum
    {
        Delivered,
        Failed
    }

    public class DeliveryReport
    {
        public CommunicationAddress Address { get; set; }
        public AcknowledgeTypeEnum AcknowledgeType { get; set; }
        public string Error { get; set; }
    }

    public enum MailPriorityEnum
    {
        High
    }

    public class MailContact
    {
        public string EmailAddress { get; set; }
    }

    public class MailMessage
    {
        public MailPriorityEnum Priority { get; set; }
        public MailContact Sender { get; set; }
        public EntityList<MailContact> Receivers { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
    }
}

namespace Fenlalio.Communication.Library.DispatcherAgent
{
    public abstract class DispatcherAgentBase
    {
        public abstract IEnumerable<DeliveryReport> SendItem(OutboxItem item, IEnumerable<CommunicationAddress> targetRecipients, bool isAsyncCall);

        protected void AddSuccessToDeliveryReportList(List<DeliveryReport> deliveryReportList, CommunicationAddress address, AcknowledgeTypeEnum acknowledgeType)
        {
            deliveryReportList.Add(new DeliveryReport { Address = address, AcknowledgeType = acknowledgeType });
        }

        protected void AddErrorsToDeliveryReportList(List<DeliveryReport> deliveryReportList, CommunicationAddress address, string error)
        {
            deliveryReportList.Add(new DeliveryReport { Address = address, AcknowledgeType = AcknowledgeTypeEnum.Failed, Error = error });
        }
    }
}

namespace AlneDex.Communication.Dispatcher.Client
{
    public class ClientDispatcher
    {
        /// <summary>Writes the mail as one readable file into the pickup folder.</summary>
        public void SendMail(string companyCode, string userCode, MailMessage mailMessage)
        {
            var folder = ConfigurationManager.AppSettings["MailPickupFolder"];
            Directory.CreateDirectory(folder);
            var fileName = string.Format("{0:yyyyMMddHHmmssfff}-{1:N}.eml", DateTime.Now, Guid.NewGuid());
            var text = string.Format("Priority: {0}\nFrom: {1}\nTo: {2}\nSubject: {3}\n\n{4}\n",
                mailMessage.Priority, mailMessage.Sender.EmailAddress,
                string.Join("; ", mailMessage.Receivers.Select(receiver => receiver.EmailAddress)),
                mailMessage.Subject, mailMessage.Body);
            File.WriteAllText(Path.Combine(folder, fileName), text);
        }
    }
}
