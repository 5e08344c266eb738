using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using QualtricsListener.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace QualtricsListener.Services
{
    /// <summary>
    /// Runs on each authenticated request. It adds an "Authenticated" role, plus an "Authorized"
    /// role when the identity holds claims and is authenticated.
    /// </summary>
    public class ClaimsTransformerSvc : IClaimsTransformation
    {
        private readonly IHttpContextAccessor _context;
        private readonly IAppUserSvc _appuser;
        private readonly AppSettings _appsettings;
        private readonly string _issuer = "Claims.Service";

        public ClaimsTransformerSvc(IHttpContextAccessor context, Microsoft.Extensions.Options.IOptions<AppSettings> appsettings, IAppUserSvc appusersvc)
        {
            _context = context;
            _appuser = appusersvc;
            _appsettings = appsettings.Value;
        }

        //Service to modify js payload for authorization of the principal
        //Executed within the time range of when the js payload is validated
        //Note:  This is the ideal place for all existing transform needs:  claims, and db authorization checks
        public async Task<ClaimsPrincipal> TransformAsync(ClaimsPrincipal principal)
        {
            // The cast throws if the identity is not a ClaimsIdentity, and it is used before the
            // null check in IsIdentityReadyForClaims.
            ClaimsIdentity identity = (ClaimsIdentity)principal.Identity;
            var claims = new List<Claim>();

            //The JS is authenticated, but authorization needs to be validated
            identity.AddClaim(new Claim(ClaimTypes.Role, "Authenticated", "String", _issuer));

            //first-line defense: check for any content at all, or null        
            if (IsIdentityReadyForClaims(identity))
            {
                //Authorize the user
                claims.Add(new Claim(identity.RoleClaimType, "Authorized", "String", _issuer));

                //Add the new claims to this principal
                identity.AddClaims(claims);
            }

            return principal;
        }

        /// <summary>
        /// An identity with no claims at all is treated as not ready, even if it is marked as
        /// authenticated.
        /// </summary>
        private bool IsIdentityReadyForClaims(ClaimsIdentity identity)
        {
            if (identity == null)
                return false;

            if (identity.Claims == null)
                return false;

            if (!identity.Claims.Any())
                return false;

            if (identity.IsAuthenticated == false)
                return false;

            return true;
        }

        private string? GetCID(ClaimsIdentity identity)
        {
            Claim? claim = identity?.FindFirst("cid");
            return claim?.Value;
        }
        private string? GetAccountClaim(ClaimsIdentity identity)
        {
            return identity.Claims
                .Where(x => x.Type == _appsettings.AccountClaimName)
                .FirstOrDefault()?.Value;
        }

        /// <summary>
        /// Throws if there is no current HttpContext or the remote address is null. The IPv6
        /// loopback address "::1" is shown as "localhost".
        /// </summary>
        private string GetIP()
        {
            //Get IP
            string rIP = _context.HttpContext.Connection.RemoteIpAddress.ToString();

            if (String.IsNullOrEmpty(rIP))
                rIP = "";

            //Format IP for local testing
            if (rIP == "::1")
            {
                rIP = "localhost";
            }

            return rIP;
        }

        private async Task AuditAuthenticationFailed(ClaimsIdentity identity)
        {
            //Name might be a bad name for the userid
            var audit = new AuditLoginModel
            {
                AppName = _appsettings.ApplicationName,
                UserName = identity.Name ?? GetCID(identity) ?? "n/a",
                IP = GetIP(),
                SuccessInd = 0,
                FailReason = "Authentication Failure",
                Comments = "Authentication failed: Invalid or missing ApiKey.",
                SessionID = "n/a"
            };

            await _appuser.LoginAudit(audit);
        }

        private async Task AuditAuthorizationFailed(ClaimsIdentity identity)
        {
            //Name might be a bad name for the userid
            var audit = new AuditLoginModel
            {
                AppName = _appsettings.ApplicationName,
                UserName = identity.Name ?? GetCID(identity) ?? "n/a",
                IP = GetIP(),
                SuccessInd = 0,
                FailReason = "Authorization Failure",
                Comments = "Authorization failed for user: " + GetCID(identity),
            };
            audit.SessionID = "n/a";

            await _appuser.LoginAudit(audit);
        }

        private async Task AuditAuthorizationSuccess(ClaimsIdentity identity)
        {
            //Name might be a bad name for the userid
            var audit = new AuditLoginModel
            {
                AppName = _appsettings.ApplicationName,
                UserName = identity.Name ?? GetCID(identity) ?? "n/a",
                IP = GetIP(),
                SuccessInd = 1,
                FailReason = "Authorization Success",
                Comments = "User Authorized: " + GetAccountClaim(identity),
                SessionID = "n/a"
            };

            await _appuser.LoginAudit(audit);
        }
    }
}
