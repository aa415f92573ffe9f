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

        static PaymethodMsgDto Paymethod(ObbenixPaymethodType type, string creditorIban, string clearingNumber)
        {
            return new PaymethodMsgDto { Name = "LSV-CHF", SummaryAccountCode = "1100", CreditorIban = creditorIban,
                ObbenixPaymethodType = type, ClearingNumber = clearingNumber, InternalBankAccountName = "My CHF KK UBS" };
        }

        [Fact]
        public void ADebtorPaymethodWithAnEmptyCreditorIbanIsValid()
        {
            Assert.True(IsValid(Paymethod(ObbenixPaymethodType.Lsv, "", "")));
            Assert.False(IsValid(Paymethod(ObbenixPaymethodType.Lsv, null, "")));
        }

        [Fact]
        public void APaymethodWithoutClearingNumberIsValid()
        {
            Assert.True(IsValid(Paymethod(ObbenixPaymethodType.Iban, "CH9300762011623852957", null)));
            Assert.True(IsValid(Paymethod(ObbenixPaymethodType.Iban, "CH9300762011623852957", "")));
        }

        [Fact]
        public void ATenantWithoutVatNumberThatNeedsNoneIsValid()
        {
            var tenant = new TenantMsgDto { Name = "Muster Verein", VatNumber = "", IsVatRequired = false, Address = new AddressMsgDto(),
                ContactData = new ContactDataMsgDto(), ContactPerson = new PersonMsgDto { FirstName = "Anna", LastName = "Muster" } };

            Assert.True(IsValid(tenant));
        }
    }
}
