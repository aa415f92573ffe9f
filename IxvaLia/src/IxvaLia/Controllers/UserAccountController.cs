/*
 * Serves user account endpoints: listing accounts, logout, reading and saving the profile,
 * changing the password and the localization setting. Each of them delegates to the server manager
 * from the base controller. A Get method with no verb attribute is reached by GET through Web
 * API's name convention.
 */
using System.Collections.Generic;
using System.Web.Http;
using System.Web.Http.Description;
using ObbenixRest.Models;

namespace IxvaLia.Controllers
{
    public class UserAccountController : ObbenixAuthController
    {
        [Route("useraccounts")]
        [ResponseType(typeof(IList<UserAccount>))]
        public IHttpActionResult Get()
        {
            return Ok(GetObbenixServerManager().GetUserAccounts());
        }
            
        [Route("useraccount/logout")]
        [HttpGet]
        public IHttpActionResult Logout()
        {
            // Answers with RemoveObbenixServerManager's own result instead of a fixed true.
            return Ok(RemoveObbenixServerManager());
        }

        [Route("useraccount/profile")]
        [ResponseType(typeof(UserAccount))]
        [HttpGet]
        public IHttpActionResult Profile()
        {
            return Ok(GetObbenixServerManager().GetUserProfile());
        }

        [Route("useraccount/profile")]
        [HttpPost]
        public IHttpActionResult SaveProfile(UserAccount userProfile)
        {
            GetObbenixServerManager().SaveUserProfile(userProfile);
            return Ok(true);
        }

        [Route("useraccount/changepassword")]
        [HttpPost]
        public IHttpActionResult ChangePassword([FromBody]ChangePassword changePassword)
        {
            // A missing body binds as null and is answered with 400 before the manager is called.
            if (changePassword == null)
                return BadRequest();

            GetObbenixServerManager().ChangePassword(changePassword.currentPassword, changePassword.newPassword);
            return Ok(true);
        }

        [Route("useraccount/localization")]
        [ResponseType(typeof(string))]
        [HttpGet]
        public IHttpActionResult GetLocalization()
        {
            return Ok(GetObbenixServerManager().Localization);
        }

        [Route("useraccount/localization/{localization}")]
        [ResponseType(typeof(string))]
        [HttpPost]
        public IHttpActionResult SaveLocalization(string localization)
        {
            // Reads the value back after setting it, so the reply shows what the manager now holds
            // rather than echoing the route value.
            GetObbenixServerManager().Localization = localization;
            return Ok(GetObbenixServerManager().Localization);
        }
    }
}
