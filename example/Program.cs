using System;
using System.Collections.Generic;
using System.IO;
using Fenlalio.CommonLibrary.Entities.Communications;

namespace EmailDigestDispatcherAgent.Example
{
    /// <summary>
    /// Plays the dispatcher's part: builds an outbox item from a content file and a recipient,
    /// hands it to the agent and prints each delivery report.
    /// Usage: Example CONTENT_FILE RECIPIENT
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: Example CONTENT_FILE RECIPIENT");
                return 2;
            }

            var item = new OutboxItem
            {
                ContentData = File.ReadAllText(args[0]),
                Recipients = new List<CommunicationAddress> { new CommunicationAddress { Address = args[1] } }
            };
            var agent = new Fenlalio.Communication.Library.EmailDigestDispatcherAgent.EmailDigestDispatcherAgent();
            foreach (var report in agent.SendItem(item, item.Recipients, false))
            {
                Console.WriteLine("{0}: {1} {2}", report.Address.Address, report.AcknowledgeType, report.Error);
            }

            return 0;
        }
    }
}
