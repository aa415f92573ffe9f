using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Http;
using IxtaVik;
using NLog;
using ObbenixRest.Models;
using TelbeNix;
using Xunit;

namespace IxvaLia.Tests
{
    /// <summary>
    /// Calls the API as the program serves it (Program.Register), in memory; the tests share one server data set,
    /// so they run one after another in this class.
    /// </summary>
    public class ApiTests : IDisposable
    {
        private readonly HttpClient client;

        public ApiTests()
        {
            var config = new HttpConfiguration();
            Program.Register(config);
            client = new HttpClient(new HttpServer(config)) { BaseAddress = new Uri("http://localhost/") };
        }

        public void Dispose()
        {
            client.Dispose();
        }

        private async Task<HttpStatusCode> SignIn(string userName, string password)
        {
            var response = await client.PostAsync("token", new FormUrlEncodedContent(new Dictionary<string, string> { { "username", userName }, { "password", password } }));
            if (response.IsSuccessStatusCode)
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (await response.Content.ReadAsAsync<Dictionary<string, string>>())["access_token"]);
            return response.StatusCode;
        }

        private async Task<T> Get<T>(string uri)
        {
            var response = await client.GetAsync(uri);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return await response.Content.ReadAsAsync<T>();
        }

        private async Task<T> Get<T>(HttpMethod method, string uri)
        {
            var response = await client.SendAsync(new HttpRequestMessage(method, uri));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return await response.Content.ReadAsAsync<T>();
        }

        private async Task<Transaction> Save(Transaction transaction)
        {
            return await (await client.PostAsJsonAsync("transactions", transaction)).Content.ReadAsAsync<Transaction>();
        }

