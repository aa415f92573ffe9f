// Stand-in for IxvaLia's link to the Obbenix accounting server, which this repository does not hold.
// It keeps the server's data itself: accounts, VAT periods, VAT codes, users and groups read from
// ObbenixServer.json beside the program; transactions and documents in memory, shared by all sessions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using ObbenixRest.Models;

namespace IxvaLia.ObbenixApi
{
    public class ObbenixServerManager
    {
        internal class Account
        {
            public string code;
            public string vatCode;
        }

        internal class VatPeriod
        {
            public int id;
            public DateTime from;
            public DateTime to;
        }

        internal class ServerData
        {
            public List<Account> accounts;
            public List<VatPeriod> vatPeriods;
            public List<VAT> vats;
            public List<UserAccount> userAccounts;
            public Dictionary<string, string> passwords;
            public List<UserGroup> userGroups;
            public List<string> localizations;
            public List<Transaction> transactions = new List<Transaction>();
            public List<Document> documents = new List<Document>();
            public Dictionary<Guid, byte[]> contents = new Dictionary<Guid, byte[]>();
        }

        private static readonly Lazy<ServerData> server = new Lazy<ServerData>(() =>
            JsonConvert.DeserializeObject<ServerData>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ObbenixServer.json"))));

        private static ServerData Server { get { return server.Value; } }

        private readonly UserAccount user;

        private ObbenixServerManager(UserAccount user)
        {
            this.user = user;
        }

        /// <summary>
        /// Signs a user in at the server; null when the name or the password is wrong.
        /// </summary>
        public static ObbenixServerManager Login(string userName, string password)
        {
            lock (Server)
            {
                string stored;
                var account = Server.userAccounts.Find(u => u.userName == userName);
                if (account == null || password == null || !Server.passwords.TryGetValue(userName, out stored) || stored != password)
                    return null;
                return new ObbenixServerManager(account);
            }
        }

        public string Localization
        {
            get { lock (Server) return user.localization; }
            // Only a language the server knows is kept.
            set
            {
                lock (Server)
                {
                    var known = Server.localizations.Find(l => string.Equals(l, value, StringComparison.OrdinalIgnoreCase));
                    if (known != null)
                        user.localization = known;
                }
            }
        }

        /// <summary>
        /// Guid.Empty gives a new blank transaction that is not stored.
        /// </summary>
        public Transaction GetTransaction(Guid id)
        {
            if (id == Guid.Empty)
                return new Transaction { date = DateTime.Today };
            lock (Server) return Server.transactions.Find(t => t.id == id);
        }

        public Transaction GetTransaction(int docNum)
        {
            lock (Server) return Server.transactions.Find(t => t.docNumber == docNum);
        }

        public IList<Transaction> GetTransactions()
        {
            lock (Server) return Server.transactions.ToList();
        }

        /// <summary>
        /// A new transaction gets an id and the next document number; a linked document stays linked.
        /// </summary>
        public Transaction SaveTransaction(Transaction transaction)
        {
            if (transaction == null)
                throw new ArgumentNullException(nameof(transaction));
            lock (Server)
            {
                var stored = Server.transactions.Find(t => t.id == transaction.id);
                if (stored != null)
                    Server.transactions.Remove(stored);
                else if (transaction.id == Guid.Empty)
                    transaction.id = Guid.NewGuid();
                transaction.documentFID = stored?.documentFID;
                if (transaction.docNumber == 0)
                    transaction.docNumber = Server.transactions.Select(t => t.docNumber).DefaultIfEmpty().Max() + 1;
                Server.transactions.Add(transaction);
                return transaction;
            }
        }

        /// <summary>
        /// The linked document is deleted too when deleteDoc is true; otherwise it becomes pending again.
        /// </summary>
        public void DeleteTransaction(Guid id, bool? deleteDoc)
        {
            lock (Server)
            {
                var transaction = Server.transactions.Find(t => t.id == id);
                if (transaction == null)
                    return;
                Server.transactions.Remove(transaction);
                var document = Server.documents.Find(d => d.id == transaction.documentFID);
                if (document == null)
                    return;
                if (deleteDoc == true)
                    RemoveDocument(document);
                else
                    document.transactionFID = null;
            }
        }

        /// <summary>
        /// Not given (null) values are filled: the date with today, the exchange rate with 1 (or amount / fcAmount),
        /// an amount from the other one, the VAT code from the account's. An empty VAT code means no VAT.
        /// Null when the account or the VAT code (valid at the date) is unknown.
        /// </summary>
        public Posting CreatePosting(DateTime? date, string accountCode, decimal? amount, decimal? fcAmount, decimal? exchangeRate, string vatCode, bool? isInclusive)
        {
            lock (Server)
            {
                var posting = new Posting { date = date ?? DateTime.Today, accountCode = accountCode, isInclusive = isInclusive ?? true };
                Account account = null;
                if (accountCode != null && (account = Server.accounts.Find(a => a.code == accountCode)) == null)
                    return null;
                posting.vatCode = vatCode ?? account?.vatCode;
                VAT vat = null;
                if (!string.IsNullOrEmpty(posting.vatCode) && (vat = Server.vats.Find(v => v.code == posting.vatCode && IsValid(v, posting.date, posting.date))) == null)
                    return null;

                posting.exchangeRate = exchangeRate ?? (amount.HasValue && fcAmount.GetValueOrDefault() != 0 ? amount.Value / fcAmount.Value : 1m);
                posting.amount = amount ?? Round(fcAmount.GetValueOrDefault() * posting.exchangeRate);
                posting.fcAmount = fcAmount ?? Round(posting.amount / posting.exchangeRate);
                if (vat != null)
                {
                    posting.vatAmount = VatOf(posting.amount, vat.rate, posting.isInclusive);
                    posting.vatFcAmount = VatOf(posting.fcAmount, vat.rate, posting.isInclusive);
                }
                return posting;
            }
        }

        /// <summary>
        /// The VAT part of a gross amount, on the VAT code's account; null when the code is unknown.
        /// </summary>
        public Posting GetVatPosting(string vatCode, decimal grossAmount, decimal grossFcAmount, bool isInclusive)
        {
            var vat = GetVAT(vatCode);
            if (vat == null)
                return null;
            return new Posting
            {
                date = DateTime.Today,
                accountCode = vat.accountCode,
                vatCode = vat.code,
                isInclusive = isInclusive,
                exchangeRate = grossFcAmount != 0 ? grossAmount / grossFcAmount : 1m,
                amount = VatOf(grossAmount, vat.rate, isInclusive),
                fcAmount = VatOf(grossFcAmount, vat.rate, isInclusive),
            };
        }

        public string GetTempDirectory()
        {
            var dir = Path.Combine(Path.GetTempPath(), "IxvaLia");
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Stores the file as a pending document (linked to no transaction).
        /// </summary>
        public bool UploadTransactionDocument(string filePath, out Document document)
        {
            lock (Server) document = StoreDocument(filePath);
            return true;
        }

        /// <summary>
        /// Links the stored document documentId, or with Guid.Empty the file at filePath stored as a new one,
        /// to the transaction; a document linked before becomes pending. False when either is not found.
        /// </summary>
        public bool LinkDocument(Guid transactionId, Guid documentId, string filePath, out Document document)
        {
            document = null;
            lock (Server)
            {
                var transaction = Server.transactions.Find(t => t.id == transactionId);
                if (transaction == null)
                    return false;
                var linked = documentId == Guid.Empty ? StoreDocument(filePath) : Server.documents.Find(d => d.id == documentId);
                if (linked == null)
                    return false;
                var previous = Server.documents.Find(d => d.id == transaction.documentFID);
                if (previous != null)
                    previous.transactionFID = null;
                linked.transactionFID = transaction.id;
                transaction.documentFID = linked.id;
                document = linked;
                return true;
            }
        }

        public IList<Document> GetPendingTransactionDocuments()
        {
            lock (Server) return Server.documents.Where(d => d.transactionFID == null).ToList();
        }

        /// <summary>
        /// Writes the transaction's document into the temp directory and gives its path (the caller deletes the
        /// file); null when the transaction or its document is not found.
        /// </summary>
        public string DownloadDocument(Guid transactionId)
        {
            byte[] content;
            Document document;
            lock (Server)
            {
                var transaction = Server.transactions.Find(t => t.id == transactionId);
                document = transaction == null ? null : Server.documents.Find(d => d.id == transaction.documentFID);
                if (document == null)
                    return null;
                content = Server.contents[document.id];
            }
            // A folder per download, so that two downloads of one document do not share a file.
            var dir = Path.Combine(GetTempDirectory(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, document.fileName);
            File.WriteAllBytes(path, content);
            return path;
        }

        /// <summary>
        /// Deletes the document linked to the transaction; the transaction stays.
        /// </summary>
        public void DeleteDocument(Guid transactionId)
        {
            lock (Server)
            {
                var transaction = Server.transactions.Find(t => t.id == transactionId);
                var document = transaction == null ? null : Server.documents.Find(d => d.id == transaction.documentFID);
                if (document != null)
                    RemoveDocument(document);
            }
        }

        public IList<UserAccount> GetUserAccounts()
        {
            lock (Server) return Server.userAccounts.ToList();
        }

        public UserAccount GetUserProfile()
        {
            return user;
        }

        /// <summary>
        /// Keeps the full name and the e-mail address; the user name and the group stay.
        /// </summary>
        public void SaveUserProfile(UserAccount userProfile)
        {
            lock (Server)
            {
                user.fullName = userProfile.fullName;
                user.email = userProfile.email;
            }
        }

        public void ChangePassword(string currentPassword, string newPassword)
        {
            lock (Server)
            {
                if (Server.passwords[user.userName] != currentPassword)
                    throw new UnauthorizedAccessException("The current password is wrong.");
                if (string.IsNullOrEmpty(newPassword))
                    throw new ArgumentException("The new password is empty.", nameof(newPassword));
                Server.passwords[user.userName] = newPassword;
            }
        }

        /// <summary>
        /// The groups without their permissions; GetUserGroupDetails gives those.
        /// </summary>
        public IList<UserGroup> GetUserGroups()
        {
            lock (Server) return Server.userGroups.Select(g => new UserGroup { name = g.name, description = g.description }).ToList();
        }

        public UserGroup GetUserGroupDetails(string name)
        {
            lock (Server) return Server.userGroups.Find(g => g.name == name);
        }

        public IList<VAT> GetVATs()
        {
            lock (Server) return Server.vats.ToList();
        }

        public IList<VAT> GetVATs(DateTime date)
        {
            lock (Server) return Server.vats.Where(v => IsValid(v, date, date)).ToList();
        }

        /// <summary>
        /// The VAT codes valid in the period; null when the period is unknown.
        /// </summary>
        public IList<VAT> GetVATs(int vatPeriodId)
        {
            lock (Server)
            {
                var period = Server.vatPeriods.Find(p => p.id == vatPeriodId);
                return period == null ? null : Server.vats.Where(v => IsValid(v, period.from, period.to)).ToList();
            }
        }

        public VAT GetVAT(int id)
        {
            lock (Server) return Server.vats.Find(v => v.id == id);
        }

        public VAT GetVAT(int id, int vatPeriodId)
        {
            return GetVATs(vatPeriodId)?.FirstOrDefault(v => v.id == id);
        }

        public VAT GetVAT(string code)
        {
            lock (Server) return Server.vats.Find(v => v.code == code);
        }

        public VAT GetVAT(string code, int vatPeriodId)
        {
            return GetVATs(vatPeriodId)?.FirstOrDefault(v => v.code == code);
        }

        private static bool IsValid(VAT vat, DateTime from, DateTime to)
        {
            return vat.validFrom <= to && (vat.validTo == null || vat.validTo >= from);
        }

        private static decimal Round(decimal value)
        {
            return Math.Round(value, 2, MidpointRounding.AwayFromZero);
        }

        private static decimal VatOf(decimal amount, decimal rate, bool isInclusive)
        {
            return Round(isInclusive ? amount * rate / (100 + rate) : amount * rate / 100);
        }

        private static Document StoreDocument(string filePath)
        {
            var content = File.ReadAllBytes(filePath);
            var document = new Document { id = Guid.NewGuid(), fileName = Path.GetFileName(filePath), size = content.Length };
            Server.documents.Add(document);
            Server.contents[document.id] = content;
            return document;
        }

        private static void RemoveDocument(Document document)
        {
            Server.documents.Remove(document);
            Server.contents.Remove(document.id);
            var transaction = Server.transactions.Find(t => t.documentFID == document.id);
            if (transaction != null)
                transaction.documentFID = null;
        }
    }
}
