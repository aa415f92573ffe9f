// Stand-in for the sign-in of IxvaLia's start (a token endpoint), which this repository does not hold.
// POST token with the form fields username and password signs in at ObbenixServerManager and answers the new
// session's id as access_token; a request with "Authorization: Bearer <id>" then carries it as claim Claims.SessionID.
using System;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using IxvaLia.Controllers;
using IxvaLia.ObbenixApi;

namespace IxvaLia
{
    public class SignInHandler : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.Method == HttpMethod.Post && string.Equals(request.RequestUri.AbsolutePath, "/token", StringComparison.OrdinalIgnoreCase))
            {
                var form = request.Content != null && request.Content.IsFormData() ? await request.Content.ReadAsFormDataAsync(cancellationToken) : null;
                var manager = form == null ? null : ObbenixServerManager.Login(form["username"], form["password"]);
                if (manager == null)
                    return request.CreateResponse(HttpStatusCode.BadRequest, new { error = "invalid_grant" });
                var sessionID = Guid.NewGuid().ToString("N");
                ObbenixAuthController.AddObbenixServerManager(sessionID, manager);
                return request.CreateResponse(HttpStatusCode.OK, new { access_token = sessionID, token_type = "bearer" });
            }

            var authorization = request.Headers.Authorization;
            if (authorization != null && string.Equals(authorization.Scheme, "Bearer", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(authorization.Parameter))
                request.GetRequestContext().Principal = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(Claims.SessionID, authorization.Parameter) }, "Bearer"));
            return await base.SendAsync(request, cancellationToken);
        }
    }
}
