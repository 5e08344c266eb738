/*
 * Wraps the user-authorization database work behind the injected IDBAccess. One stored procedure
 * turns a user name and application id into an application user id and a lock flag. Another
 * applies a failure limit and reports a lock indicator. A query loads the user's profile with a
 * derived role, and an insert writes a login audit row. Both procedure calls return their results
 * through Dapper output parameters, which are read only after the awaited call has finished.
 */
using Dapper;
using QualtricsListener.Models;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace QualtricsListener.Services
{
    public class AppUserSvc : IAppUserSvc
    {
        private readonly IDBAccess _db;
        public AppUserSvc(IDBAccess db)
        {
            _db = db;
        }

        /// <summary>
        /// Returns a model even when the procedure fails, because the failure is suppressed and not
        /// rethrown. Locked is set only when that failure's message mentions a locked user.
        /// </summary>
        public async Task<AuthorizationModel> AuthorizeUser(string authuserid, int applicationid)
        {
            int UserID = 0;
            AuthorizationModel authmodel = new AuthorizationModel();

            DynamicParameters myParms = new DynamicParameters();
            myParms.Add("p_UserName", authuserid);
            myParms.Add("p_AppID", applicationid);
            // The same applicationid is bound to both p_AppID and p_AppIDClient.
            myParms.Add("p_AppIDClient", applicationid);
            //Execute function, Output params declared here
            myParms.Add("p_UserID", UserID, dbType: DbType.Int32, direction: ParameterDirection.Output);

            string spname = "ELDATO_APP_UTIL.AuthorizeAppUser";
            Task execproc = _db.ExecuteProcedure(spname, myParms);

            // Waits for the call to finish without throwing, so the output holds what the
            // procedure wrote and a failure stays on execproc for the locked check below.
            await execproc.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            // p_UserID was declared with a starting value of 0. What is read here is the value
            // left on the parameter after the call.
            UserID = myParms.Get<int>("p_UserID");

            //Assemble model, mostly to pass properties to controller
            authmodel.AuthUserID = authuserid;
            authmodel.AppID = applicationid;
            authmodel.AppUserID = UserID;
            // For a faulted call, Task.Exception is an AggregateException, and ToLower makes the
            // text match ignore case. A cancelled task has a null Exception, so it and any other
            // failure leave Locked false.
            if(execproc.Exception != null && (execproc.Exception.Message.ToLower().Contains("user is locked")))
            {
                authmodel.Locked = true;
            }
            return authmodel;
        }

        /// <summary>
        /// Returns the p_LockInd output for this user, with p_MaxFail passed as the failure limit.
        /// The call is awaited before the output is read.
        /// </summary>
        public async Task<int> LockUserIfRequired(string authuserid, int maxfailures)
        {
            int Output = 0;
            DynamicParameters myParms = new DynamicParameters();
            myParms.Add("p_UserName", authuserid);
            myParms.Add("p_MaxFail", maxfailures);
            //Execute function, Output params declared here
            myParms.Add("p_LockInd", Output, dbType: DbType.Int32, direction: ParameterDirection.Output);

            string spname = "ELDATO_APP_UTIL.LockUserIfRequired";
            // Unlike AuthorizeUser, a failing procedure call throws out of this method, and the
            // output is not read.
            await _db.ExecuteProcedure(spname, myParms); 

            return myParms.Get<int>("p_LockInd");
        }

        /// <summary>
        /// Resolves to the first row, or null when no row matches. Because every join is an inner
        /// join, the user needs staff, app-instance and organization rows for this app to be found.
        /// With several organization rows, the query has no ORDER BY, so which one is returned is
        /// not fixed.
        /// </summary>
        public Task<AppUserModel> GetUserInfo(int appuserid, int applicationid)
        {
            // The CASE gives precedence in order: superuser, then admin, then readonly, otherwise
            // READWRITE. For example, adminind 1 with readonlyind 1 yields ADMIN. readwriteind is
            // selected but plays no part in the role.
            string query = @"
            SELECT  x.*,
                    CASE WHEN x.superuserind = 1 THEN 'SUPERUSER'
                         WHEN x.adminind = 1 THEN 'ADMIN'
                         WHEN x.readonlyind = 1 THEN 'READONLY'
                         ELSE 'READWRITE'
                    END AS UserRole
            FROM
            ( 
                    SELECT  au.userid,
                            au.username,
                            au.lastname,
                            au.firstname,
                            su.displayname,
                            au.email,
                            aui.superuserind,
                            aui.adminind,
                            aui.readwriteind,
                            aui.readonlyind,
                            aui.rolename,
                            auo.organizationid,
                            o.organizationname
                    FROM    appuser au INNER JOIN
                            appuserstaff aus ON (au.userid = aus.userid) INNER JOIN
                            staffuser su ON (aus.staffuserid = su.staffuserid) INNER JOIN
                            (SELECT * FROM appuserappinstance WHERE AppID = :AppID1) aui ON (au.userid = aui.userid) INNER JOIN
                            (SELECT * FROM appuserorganization WHERE AppID = :AppID2) auo ON (au.userid = auo.userid) INNER JOIN
                            Organization o ON (auo.organizationid = o.organizationid)
                    WHERE   au.userid = :UserID
            ) x
            ";

            // The query names two app-id placeholders, so applicationid is passed twice, and
            // Dapper binds the anonymous properties to the Oracle :name markers.
            return _db.GetDataItem<AppUserModel, dynamic>(query, new { AppID1 = applicationid, AppID2 = applicationid, UserID = appuserid });
        }

        public Task LoginAudit(AuditLoginModel auditlogin)
        {
            // The audit key comes from the AppLoginAuditID sequence. NVL stores 'Unknown' when
            // UserName is null, and the other columns bind by name from the properties of
            // auditlogin.
            string query = @"
                INSERT INTO AppLoginAudit   
                 (                          
                   AppLoginAuditID,         
                   AppName,                 
                   UserName,                
                   IP,                      
                   SuccessInd,              
                   FailReason,              
                   Comments,                
                   SessionID                
                 )                          
                 VALUES                     
                 (                          
                    AppLoginAuditID.nextval,
                   :AppName,                
                   NVL(:UserName,'Unknown'),               
                   :IP,                     
                   :SuccessInd,             
                   :FailReason,             
                   :Comments,               
                   :SessionID               
                 )                          
            ";

            return _db.SaveData(query, auditlogin);
        }

    }
}
