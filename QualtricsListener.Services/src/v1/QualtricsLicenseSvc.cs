/*
 * Decides once, while the service is being constructed, whether the product is licensed, and
 * caches the answer for isLicenseValid. ValidateLicense branches on the configured key. A missing
 * or empty key, or TEST in any case, logs test mode and stays unlicensed. LOCAL reads the license
 * directly through QualtricsLicenseServerSvc. Any other key goes out as an HTTP GET through
 * RestClient, and the JSON wrapper's first data element decides the result. Each licensed or
 * checked path writes its outcome, with any error text, to the Serilog log.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using QualtricsListener.Models;
using QualtricsListener.Models.v1;
using Serilog;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;

namespace QualtricsListener.Services.v1
{
    public class QualtricsLicenseSvc : IQualtricsLicenseSvc
    {
        private readonly AppSettings _appsettings;
        private readonly IConfiguration _config;
        /// <summary>
        /// Assigned only in the constructor, so the result never refreshes during the service's
        /// lifetime.
        /// </summary>
        private bool _licenseIsValid { get; set; }

        public QualtricsLicenseSvc(IOptions<AppSettings> appsettings, IConfiguration config)
        {
            _appsettings = appsettings.Value;
            _config = config;
            // Construction performs the database or HTTP check synchronously, so creating this
            // service waits until validation completes.
            _licenseIsValid = ValidateLicense();
        }

        /// <summary>
        /// Returns true when GetRequest succeeds, with the response body left in p_ReportJson.
        /// Otherwise, p_Msg gets the method name plus the error details, and an exception becomes a
        /// message and false.
        /// </summary>
        private bool ELDATOLicenseRequest(string licenseKey, ref string p_ReportJson, ref string p_Msg)
        {
            // name of this method/function
            string MethodName = (new StackTrace()).GetFrame(0).GetMethod().Name;
            string _rsmReportJson = "";
            bool Gtg = true;
            // The key is appended to the query string as-is.
            string Url = @"/api/qualtrics/license?licenseKey=" + licenseKey;
            try
            {
                // ServicePointManager.SecurityProtocol is a process-wide setting, so this
                // assignment affects other outgoing connections as well.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11;

                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, Url);
                request.Headers.TryAddWithoutValidation("Content-Type", "application/json");

                RestClient client = new RestClient() { baseURI = "https://licensing.example" };

                if (client.GetRequest(request, ref p_ReportJson, ref _rsmReportJson))
                {
                    Gtg = true;
                }
                else
                {
                    p_Msg = MethodName + ": Error Details: " + _rsmReportJson;
                    Gtg = false;
                }


                return Gtg;
            }
            catch (Exception ex)
            {
                p_Msg = MethodName + ": " + ex.Message;
                return false;
            }
        }

        public bool ValidateLicense()
        {
            string licenseResponse = string.Empty;
            string licenseError = string.Empty;

            bool licenseIsValid = false;
            string licenseKey = _appsettings.LicenseKey;

            if(licenseKey == null)
            {
                Serilog.Log.Information("Running in TEST mode.  Product is NOT licensed.");
            }
            else if(String.IsNullOrEmpty(licenseKey.ToUpper()))
            {
                Serilog.Log.Information("Running in TEST mode.  Product is NOT licensed.");
            }
            else if (licenseKey.ToUpper() == "TEST")
            {
                Serilog.Log.Information("Running in TEST mode.  Product is NOT licensed.");
            }
            else if (licenseKey.ToUpper() == "LOCAL")
            {
                var licenseserver = new QualtricsLicenseServerSvc(_config);
                var licm = new QualtricsLicenseModel();
                // Passes the uppercased key LOCAL and the loopback IP. The license counts only
                // when the fetch succeeds and isValid is greater than 0.
                if (licenseserver.GetLicenseDataFromDB(licenseKey.ToUpper(), "127.0.0.1", ref licm))
                {
                    //valid http request
                    if (licm.isValid > 0)
                    {
                        licenseIsValid = true;
                    }
                    else
                    {
                        licenseError = licm.validationError;
                    }
                }
                else
                {
                    licenseError = licm.validationError;
                }
                
                String logstatus = @"Attempted local validation of license.  Product is " + (licenseIsValid ? "" : "NOT ") + "licensed.";

                // licenseError starts empty, so the extra line is added only when a branch
                // assigned an error.
                if (licenseError != string.Empty)
                {
                    logstatus += "\n" + licenseError;
                }

                Serilog.Log.Information(logstatus);
            }
            else
            {
                //Make a licensekey ELDATO request
                if (ELDATOLicenseRequest(licenseKey, ref licenseResponse, ref licenseError))
                {
                    //valid http request                   
                    
                    var wrapper = new QualtricsLicenseWithWrapperModel();
                    // If the data array is empty or missing, indexing it throws, and the catch
                    // records that exception's message as the error.
                    if (licenseResponse != null)
                    {
                        try
                        {
                            wrapper = JsonSerializer.Deserialize<QualtricsLicenseWithWrapperModel>(licenseResponse);

                            //validation requires an array of one?
                            if(wrapper.data[0].isValid > 0)
                            {
                                licenseIsValid = true;
                            }
                            else
                            {
                                licenseError = wrapper.data[0].validationError;
                            }
                        }
                        catch (Exception ex)
                        {
                            //Something about the json inbound not valid
                            licenseError = ex.Message;
                        }
                    }
                }
                
                // Only the first 11 characters of the key are logged. A 20-character key shows its
                // first 11 followed by "...", while a shorter key appears in full.
                String logstatus = @"Attempted remote validation of license [" + licenseKey.Substring(0, Math.Min(11, licenseKey.Length)) + "...].  Product is " + (licenseIsValid ? "" : "NOT ") + "licensed.";

                if (licenseError != string.Empty)
                {
                    logstatus += "\n" + licenseError;
                }

                Serilog.Log.Information(logstatus);
            }

            return licenseIsValid;
        }

        public bool isLicenseValid()
        {
            // Returns the cached constructor result. Calling ValidateLicense again does not update
            // it.
            return _licenseIsValid;
        }
    }
}
