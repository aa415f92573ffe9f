/*
 * Exposes transactions, postings, VAT postings and transaction documents over HTTP routes, with
 * each action getting the server manager from the base controller and passing its inputs on.
 * Several lookups turn a null result into 404, while saves and deletes answer 200 with the
 * manager's result or with true. Uploads go through UploadFile, which stores the first file part
 * in a temporary folder, hands its path to a callback that calls the manager, and then deletes the
 * folder. Downloads stream a file that the manager provides and remove it when the response is
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using ObbenixRest.Models;
using IxvaLia.Classes;
using IxtaVik;

namespace IxvaLia.Controllers
{
    public class TransactionsController : FiscalYearDependentController
    {
        [Route("transactions/{id}")]
        [ResponseType(typeof(Transaction))]
        [HttpGet]
        public IHttpActionResult Get(Guid id)
        {
            // Returns 404 rather than an empty 200 when the manager has no transaction for the id.
            var transaction = GetObbenixServerManager().GetTransaction(id);
            if (transaction == null)
            {
                return NotFound();
            }
            return Ok(transaction);
        }

        [Route("transactions/bydocnum/{docNum}")]
        [ResponseType(typeof(Transaction))]
        [HttpGet]
        public IHttpActionResult GetByDocNum(int docNum)
        {
            // Passes the document number to the int overload of GetTransaction; a null result
            // becomes 404.
            var transaction = GetObbenixServerManager().GetTransaction(docNum);
            if (transaction == null)
            {
                return NotFound();
            }
            return Ok(transaction);
        }

        [Route("transactions")]
        [ResponseType(typeof(IList<Transaction>))]
        [HttpGet]
        public IHttpActionResult Get()
        {
            return Ok(GetObbenixServerManager().GetTransactions());
        }

        /// <summary>
        /// Builds a posting from optional query values; each value the query leaves out reaches the
        /// manager as null.
        /// </summary>
        [Route("posting")]
        [ResponseType(typeof(Posting))]
        [HttpGet]
        public IHttpActionResult CreatePosting(DateTime? date = null, string accountCode = null, decimal? amount = null, decimal? fcAmount = null, decimal? exchangeRate = null, string vatCode = null, bool? isInclusive = null)
        {
            //Empty string and null are equal when they are sent as query string values. If the user wants a null parameter he shouldn't send the parameter at all.
            if (Request.GetQueryNameValuePairs().Any(kv => string.CompareOrdinal(kv.Key, "vatCode") == 0) && vatCode == null)
                vatCode = string.Empty;

            // After the adjustment above, ?vatCode= reaches the manager as an empty string, while
            // an omitted vatCode stays null; the key check is ordinal and therefore
            // case-sensitive. A null posting is answered with 404.
            var posting = GetObbenixServerManager().CreatePosting(date, accountCode, amount, fcAmount, exchangeRate, vatCode, isInclusive);
            if (posting != null)
                return Ok(posting);

            return NotFound();
        }

        /// <summary>
        /// grossAmount and grossFcAmount are non-nullable, so they must be in the query;
        /// isInclusive falls back to true when it is omitted.
        /// </summary>
        [Route("vatPosting")]
        [ResponseType(typeof(Posting))]
        [HttpGet]
        public IHttpActionResult GetVatPosting(string vatCode, decimal grossAmount, decimal grossFcAmount, bool isInclusive = true)
        {
            return Ok(GetObbenixServerManager().GetVatPosting(vatCode, grossAmount, grossFcAmount, isInclusive));
        }

        [Route("transactions/new/{transactionType}")]
        [ResponseType(typeof(Transaction))]
        [HttpGet]
        public IHttpActionResult New(int transactionType)
        {
            // Any number that is not a declared TzTransactionType value is rejected with 400
            // before the manager is called.
            if (!Enum.IsDefined(typeof(TzTransactionType), transactionType))
                return BadRequest();

            // The transaction returned for Guid.Empty becomes the new transaction's starting
            // object; only its type is set here, and nothing is saved.
            var transaction = GetObbenixServerManager().GetTransaction(Guid.Empty);
            if (transaction == null)
            {
                return NotFound();
            }

            transaction.transactionTypeFID = transactionType;
            return Ok(transaction);
        }

        [Route("transactions")]
        [HttpPost]
        [ResponseType(typeof(Transaction))]
        public IHttpActionResult Post([FromBody]Transaction transaction)
        {
            // Answers with SaveTransaction's return value, not with the posted body.
            return Ok(GetObbenixServerManager().SaveTransaction(transaction));
        }

        [Route("transactions/{id}")]
        [HttpDelete]
        public IHttpActionResult Delete(Guid id, bool? deleteDoc = null)
        {
            // deleteDoc is passed on as given and is null when the query omits it; the reply is
            // true once the call returns without throwing.
            GetObbenixServerManager().DeleteTransaction(id, deleteDoc);
            return Ok(true);
        }

        [Route("transactions/{id}/document")]
        [HttpPost]
        public async Task<IHttpActionResult> LinkDocument(Guid id)
        {
            var manager = GetObbenixServerManager();
            // The callback runs while the uploaded file still exists; UploadFile deletes its
            // temporary folder right afterwards, so the manager must finish with the file inside
            // LinkDocument.
            var document = await Request.Content.UploadFile(manager, filePath =>
            {
                // Guid.Empty fills the second argument; the linked document comes back through the
                // out parameter.
                manager.LinkDocument(id, Guid.Empty, filePath, out var linkedDocument);
                return linkedDocument;
            });
            // UploadFile yields null when no part carries a file name or when the manager returns
            // no document; that case is answered as an empty 200, not an error.
            if (document == null)
                return Ok();

            return Ok(document);
        }

        [Route("transactions/{id}/document")]
        [HttpGet]
        public HttpResponseMessage DownloadDocument(Guid id)
        {
            // The helper answers 404 with this text when the manager returns no file path;
            // otherwise the file is streamed as an attachment and deleted when the response is
            // disposed.
            return HttpFileHelper.DownloadDocument(GetObbenixServerManager(), id, "Transaction not found", Request);
        }

        [Route("transactions/{id}/document")]
        [HttpDelete]
        public IHttpActionResult DeleteDocument(Guid id)
        {
            GetObbenixServerManager().DeleteDocument(id);
            return Ok(true);
        }

        [Route("transactions/documents")]
        [HttpPost]
        public async Task<IHttpActionResult> Upload()
        {
            var manager = GetObbenixServerManager();
            // Same upload flow as LinkDocument, but the file goes to the manager without any
            // transaction id.
            var document = await Request.Content.UploadFile(manager, filePath =>
            {
                manager.UploadTransactionDocument(filePath, out var uploadedDocument);
                return uploadedDocument;
            });
            if (document == null)
                return Ok();

            return Ok(document);
        }

        [Route("transactions/documents/pending")]
        [HttpGet]
        [ResponseType(typeof(IList<Document>))]
        public IHttpActionResult GetPendingDocuments()
        {
            // Ok wraps the list as it is, so an empty result still answers 200.
            return Ok(GetObbenixServerManager().GetPendingTransactionDocuments());
        }
    }
}