        [Fact]
        public async Task Transaction_SavedReadBackAndDeleted()
        {
            await SignIn("demo", "demo");
            Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("transactions/new/99")).StatusCode);

            var blank = await Get<Transaction>("transactions/new/2");
            Assert.Equal(Guid.Empty, blank.id);
            Assert.Equal(2, blank.transactionTypeFID);
            blank.text = "Invoice 17";
            var saved = await Save(blank);
            Assert.NotEqual(Guid.Empty, saved.id);

            Assert.Equal("Invoice 17", (await Get<Transaction>("transactions/" + saved.id)).text);
            Assert.Equal(saved.id, (await Get<Transaction>("transactions/bydocnum/" + saved.docNumber)).id);
            Assert.Contains(await Get<List<Transaction>>("transactions"), t => t.id == saved.id);

            Assert.True(await Get<bool>(HttpMethod.Delete, "transactions/" + saved.id));
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("transactions/" + saved.id)).StatusCode);
        }

        [Fact]
        public async Task Posting_ComputedFromAmountAndVatCode()
        {
            await SignIn("demo", "demo");
            // No vatCode: the account's (UN81, 8.1 %), inclusive by default.
            var posting = await Get<Posting>("posting?date=2025-03-01&accountCode=3200&amount=108.10");
            Assert.Equal("UN81", posting.vatCode);
            Assert.Equal(8.10m, posting.vatAmount);
            // An empty vatCode is kept: no VAT.
            var noVat = await Get<Posting>("posting?date=2025-03-01&accountCode=3200&amount=108.10&vatCode=");
            Assert.Equal("", noVat.vatCode);
            Assert.Equal(0m, noVat.vatAmount);
            // UN77 is no longer valid in 2025.
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("posting?date=2025-03-01&amount=10&vatCode=UN77")).StatusCode);

            var vatPosting = await Get<Posting>("vatPosting?vatCode=UN81&grossAmount=108.10&grossFcAmount=108.10");
            Assert.Equal("2200", vatPosting.accountCode);
            Assert.Equal(8.10m, vatPosting.amount);
        }

        [Fact]
        public async Task Document_UploadedDownloadedAndDeleted()
        {
            await SignIn("demo", "demo");
            var transaction = await Save(new Transaction { transactionTypeFID = 2, date = new DateTime(2025, 3, 1) });
            var bytes = new byte[] { 37, 80, 68, 70, 1, 2, 3 };
            Func<HttpContent> file = () => new MultipartFormDataContent { { new ByteArrayContent(bytes), "file", "scan.pdf" } };

            Assert.Equal(HttpStatusCode.UnsupportedMediaType, (await client.PostAsync("transactions/" + transaction.id + "/document", new ByteArrayContent(bytes))).StatusCode);
            var response = await client.PostAsync("transactions/" + transaction.id + "/document", file());
            var document = await response.Content.ReadAsAsync<Document>();
            Assert.Equal("scan.pdf", document.fileName);

            using (var download = await client.GetAsync("transactions/" + transaction.id + "/document"))
            {
                Assert.Equal(bytes, await download.Content.ReadAsByteArrayAsync());
                Assert.Equal("application/pdf", download.Content.Headers.ContentType.MediaType);
                Assert.Equal("scan.pdf", download.Content.Headers.ContentDisposition.FileName);
            }
            // The file written for the download is gone once the response is disposed.
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "IxvaLia", document.id.ToString(), "scan.pdf")));
            Assert.True(await Get<bool>(HttpMethod.Delete, "transactions/" + transaction.id + "/document"));
            var gone = await client.GetAsync("transactions/" + transaction.id + "/document");
            Assert.Equal(HttpStatusCode.NotFound, gone.StatusCode);
            Assert.Equal("Transaction not found", await gone.Content.ReadAsStringAsync());

            // Uploaded without a transaction it is pending until it is linked.
            var pending = await (await client.PostAsync("transactions/documents", file())).Content.ReadAsAsync<Document>();
            Assert.Contains(await Get<List<Document>>("transactions/documents/pending"), d => d.id == pending.id);
        }

        [Fact]
        public async Task ChangePassword_WithAndWithoutBody()
        {
            await SignIn("admin", "admin");
            Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("useraccount/changepassword", null)).StatusCode);

            Assert.True(await (await client.PostAsJsonAsync("useraccount/changepassword", new ChangePassword { currentPassword = "admin", newPassword = "admin2" })).Content.ReadAsAsync<bool>());
            Assert.Equal(HttpStatusCode.BadRequest, await SignIn("admin", "admin"));
            Assert.Equal(HttpStatusCode.OK, await SignIn("admin", "admin2"));
            await client.PostAsJsonAsync("useraccount/changepassword", new ChangePassword { currentPassword = "admin2", newPassword = "admin" });
        }

        [Fact]
        public async Task UserAccount_ProfileAndLocalization()
        {
            await SignIn("demo", "demo");
            var profile = await Get<UserAccount>("useraccount/profile");
            profile.fullName = "Demo Person";
            await client.PostAsJsonAsync("useraccount/profile", profile);
            Assert.Contains(await Get<List<UserAccount>>("useraccounts"), u => u.userName == "demo" && u.fullName == "Demo Person");

            Assert.Equal("fr", await Get<string>(HttpMethod.Post, "useraccount/localization/FR"));
            // A language the server does not know is not kept.
            Assert.Equal("fr", await Get<string>(HttpMethod.Post, "useraccount/localization/xx"));
            Assert.Equal("fr", await Get<string>("useraccount/localization"));
        }

        [Fact]
        public async Task UserGroup_PermissionsByTwiceEscapedName()
        {
            await SignIn("demo", "demo");
            Assert.Null((await Get<List<UserGroup>>("usergroups")).Single(g => g.name == "Read Only").permissions);
            Assert.Contains("vats.read", (await Get<UserGroup>("usergroups/permissions?name=Read%2520Only")).permissions);
        }

        [Fact]
        public async Task VatCode_FoundAndNotFound()
        {
            await SignIn("demo", "demo");
            Assert.Equal(8.1m, (await Get<VAT>("vats/bycode/UN81")).rate);
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("vats/bycode/XX99")).StatusCode);
            Assert.Equal("UN77", (await Get<List<VAT>>("vats/bydate?date=2023-06-30")).Single(v => v.rate > 5).code);
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("vatPeriods/1/vats/bycode/UN81")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("vatPeriods/99/vats")).StatusCode);
        }

        [Fact]
        public async Task Call_WithoutSession_Refused()
        {
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("useraccounts")).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, await SignIn("demo", "wrong"));
            await SignIn("demo", "demo");
            Assert.True(await Get<bool>("useraccount/logout"));
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("useraccounts")).StatusCode);
        }

        [Fact]
        public void NLogger_WritesTabAndPid()
        {
            TzTypesSettings.LogDirectory = Path.Combine(Path.GetTempPath(), "IxvaLia.Tests." + Guid.NewGuid());
            new NLogger("IxvaLia.Tests").LogInfo("saved {0}", 17);
            LogManager.Flush();
            var line = File.ReadAllLines(Path.Combine(TzTypesSettings.LogDirectory, "IxvaLia.log")).Single();
            Assert.EndsWith("\tInfo\t" + Process.GetCurrentProcess().Id + "\tIxvaLia.Tests\tsaved 17", line);
            Directory.Delete(TzTypesSettings.LogDirectory, true);
        }
    }
}
