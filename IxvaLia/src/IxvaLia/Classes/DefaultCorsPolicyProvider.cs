/*
 * Gives Web API's CORS handling one fixed policy: the CorsPolicy passed to the constructor is
 * returned for every request, whatever its origin or path, as an already completed task.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Cors;
using System.Web.Http.Cors;

namespace IxvaLia.Classes
{
    internal class DefaultCorsPolicyProvider : ICorsPolicyProvider
    {
        private CorsPolicy _corsPolicy;

        public DefaultCorsPolicyProvider(CorsPolicy corsPolicy)
        {
            _corsPolicy = corsPolicy;
        }

        public Task<CorsPolicy> GetCorsPolicyAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            return Task.FromResult(_corsPolicy);
        }
    }
}
