/*
 * Exposes HTTP endpoints under "api/qualtrics" that save posted survey form data, install or check
 * database components, and look up license information. Each action hands its work to an injected
 * service and wraps the result in a ResponseModel returned with status 200.
 * AppSettings.DatabasePlatform selects the Oracle or SQL Server calls. POST install runs the
 * install step and then validation, while GET only validates.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using QualtricsListener.Models;
using QualtricsListener.Models.v1;
using QualtricsListener.Services.HelperSvc;
using QualtricsListener.Services.v1;

namespace QualtricsListener.Controllers
{
    [Produces("application/json")]
    [Route("api")]
    [ApiController]
    public class QualtricsController : Controller
    {
        private readonly IQualtricsSvc _qs;
        private readonly IQualtricsLicenseSvc _ql;
        private readonly IQualtricsLicenseServerSvc _qls;
        private readonly IHttpContextAccessor _context;
        readonly CryptoSvc _crypto;
        readonly AppSettings _appsettings;
        
        public QualtricsController(IQualtricsSvc qs, IQualtricsLicenseSvc ql, IQualtricsLicenseServerSvc qls, IOptions<AppSettings> appsettings, IHttpContextAccessor context)
        {
            _appsettings = appsettings.Value;
            _context = context;
            _ql = ql;
            _qs = qs;
            _qls = qls;
        }

        private string GetIP()
        {
            string ip= _context.HttpContext.Connection.RemoteIpAddress.ToString();
            if(string.IsNullOrEmpty(ip))
                ip = "";
            else if(ip == "::1")
                ip = "localhost";

            return ip;
        }

        [HttpPost]
        [Route("qualtrics/response")]
        [ProducesResponseType(200, Type = typeof(ResponseModel<QualtricsModel>))]
        public async Task<IActionResult> SavePostBody([FromForm] QualtricsResponseModel model)
        {
            int count = 0;
            // count starts at 0 and is passed by reference. The license check runs on every
            // request, and its result goes to the service along with the form body.
            var msg = await _qs.SaveEventPostBody(ref count, model, _ql.isLicenseValid());
            return Ok(new ResponseModel<QualtricsModel>(msg));
        }

        [HttpPost]
        [Route("qualtrics/install")]
        [ProducesResponseType(200, Type = typeof(ResponseModel<QualtricsDatabaseValidationModel>))]
        public async Task<IActionResult> QualtricsInstall()
        {
            // Upper-casing makes the match case-insensitive, so "Oracle" and "oracle" both take
            // the first branch. Any other value throws instead of returning a response.
            var installOption = _appsettings.DatabasePlatform.ToUpper();
            IEnumerable<QualtricsDatabaseValidationModel> msg;
            if(installOption == "ORACLE")
            {
                // Installation finishes before validation, so the returned rows describe the
                // database after the install.
                await _qs.InstallComponents();
                msg = await _qs.ValidateInstall();
            }
            else if(installOption == "SQLSERVER")
            {
                await _qs.InstallComponentsSqlServer();
                msg = await _qs.ValidateInstallSqlServer();
            }
            else
                throw new Exception("Unsupported database platform.  Valid values are Oracle and SqlServer.");

            return Ok(new ResponseModel<QualtricsDatabaseValidationModel>(msg));
        }
        
        [HttpGet]
        [Route("qualtrics/install")]
        [ProducesResponseType(200, Type = typeof(ResponseModel<QualtricsDatabaseValidationModel>))]
        public async Task<IActionResult> ValidateQualtricsInstall()
        {
            // Uses the same platform selection as the POST action, but this path only reads
            // validation results and installs nothing.
            var installOption = _appsettings.DatabasePlatform.ToUpper();
            IEnumerable<QualtricsDatabaseValidationModel> msg;
            if(installOption == "ORACLE")
                msg = await _qs.ValidateInstall();
            else if(installOption == "SQLSERVER")
                msg = await _qs.ValidateInstallSqlServer();
            else
                throw new Exception("Unsupported database platform.  Valid values are Oracle and SqlServer.");

            return Ok(new ResponseModel<QualtricsDatabaseValidationModel>(msg));
        }

        [HttpGet]
        [Route("qualtrics/license")]
        [ProducesResponseType(200, Type = typeof(ResponseModel<QualtricsLicenseModel>))]
        public async Task<IActionResult> VerifyLicenseKey([FromQuery] string licenseKey)
        {
            // The key comes from the query string and is sent along with the caller's address from
            // GetIP.
            var msg = await _qls.GetLicenseInfo(licenseKey, GetIP());
            return Ok(new ResponseModel<QualtricsLicenseModel>(msg));
        }
    }
}
