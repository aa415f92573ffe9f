using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Xunit;

namespace IxteRio.Messaging.Obbenix.Tests
{
    public class MessageValidationTests
    {
        static bool IsValid(object o)
        {
            return Validator.TryValidateObject(o, new ValidationContext(o), new List<ValidationResult>(), true);
        }

        static PostingAccountBroadcastMsg Broadcast(string currency)
        {
            return new PostingAccountBroadcastMsg
            {
                MessageId = Guid.NewGuid().ToString(),
                PublisherId = "accounting",
                PublicationDateTime = 1700000000,
                BroadcastType = BbBroadcastType.ObjectModifiedNotification,
                PostingAccountMsgDto = new PostingAccountMsgDto { AccountCode = "1020", AccountType = PostingAccountType.Assets, CurrencyCode = currency }
            };
        }

        [Fact]
        public void ACorrectMessagePassesAndOneBreakingItsAnnotationsFails()
        {
            var good = Broadcast("CHF");
            Assert.True(IsValid(good));
            Assert.True(IsValid(good.PostingAccountMsgDto));

            Assert.False(IsValid(Broadcast("CHFX").PostingAccountMsgDto));
            Assert.False(IsValid(new PostingAccountQueryMsg { MessageId = Guid.NewGuid().ToString(), PublisherId = "p" }));
            Assert.False(IsValid(new PostingAccountQueryMsg { PublisherId = "p", QueryDto = new PostingAccountQueryMsgDto() }));
        }
    }
}
