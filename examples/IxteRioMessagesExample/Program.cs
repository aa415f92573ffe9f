// Example for 001: builds one query and one broadcast message, validates them with their DataAnnotations
// and prints them as JSON.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using IxteRio.Messaging.Obbenix;
using Newtonsoft.Json;

namespace IxteRioMessagesExample
{
    class Program
    {
        static void Main()
        {
            var query = new PostingAccountQueryMsg
            {
                MessageId = Guid.NewGuid().ToString(),
                PublisherId = "example",
                QueryDto = new PostingAccountQueryMsgDto { AccountTypes = new[] { PostingAccountType.Revenue, PostingAccountType.Cost } }
            };
            var broadcast = new VatBroadcastMsg
            {
                MessageId = Guid.NewGuid().ToString(),
                PublisherId = "example",
                PublicationDateTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                BroadcastType = BbBroadcastType.ObjectCreatedNotification,
                VatMsgDto = new VatMsgDto { Code = "UN77", Description = "Normal rate", IsInputTax = false, Quote = 100m, Rate = 7.7m }
            };
            foreach (object msg in new object[] { query, broadcast })
            {
                var errors = new List<ValidationResult>();
                bool valid = Validator.TryValidateObject(msg, new ValidationContext(msg), errors, true);
                Console.WriteLine("{0}: {1}", msg.GetType().Name, valid ? "valid" : "invalid: " + string.Join("; ", errors));
                Console.WriteLine(JsonConvert.SerializeObject(msg, Formatting.Indented));
            }
        }
    }
}
