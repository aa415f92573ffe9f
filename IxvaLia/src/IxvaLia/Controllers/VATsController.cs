/*
 * Serves VAT records either across all periods or within one VAT period, by id, by code, by date
 * or as a list, passing values to a GetVATs or GetVAT overload of the manager. Single lookups and
 * the per-period list turn a null result into 404. The two global lists are returned as they are.
 */
using System;
using System.Collections.Generic;
using System.Web.Http;
using System.Web.Http.Description;
using ObbenixRest.Models;

namespace IxvaLia.Controllers
{
    public class VATsController : FiscalYearDependentController
    {
        [Obsolete("use vats/bydate instead")]
        [Route("vats")]
        [ResponseType(typeof(IList<VAT>))]
        [HttpGet]
        public IHttpActionResult Get()
        {
            return Ok(GetObbenixServerManager().GetVATs());
        }

        /// <summary>
        /// date is read from the query string, since the route has no placeholder for it.
        /// </summary>
        [Route("vats/bydate")]
        [ResponseType(typeof(IList<VAT>))]
        [HttpGet]
        public IHttpActionResult Get(DateTime date)
        {
            return Ok(GetObbenixServerManager().GetVATs(date));
        }

        [Route("vatPeriods/{vatPeriodId}/vats")]
        [ResponseType(typeof(IList<VAT>))]
        [HttpGet]
        public IHttpActionResult GetByVatPeriod(int vatPeriodId)
        {
            // The int overload receives a period id here; only a null list yields 404, while an
            // empty list answers 200.
            var vats = GetObbenixServerManager().GetVATs(vatPeriodId);
            if (vats == null)
                return NotFound();

            return Ok(vats);
        }

        [Route("vats/{id}")]
        [ResponseType(typeof(VAT))]
        [HttpGet]
        public IHttpActionResult Get(int id)
        {
            var vat = GetObbenixServerManager().GetVAT(id);
            if (vat == null)
            {
                return NotFound();
            }

            return Ok(vat);
        }

        [Route("vatPeriods/{vatPeriodId}/vats/{id}")]
        [ResponseType(typeof(VAT))]
        [HttpGet]
        public IHttpActionResult Get(int vatPeriodId, int id)
        {
            // The manager takes id first and period second, which is the reverse of the route's
            // order.
            var vat = GetObbenixServerManager().GetVAT(id, vatPeriodId);
            if (vat == null)
                return NotFound();

            return Ok(vat);
        }

        [Route("vats/bycode/{code}")]
        [ResponseType(typeof(VAT))]
        [HttpGet]
        public IHttpActionResult GetByCode(string code)
        {
            var vat = GetObbenixServerManager().GetVAT(code);
            if (vat == null)
            {
                return NotFound();
            }

            return Ok(vat);
        }

        [Route("vatPeriods/{vatPeriodId}/vats/bycode/{code}")]
        [ResponseType(typeof(VAT))]
        [HttpGet]
        public IHttpActionResult GetByCode(int vatPeriodId, string code)
        {
            // Code first and period second, matching the order of the by-id variant.
            var vat = GetObbenixServerManager().GetVAT(code, vatPeriodId);
            if (vat == null)
                return NotFound();

            return Ok(vat);
        }
    }
}
