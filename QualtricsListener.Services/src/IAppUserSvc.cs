/*
 * Declares async user operations: authorizing an auth id for an application, locking a user
 * against a failure limit, fetching user info and auditing logins.
 */
using System;
using System.Threading.Tasks;
using QualtricsListener.Models;

namespace QualtricsListener.Services
{
    public interface IAppUserSvc
    {

        public Task<AuthorizationModel> AuthorizeUser(string authid, Int32 applicationid);

        public Task<Int32> LockUserIfRequired(string authuserid, Int32 maxfailures);

        public Task<AppUserModel> GetUserInfo(Int32 appuserid, Int32 applicationid);

        public Task LoginAudit(AuditLoginModel auditlogin);

    }
}
