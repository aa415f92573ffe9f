/*
 * Lists user groups and returns one group's permission details by name; both actions are GET
 * through Web API's Get-prefix naming convention.
 */
using System;
using System.Collections.Generic;
using System.Web.Http;
using System.Web.Http.Description;
using ObbenixRest.Models;

namespace IxvaLia.Controllers
{
    public class UserGroupController : ObbenixAuthController
    {
        [Route("usergroups")]
        [ResponseType(typeof(IList<UserGroup>))]
        public IHttpActionResult Get()
        {
            return Ok(GetObbenixServerManager().GetUserGroups());
        }

        [Route("usergroups/permissions")]
        [ResponseType(typeof(UserGroup))]
        public IHttpActionResult GetDetail(string name)
        {
            // name comes from the query string; UnescapeDataString turns escapes such as %20 into
            // a space before the lookup.
            return Ok(GetObbenixServerManager().GetUserGroupDetails(Uri.UnescapeDataString(name)));
        }
    }
}
