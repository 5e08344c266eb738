/*
 * Fetches license details for a key and an IP from a stored procedure that returns JSON in a CLOB
 * output, then deserializes that JSON into QualtricsLicenseModel. GetLicenseDataFromDB is
 * synchronous and reports success as a bool while filling the caller's model through ref.
 * GetLicenseInfo wraps that call in a completed task holding a one-element list, and returns the
 * model whether or not the fetch succeeded.
 */
using Dapper;
using Microsoft.Extensions.Configuration;
using Oracle.ManagedDataAccess.Client;
using QualtricsListener.Models.v1;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.Json;
using System.Threading.Tasks;

namespace QualtricsListener.Services.v1
{
    public class QualtricsLicenseServerSvc : IQualtricsLicenseServerSvc
    {
        private readonly IConfiguration _config;
        public string DBConn1 { get; set; } = "DBConn1";
        public QualtricsLicenseServerSvc(IConfiguration config)
        {
            _config = config;
        }

        /// <summary>
        /// Returns true only after the CLOB is read and its JSON deserializes. A database failure
        /// stores its message on qlm.validationError, which requires a non-null model. Bad JSON
        /// returns false and leaves qlm as it was.
        /// </summary>
        public bool GetLicenseDataFromDB(string licenseKey, string IP, ref QualtricsLicenseModel qlm)
        {
            string connectionString;
            connectionString = _config.GetConnectionString(DBConn1);

            bool isvalid = false;
            string data = string.Empty;
            try
            {
                using (var con = new OracleConnection())
                {
                    using (OracleCommand command = new OracleCommand())
                    {
                        con.ConnectionString = connectionString;
                        command.CommandText = "ELDATO_APP_DWAPI_V1_QUAL_LICENSE.GET_LICENSE_INFO";
                        command.CommandType = CommandType.StoredProcedure;
                        // BindByName matches parameters to the procedure by name rather than by
                        // the order they were added.
                        command.BindByName = true;
                        command.Connection = con;

                        command.Parameters.Add("p_license_key", OracleDbType.Varchar2).Value = licenseKey;
                        command.Parameters.Add("p_ip_address", OracleDbType.Varchar2).Value = IP;
                        command.Parameters.Add("p_data", OracleDbType.Clob).Direction = ParameterDirection.Output;

                        con.Open();

                        command.ExecuteNonQuery();

                        // The output value is cast to OracleClob, and its Value reads the whole
                        // content as one string.
                        data = ((Oracle.ManagedDataAccess.Types.OracleClob)command.Parameters["p_data"].Value).Value;

                        con.Close();
                    }
                }

                if(data != null)
                {
                    try
                    {
                        // Replaces the caller's model object entirely, rather than filling in its
                        // fields.
                        qlm = JsonSerializer.Deserialize<QualtricsLicenseModel>(data);
                        isvalid = true;
                    }
                    catch //Fail silently
                    { }
                }
            }
            catch(Exception ex)
            {
                qlm.validationError = ex.Message;
            }
           
            return isvalid;
        }

        //Async wrapper because older framework did not do async
        public Task<IEnumerable<QualtricsLicenseModel>> GetLicenseInfo(string licenseKey, string IP)
        {
            string connectionString;
            connectionString = _config.GetConnectionString(DBConn1);

            var m = new QualtricsLicenseModel();
            // The bool result is ignored, so callers judge the outcome from the returned model,
            // for example its validationError.
            GetLicenseDataFromDB(licenseKey, IP, ref m);

            return Task.FromResult<IEnumerable<QualtricsLicenseModel>>(new List<QualtricsLicenseModel> { m });
        }
    }
}
