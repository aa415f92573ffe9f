using System.Collections.Concurrent;
using System.Net;
using System.Security.Claims;
using System.Web.Http;
using IxvaLia.ObbenixApi;

namespace IxvaLia.Controllers
{
    /// <summary>
    /// Base of the controllers that work on the caller's session: each signed-in session
    /// (claim Claims.SessionID) has its own ObbenixServerManager.
    /// </summary>
    public abstract class ObbenixAuthController : ApiController
    {
        private static readonly ConcurrentDictionary<string, ObbenixServerManager> managers = new ConcurrentDictionary<string, ObbenixServerManager>();

        internal static void AddObbenixServerManager(string sessionID, ObbenixServerManager manager)
        {
            managers[sessionID] = manager;
        }

        private string SessionID
        {
            get { return (User as ClaimsPrincipal)?.FindFirst(Claims.SessionID)?.Value; }
        }

        /// <summary>
        /// Answers 401 when the caller has no session or its session was dropped.
        /// </summary>
        protected ObbenixServerManager GetObbenixServerManager()
        {
            ObbenixServerManager manager;
            var sessionID = SessionID;
            if (sessionID == null || !managers.TryGetValue(sessionID, out manager))
                throw new HttpResponseException(HttpStatusCode.Unauthorized);
            return manager;
        }

        protected bool RemoveObbenixServerManager()
        {
            ObbenixServerManager manager;
            var sessionID = SessionID;
            return sessionID != null && managers.TryRemove(sessionID, out manager);
        }
    }
}
