/*
 * Receives survey-response posts and stores them in a response table on either Oracle or SQL
 * Server, chosen by the DatabasePlatform setting, and can also check for and create the tables and
 * sequences that storage needs. SaveEventPostBody handles each post: it gets a row id, inserts the
 * serialized body along with fields the database itself extracts from that JSON, and can then
 * fetch the full response from the Qualtrics API and write it onto the same row by that id. On
 * Oracle the id comes from a sequence read before the insert; on SQL Server it comes back from the
 * insert's identity column. ValidateInstall, CheckDatabase and InstallComponent(s) do the Oracle
 * schema work, and the methods suffixed SqlServer do the same for SQL Server. Every database
 * helper opens its own connection from the connection string named by DBConn1, and logs and
 * swallows its exceptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using QualtricsListener.Models;
using QualtricsListener.Models.v1;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Dapper;
using Oracle.ManagedDataAccess.Client;
using Serilog;

namespace QualtricsListener.Services.v1
{
    /// <summary>
    /// Holds no per-request state apart from the readonly settings and configuration, so its
    /// methods can be called in any order; the only required ordering is inside SaveEventPostBody.
    /// </summary>
    public class QualtricsSvc : IQualtricsSvc
    {
        /// <summary>
        /// This is the key passed to GetConnectionString, not a connection string itself. Every
        /// method reads it on each call, so assigning another key sends all later database work to
        /// that connection.
        /// </summary>
        public string DBConn1 { get; set; } = "DBConn1";
        private string apiKey;

        private readonly IDBAccess _db;
        private readonly AppSettings _appsettings;
        private readonly IConfiguration _config;
        /// <summary>
        /// The message contains no quote or backslash, so the code that wraps it as {"message":
        /// "..."} by plain concatenation produces valid JSON.
        /// </summary>
        private string unlicensed = "This is an unlicensed product and the report JSON download was skipped.  " +
                                              "Visit www.vendor.example to purchase a license and download JSON for all survey responses.";

        /// <summary>
        /// Unwraps the options once, so a later change to AppSettings is not seen by this instance.
        /// </summary>
        public QualtricsSvc(IDBAccess db, IOptions<AppSettings> appsettings, IConfiguration config)
        {
            _db = db;
            _appsettings = appsettings.Value;
            _config = config;
            apiKey = string.Empty;
        }

        /// <summary>
        /// The id is passed by ref because the insert produces it. The caller gets it back both
        /// through the ref argument and in the single-element list that is returned. If the id
        /// lookup or the insert throws, the error is only logged and id keeps whatever value it had
        /// coming in.
        /// </summary>
        public Task<IEnumerable<QualtricsModel>> SaveEventPostBody(ref int id, QualtricsResponseModel model, bool licenseIsValid)
        {
            // serialize the body back into the json body
            var modelBody = JsonSerializer.Serialize(model);

            // ToUpper makes the match case-insensitive, so "oracle" and "Oracle" both take the
            // Oracle path. Any other value, including a misspelt one, falls through to SQL Server.
            string dbType = _appsettings.DatabasePlatform.ToUpper();
            bool saveResponse = true;
            Random random = new Random();
            // Next(0, 3) returns 0, 1 or 2 with equal chance. The check below therefore drops the
            // body for about one unlicensed post in three, for example when randomNumber is 0 and
            // licenseIsValid is false.
            int randomNumber = random.Next(0, 3);
            if (licenseIsValid == false && randomNumber == 0)
            {
                saveResponse = false;
            }

            // On Oracle the id has to exist before the insert, because the INSERT supplies
            // QUAL_POST_ID itself. The sequence read must therefore run first.
            if (dbType == "ORACLE")
            {
                GetQualPostID(ref id);
                SaveEventJSONOracle(id, modelBody, saveResponse);
            }
            else
            {
                // On SQL Server the table's identity column assigns the id, and this call writes
                // the new value back through ref id.
                SaveEventJSONSqlServer(ref id, modelBody, saveResponse);
            }

            //// get the relevant fields
            var paybody = new QualtricsModel();
            // paybody.id is the id just stored, and it is used later as the key for the follow-up
            // UPDATE that adds the full response JSON.
            paybody.id = id;
            paybody.responseID = model.ResponseID;
            paybody.surveyID = model.SurveyID;

            List<QualtricsModel> _payload = new List<QualtricsModel>();
            _payload.Add(paybody);

            // Call qualtrics API to get full text response from api and save to db
            // only when enabled in appsettings.json
            if (_appsettings.GetResponseJSON == true && paybody.responseID != null)
            {
                string resJSON = string.Empty;
                try
                {
                    // This runs only when GetResponseJSON is enabled and the post carries a
                    // response id. When saveResponse is false, no API call is made, and the
                    // unlicensed message is written into RESPONSE_JSON instead.
                    if (GetSurveyResponse(paybody.surveyID, paybody.responseID, saveResponse, ref resJSON))
                    {
                        // The update is keyed by the id from the insert. If the insert failed, it
                        // matches either no row or whichever row already has that id.
                        SaveSurveyJSON(paybody.id, resJSON);
                    }
                }
                catch
                {
                    // ignore any error on the secondary call, just continue                        
                }
            }
            // The work above is all synchronous, so the method wraps its result in a completed
            // task instead of being async. An async method could not take a ref parameter anyway.
            return Task.FromResult((IEnumerable<QualtricsModel>)_payload);
        }

        /// <summary>
        /// Call qualtics api, get survey response, and save in db
        /// </summary>
        private bool GetSurveyResponse(string surveyId, string responseId, bool SaveResponse, ref string returnJSON)
        {
            // Holds the current method's name for use in messages; it is not used further in this
            // method.
            string name = new StackTrace().GetFrame(0).GetMethod().Name;

            string p_Msg = string.Empty;
            // The path is relative. The RestClient below receives the base address separately
            // through baseURI.
            string p_ReportPath = $"/API/v3/surveys/{surveyId}/responses/{responseId}";

            try
            {
                // When SaveResponse is true, the result is the API call's own success flag, and
                // returnJSON holds whatever that call wrote into it. The error text in p_Msg is
                // dropped here.
                if (SaveResponse == true)
                {
                    return GetRequest("Qualtrics JSON", p_ReportPath, ref returnJSON, ref p_Msg);
                }
                else
                {
                    // Without a license the API is skipped, and a small JSON object carrying the
                    // unlicensed message is returned as if it were the response. The method then
                    // reports true, so the caller still saves it.
                    returnJSON = "{\"message\": \"" + unlicensed + "\"}";

                }
                return true;

            }
            catch
            {
                // A false result makes SaveEventPostBody skip SaveSurveyJSON for this post.
                return false;
            }

        }

        /// <summary>
        /// Reads the next value of the QUAL_POST_ID sequence into the ref argument. Each call uses
        /// up one sequence value, whether or not the insert that follows succeeds.
        /// </summary>
        private bool GetQualPostID(ref int QualPostId)
        {
            string name = new StackTrace().GetFrame(0).GetMethod().Name;

            string connectionString = _config.GetConnectionString(DBConn1);
            // DUAL is Oracle's one-row table, so NEXTVAL is evaluated exactly once and a single
            // scalar comes back.
            string sql = "SELECT QUAL_POST_ID.NEXTVAL FROM DUAL";
            try
            {
                using (OracleConnection conn = new OracleConnection())
                {
                using (OracleCommand command = new OracleCommand())
                {
                    conn.ConnectionString = connectionString;
                    command.CommandText = sql;
                    command.CommandType = CommandType.Text;
                    command.BindByName = true;
                    command.Connection = conn;
                    conn.Open();
                    string returnVal = command.ExecuteScalar().ToString();
                    conn.Close();
                    // ExecuteScalar returns the NUMBER as an object, and it is turned into an int
                    // by going through its string form. A value above int.MaxValue would make
                    // Convert.ToInt32 throw, and the catch below would handle it.
                    QualPostId = Convert.ToInt32(returnVal);
                }
                }                
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, name + ": Exception");
            }
            // Returns true even when the catch ran. The caller ignores the result and can only
            // tell that something failed by the id being unchanged.
            return true;
        }

        /// <summary>
        /// Inserts one row per post on Oracle. The database extracts the indexed columns from the
        /// JSON itself with JSON_TABLE, so those columns are filled even when the stored body is
        /// replaced by the unlicensed message.
        /// </summary>
        private bool SaveEventJSONOracle(int id, string json, bool SaveResponse)
        {
            string name = new StackTrace().GetFrame(0).GetMethod().Name;

            string connectionString = _config.GetConnectionString(DBConn1);
            int off = 1;
            // The query has two JSON binds for a reason. p_json is what ends up stored in
            // QUAL_POST_BODY, while p_json2 is always the real post, and the column values are
            // parsed out of it. CompletedDate is read as text in the form 'YYYY-MM-DD HH24:MI:SS',
            // treated as UTC, and converted to America/New_York before it is stored as a DATE.
            string sql = "\r\n" +
            @"            INSERT INTO QUAL_LISTENER_RESPONSE (
                QUAL_POST_ID, 
                QUAL_POST_BODY, 
                RESPONSE_ID,
                SURVEY_ID, 
                STATUS, 
                COMPLETE_DATE, 
                BRAND_ID, 
                TOPIC, 
                DISTRIBUTION_ID
            )
                SELECT  :p_id AS QUAL_POST_ID
                       ,:p_json AS QUAL_POST_BODY
                       ,CASE WHEN :p_check = 1 THEN X.RESPONSE_ID ELSE SUBSTR(X.RESPONSE_ID, 1, 8) || 'XXXXXXXX' END AS RESPONSE_ID
                       ,X.SURVEY_ID
                       ,X.STATUS
                       ,CAST(from_tz(to_timestamp(COMPLETE_DATE_CHAR,'YYYY-MM-DD HH24:MI:SS'), 'UTC') at time zone 'America/New_York' AS DATE) AS COMPLETE_DATE
                       ,X.BRAND_ID
                       ,X.TOPIC
                       ,X.DISTRIBUTION_ID
            FROM    JSON_TABLE (
                        :p_json2,                             
                        '$'                                            
                        COLUMNS                                      
                        --------------------
                            COMPLETE_DATE_CHAR                   VARCHAR2(20)    PATH '$.CompletedDate',
                            STATUS                               VARCHAR2(25)    PATH '$.Status',
                            RESPONSE_ID                          VARCHAR2(25)    PATH '$.ResponseID',
                            BRAND_ID                             VARCHAR2(50)    PATH '$.BrandID',
                            TOPIC                                VARCHAR2(200)   PATH '$.Topic',
                            SURVEY_ID                            VARCHAR2(25)    PATH '$.SurveyID',
                            RECIPIENT_ID                         VARCHAR2(25)    PATH '$.RecipientID',
                            DISTRIBUTION_ID                      VARCHAR2(25)    PATH '$.DistributionID'
                        --------------------
                    ) x";

            // A copy of the real body is kept before json can be overwritten, so parsing still
            // works on the original.
            string json2 = json;
            // Without a license the stored body becomes the message, and p_check becomes 0. The
            // CASE then keeps only the first 8 characters of RESPONSE_ID and appends 'XXXXXXXX'.
            // For example, "R_ab12cd34ef" is stored as "R_ab12cdXXXXXXXX".
            if (SaveResponse == false)
            {
                json = "{\"message\": \"" + unlicensed + "\"}";
                off = 0;
            }

            try
            {
                using (OracleConnection conn = new OracleConnection())
                {

                using (OracleCommand command = new OracleCommand())
                {
                    conn.ConnectionString = connectionString;
                    command.CommandText = sql;
                    command.CommandType = CommandType.Text;
                    command.BindByName = true;
                    command.Connection = conn;
                    // BindByName is set, so these parameters match the :names in the SQL and the
                    // order they are added in does not matter.
                    command.Parameters.Add("p_id", OracleDbType.Decimal).Value = id;
                    command.Parameters.Add("p_json", OracleDbType.Clob).Value = json;
                    command.Parameters.Add("p_check", OracleDbType.Decimal).Value = off;
                    command.Parameters.Add("p_json2", OracleDbType.Clob).Value = json2;
                    conn.Open();
                    command.ExecuteNonQuery();
                    conn.Close();
                }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, name + ": Exception");
            }

            // Always returns true, including when the INSERT threw. A failure shows up only in the
            // log.
            return true;
        }
        /// <summary>
        /// The SQL Server version of the insert. Here the identity column creates the id, and the
        /// OUTPUT clause returns it as the single result, which is written back through ref id.
        /// </summary>
        private bool SaveEventJSONSqlServer(ref int id, string json, bool SaveResponse)
        {

            string name = "SaveEventJSONSqlServer";
            string connectionString = _config.GetConnectionString(DBConn1);
            int off = 1;
            // The parameter names run the other way from the Oracle version. @v_json is the real
            // post, used both for OPENJSON and for the licensed body, while @v_json2 is the
            // unlicensed message. @pCheck1 chooses the body and @pCheck2 chooses whether the
            // response id is masked. CompletedDate goes through CONVERT style 103, is marked as
            // UTC, and is converted to Eastern Standard Time.
            string sql = "\r\n" +
            @"            insert into qual_listener_response (
                qual_post_body, 
                response_id,
                survey_id, 
                status, 
                complete_date, 
                brand_id, 
                topic, 
                distribution_id
            ) output INSERTED.qual_post_id 
            SELECT CASE WHEN @pCheck1 = 1 THEN json_data.v_json ELSE @v_json2 END AS qual_post_body
                  ,CASE WHEN @pCheck2 = 1 THEN f.response_id ELSE SUBSTRING(f.response_id, 1, 8) + 'XXXXXXXX' END AS response_id
	              ,f.survey_id
	              ,f.status
	              ,CAST(CONVERT(DATETIME, f.complete_date_char, 103) AT TIME ZONE 'UTC' AT TIME ZONE 'Eastern Standard Time' AS DATETIME2) AS complete_date
	              ,f.brand_id
	              ,f.topic
	              ,f.distribution_id
            FROM (
                SELECT @v_json AS v_json
            ) json_data
            CROSS APPLY OPENJSON(json_data.v_json) WITH
            (
                complete_date_char varchar(25)  '$.CompletedDate',
                status             varchar(25)  '$.Status',
                response_id        varchar(25)  '$.ResponseID',
                brand_id           varchar(50)  '$.BrandID',
                topic              varchar(200) '$.Topic',
                survey_id          varchar(50)  '$.SurveyID',
                recipient_id       varchar(50)  '$.RecipientID',
                distribution_id    varchar(50)  '$.DistributionID'
            ) f ";

            // json2 keeps the original post, and that is what gets bound to @v_json below.
            string json2 = json;
            if (SaveResponse == false)
            {
                json = "{\"message\": \"" + unlicensed + "\"}";
                // off is bound to both @pCheck1 and @pCheck2, so the body replacement and the
                // response-id masking always switch on and off together.
                off = 0;
            }

            try
            {
                using (SqlConnection conn = new SqlConnection())
                {

                using (SqlCommand command = new SqlCommand())
                {
                    conn.ConnectionString = connectionString;
                    command.CommandText = sql;
                    command.CommandType = CommandType.Text;
                    command.Connection = conn;
                    command.Parameters.Add("@pCheck1", SqlDbType.Int).Value = off;
                    command.Parameters.Add("@pCheck2", SqlDbType.Int).Value = off;
                    command.Parameters.Add("@v_json", SqlDbType.VarChar).Value = json2;
                    command.Parameters.Add("@v_json2", SqlDbType.VarChar).Value = json;
                    conn.Open();
                    // ExecuteScalar reads the OUTPUT INSERTED.qual_post_id value. The cast to int
                    // fits the int identity column created by InstallComponentSqlServer. If the
                    // statement throws, id keeps its incoming value.
                    id = (int)command.ExecuteScalar();
                    conn.Close();
                }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, name + ": Exception");
            }

            return true;
        }

        /// <summary>
        /// Sends the full-response update to whichever platform DatabasePlatform names, using the
        /// same upper-case check as SaveEventPostBody. Both branches return true even when the
        /// update failed.
        /// </summary>
        private bool SaveSurveyJSON(int id, string json)
        {
            string dbType = _appsettings.DatabasePlatform.ToUpper();
            bool bo = false;
            if (dbType == "ORACLE")
            {
                bo = SaveSurveyJSONOracle(id, json);
            }
            else
            {
                bo = SaveSurveyJSONSqlServer(id, json);
            }
            return bo;
        }

        private bool SaveSurveyJSONOracle(int id, string json)
        {
            string name = "SaveSurveyJSONOracle";
            string connectionString = _config.GetConnectionString(DBConn1);
            // Only the row whose QUAL_POST_ID matches is touched, and RESPONSE_JSON_DATE is set to
            // the database server's clock. With no matching id, the statement updates zero rows
            // and does not raise an error.
            string sql = @"UPDATE QUAL_LISTENER_RESPONSE SET
                                  RESPONSE_JSON = :p_json,
                                  RESPONSE_JSON_DATE = SYSDATE
                           WHERE QUAL_POST_ID = :p_id";

            try
            {
                using (OracleConnection conn = new OracleConnection())
                {
                using (OracleCommand command = new OracleCommand())
                {
                    conn.ConnectionString = connectionString;
                    command.CommandText = sql;
                    command.CommandType = CommandType.Text;
                    command.BindByName = true;
                    command.Connection = conn;
                    command.Parameters.Add("p_json", OracleDbType.Clob).Value = json;
                    command.Parameters.Add("p_id", OracleDbType.Decimal).Value = id;
                    conn.Open();
                    command.ExecuteNonQuery();
                    conn.Close();
                }
                }                
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, name + ": Exception");
            }

            return true;
        }
        /// <summary>
        /// The SQL Server version of SaveSurveyJSONOracle. It keys on qual_post_id and stamps
        /// response_json_date with getdate().
        /// </summary>
        private bool SaveSurveyJSONSqlServer(int id, string json)
        {

            string name = "SaveSurveyJSONSqlServer";
            string connectionString = _config.GetConnectionString(DBConn1);
            string sql = @"update qual_listener_response set
                                  response_json = @response_json,
                                  response_json_date = getdate()
                           where qual_post_id = @qual_post_id";

            try
            {
                using (SqlConnection conn = new SqlConnection())
                {

                using (SqlCommand command = new SqlCommand())
                {
                    conn.ConnectionString = connectionString;
                    command.CommandText = sql;
                    command.CommandType = CommandType.Text;
                    command.Connection = conn;
                    command.Parameters.Add("@response_json", SqlDbType.VarChar).Value = json;
                    command.Parameters.Add("@qual_post_id", SqlDbType.Int).Value = id;
                    conn.Open();
                    command.ExecuteNonQuery();
                    conn.Close();
                }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, name + ": Exception");
            }

            return true;
        }
        /// <summary>
        /// Returns true only when RestClient.GetRequest reports success. Otherwise the method's
        /// name is put in front of the error text in p_Msg, and p_ReportJson holds whatever the
        /// client wrote into it.
        /// </summary>
        private bool GetRequest(string p_Reportname,
                                string p_Reportpath,
                                ref string p_ReportJson,
                                ref string p_Msg)
        {

            string name = new StackTrace().GetFrame(0).GetMethod().Name;
            string msg = String.Empty;
            bool bo = true;

            try
            {
                // ServicePointManager is process-wide, so this setting applies to every request
                // the process makes from now on, not just this one.
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                // The path has no host in it, so the request URI stays relative here.
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, p_Reportpath);
                request.Headers.TryAddWithoutValidation("Content-Type", "application/json");

                // Settings are read fresh on every call, so a client is built for each request
                // with the configured base URI and API key.
                var c = new RestClient()
                {
                    baseURI = _appsettings.QualtricsBaseURI,
                    AuthToken = _appsettings.QualtricsApiKey
                };

                // p_ReportJson is passed straight through by ref, so the response body reaches
                // GetSurveyResponse without being copied again.
                if (c.GetRequest(request, ref p_ReportJson, ref msg) == true)
                {
                    bo = true;
                }
                else
                {
                    p_Msg = name + ": Error Details: " + msg;
                    bo = false;
                }

                return bo;
            }
            catch (Exception ex)
            {
                // Exceptions are turned into a false result with a message, so GetSurveyResponse's
                // own catch is reached only by faults outside this method.
                p_Msg = name + ": " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Checks the Oracle schema and returns one model with a flag for each checked object. The
        /// connection is checked first, and the table and sequence checks run only if it succeeds.
        /// </summary>
        public Task<IEnumerable<QualtricsDatabaseValidationModel>> ValidateInstall()
        {
            // name of method
            string name = new StackTrace().GetFrame(0).GetMethod().Name;

            string message = string.Empty;
            QualtricsDatabaseValidationModel dbmodel = new QualtricsDatabaseValidationModel();
            List<DatabaseElement> elements = new List<DatabaseElement>();
            // The platform label is fixed, because this method only checks the Oracle connection
            // string.
            dbmodel.databasePlatform = "Oracle";
            try
            {
                // Only DataSource and Database are read here, and the connection is never opened.
                // A malformed connection string throws at this constructor and lands in the catch
                // below.
                OracleConnection conn = new OracleConnection(_config.GetConnectionString(DBConn1));
                dbmodel.server = conn.DataSource;
                dbmodel.database = conn.Database;

                //check our connection...
                DatabaseElement el = new DatabaseElement();
                el.name = "Connection";
                el.objectType = "Oracle";
                // CheckDatabase clears message when it starts, so each element's error holds only
                // the text from its own check, even though the variable is reused.
                el.isValid = CheckDatabase(el.name, ref message);
                el.error = message;
                elements.Add(el);

                // The overall flag starts with the connection result. Each object checked later
                // can only lower it to false.
                dbmodel.isValid = el.isValid;
                if (!el.isValid)
                {
                    // connection is not valid; add a comment.
                    dbmodel.comment = "Error: " + message + ". Verify your database connection for DBConn1 in the appsettings.json file.";
                }
            }
            catch (Exception ex)
            {
                dbmodel.comment = "Error: " + ex.Message + ".  Verify you have a valid Oracle connection string for DBConn1 in the appsettings.json file.";
                dbmodel.isValid = false;
            }

            // When the connection check fails, this block is skipped and dbmodel.elements is never
            // assigned, so the model returns only the error comment.
            if (dbmodel.isValid == true)
            {
                //Check tables...
                DatabaseElement e2 = new DatabaseElement();
                e2.name = "QUAL_LISTENER_RESPONSE";
                e2.objectType = "Table";
                // For tables, the check runs a query against every expected column. A missing
                // table or column makes it fail, while an empty table still passes.
                e2.isValid = CheckDatabase(e2.name, ref message);
                e2.error = message;
                elements.Add(e2);

                DatabaseElement e8 = new DatabaseElement();
                e8.name = "LOGUSAGE";
                e8.objectType = "Table";
                e8.isValid = CheckDatabase(e8.name, ref message);
                e8.error = message;
                elements.Add(e8);

                // check for sequences...
                DatabaseElement s1 = new DatabaseElement();
                // Sequences are looked up by exact name in USER_SEQUENCES, so a sequence owned by
                // a different schema does not count.
                s1.name = "QUAL_POST_ID";
                s1.objectType = "Sequence";
                s1.isValid = CheckDatabase(s1.name, ref message);
                s1.error = message;
                elements.Add(s1);

                DatabaseElement s2 = new DatabaseElement();
                s2.name = "HITID";
                s2.objectType = "Sequence";
                s2.isValid = CheckDatabase(s2.name, ref message);
                s2.error = message;
                elements.Add(s2);

                // pass back the validation array
                dbmodel.elements = elements.ToArray();
                // loop
                foreach (DatabaseElement element in dbmodel.elements)
                {
                    // A single failed element marks the whole install as invalid. The per-element
                    // errors stay in elements for the caller to inspect.
                    if (element.isValid == false)
                    {
                        dbmodel.isValid = false;
                    }
                }


            } // enf if connection valid

            // The success comment is set only when every check passed. Otherwise the
            // connection-error comment stays, or the comment is left unset when only an object
            // check failed.
            if (dbmodel.isValid == true)
            {
                dbmodel.comment = "Your database is configured correctly.";
            }
            // The single model is wrapped in a list so the result has the same shape as other
            // enumerable responses.
            List<QualtricsDatabaseValidationModel> _response = new List<QualtricsDatabaseValidationModel>
            {
                dbmodel
            };
            return Task.FromResult((IEnumerable<QualtricsDatabaseValidationModel>)_response);
        }



        /// <summary>
        /// Check that the given database component exists, return T/F
        /// </summary>
        public bool CheckDatabase(string ComponentName, ref string err)
        {
            // name of method
            string name = new StackTrace().GetFrame(0).GetMethod().Name;
            // Every check runs over a new connection from DBConn1, so a check costs one open and
            // one query each time.
            string connection = _config.GetConnectionString(DBConn1);
            err = string.Empty;
            // check that all tables, fields, etc exist
            string sql = string.Empty;
            // The query returns a COUNT, and the check passes when that count is at least
            // expected. Table checks use 0, which any count meets, so they pass whenever the query
            // runs at all. Sequence and connection checks need at least 1 row.
            int expected = -1;
            int val = -1;
            bool ret = false;

            // Names are matched exactly and are case-sensitive. A name that matches none of these
            // leaves sql empty, and the method then returns false.
            if (ComponentName == "QUAL_LISTENER_RESPONSE")
            {
                // The inner SELECT lists every column the insert and update statements use. An
                // absent column makes the whole query fail, and this is how a table with an
                // outdated shape is detected.
                sql = "SELECT COUNT(*)\r\n" +
                "                        FROM (\r\n" +
                "                            SELECT QUAL_POST_ID, QUAL_POST_BODY, LOAD_DATE, RESPONSE_ID, SURVEY_ID, \r\n" +
                "                                   COMPLETE_DATE, STATUS, BRAND_ID, TOPIC, RECIPIENT_ID, DISTRIBUTION_ID, \r\n" +
                "                                   RESPONSE_JSON, RESPONSE_JSON_DATE\r\n" +
                "                            FROM   QUAL_LISTENER_RESPONSE\r\n" +
                "                        )";
                expected = 0;
            }
            else if (ComponentName == "LOGUSAGE")
            {
                sql = "SELECT COUNT(*) \r\n" +
                "                        FROM (\r\n" +
                "                            select HITID, HITDATE, LOGLEVEL, APPNAME, IP, USERNAME, URL, QUERYSTRING, \r\n" +
                "                                   HOST, SCHEME, METHOD, PROTOCOL, HEADERS, MESSAGE, ERRORMESSAGE\r\n" +
                "                            from LOGUSAGE\r\n" +
                "                        )";
                expected = 0;
            }
            else if (ComponentName == "QUAL_POST_ID")
            {
                // The string literal holds the sequence name in capitals because USER_SEQUENCES
                // stores unquoted names in upper case.
                sql = "SELECT COUNT(*)\r\n" +
                "                        FROM USER_SEQUENCES\r\n" +
                "                        WHERE SEQUENCE_NAME = 'QUAL_POST_ID'";
                expected = 1;
            }
            else if (ComponentName == "HITID")
            {
                sql = "SELECT COUNT(*)\r\n" +
                        "                        FROM USER_SEQUENCES\r\n" +
                        "                        WHERE SEQUENCE_NAME = 'HITID'";
                expected = 1;
            }
            else if (ComponentName == "Connection")
            {
                // Any user who can log in sees at least one row in ALL_USERS, so a count of 1 or
                // more confirms that the connection and the query both work.
                sql = "SELECT COUNT(*)\r\n" +
                        "                        FROM ALL_USERS";
                expected = 1;
            }

            using (OracleConnection conn = new OracleConnection())
            {
                using (OracleCommand cmd = new OracleCommand())
                {
                    try
                    {
                        conn.ConnectionString = connection;
                        cmd.CommandText = sql;
                        cmd.CommandType = CommandType.Text;
                        cmd.BindByName = true;
                        cmd.Connection = conn;
                        conn.Open();
                        // A failure to open, a failed query, or a null scalar all end up in the
                        // catch, which stores the message in err and leaves ret false.
                        string retval = cmd.ExecuteScalar().ToString();
                        conn.Close();
                        // TryParse leaves val at 0 if the text cannot be parsed. That still meets
                        // the table checks' expected value of 0.
                        int.TryParse(retval, out val);
                        if (val >= expected)
                        {
                            ret = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        err = ex.Message;
                    }
                }
            }

            return ret;
        }


        /// <summary>
        /// Installs the Oracle objects in a fixed order: the two tables first, then the two
        /// sequences. Each install result and error message is ignored here, and InstallComponent
        /// logs its own failures.
        /// </summary>
        public async Task InstallComponents()
        {

            // name of method
            string name = new StackTrace().GetFrame(0).GetMethod().Name;

            string message = string.Empty;

            // message is shared by all four calls and is only set when a CREATE fails, so after
            // the loop it may still hold text from an earlier component.
            InstallComponent("QUAL_LISTENER_RESPONSE", ref message);
            InstallComponent("LOGUSAGE", ref message);
            InstallComponent("QUAL_POST_ID", ref message);
            InstallComponent("HITID", ref message);
        }


        /// <summary>
        /// Install database component
        /// </summary>
        public bool InstallComponent(string ComponentName, ref string ErrorMessage)
        {
            // Used in the log entry written when the final check fails.
            string name = new StackTrace().GetFrame(0).GetMethod().Name;

            string connectionString = _config.GetConnectionString(DBConn1);
            string sql = string.Empty;
            string err = string.Empty;
            bool success = false;

            // first, check if database is already valid for this component...
            // leave blank, no need to log this, it's an optional piece?
            success = CheckDatabase(ComponentName, ref err);
            // An object that already passes its check is left alone, so calling this again is
            // harmless and never tries to create an existing table or sequence twice.
            if (success == true)
            {
                return success;
            }

            // A name other than these four leaves sql empty. The command then fails, the error is
            // recorded, and the re-check returns false.
            if (ComponentName == "QUAL_LISTENER_RESPONSE")
            {
                // QUAL_POST_ID is the primary key and gets its values from the QUAL_POST_ID
                // sequence through GetQualPostID. LOAD_DATE is filled by default, which is why the
                // insert never supplies it.
                sql = @"CREATE TABLE QUAL_LISTENER_RESPONSE (
                              QUAL_POST_ID NUMBER, 
                              QUAL_POST_BODY CLOB, 
                              LOAD_DATE DATE DEFAULT SYSDATE NOT NULL ENABLE, 
                              RESPONSE_ID VARCHAR2(25), 
                              SURVEY_ID VARCHAR2(25), 
                              COMPLETE_DATE DATE, 
                              STATUS VARCHAR2(25), 
                              BRAND_ID VARCHAR2(50), 
                              TOPIC VARCHAR2(200), 
                              RECIPIENT_ID VARCHAR2(25), 
                              DISTRIBUTION_ID VARCHAR2(25), 
                              RESPONSE_JSON CLOB, 
                              RESPONSE_JSON_DATE DATE, 
                              CONSTRAINT PK_QUAL_LISTENER_RESPONSE PRIMARY KEY (QUAL_POST_ID) USING INDEX
                        )";
            }
            else if (ComponentName == "LOGUSAGE")
            {
                sql = @"CREATE TABLE LOGUSAGE (  
                          HITID NUMBER, 
                          HITDATE DATE DEFAULT sysdate, 
                          LOGLEVEL VARCHAR2(64), 
                          APPNAME VARCHAR2(64) DEFAULT 'N/A', 
                          IP VARCHAR2(50), 
                          USERNAME VARCHAR2(50), 
                          URL VARCHAR2(256), 
                          QUERYSTRING VARCHAR2(4000), 
                          HOST VARCHAR2(128), 
                          SCHEME VARCHAR2(32), 
                          METHOD VARCHAR2(32), 
                          PROTOCOL VARCHAR2(32), 
                          HEADERS VARCHAR2(4000), 
                          MESSAGE CLOB, 
                          ERRORMESSAGE CLOB,
                          AUTHTYPE VARCHAR2(50), 
                          AUTHUSER VARCHAR2(128), 
                          AUDITID VARCHAR2(128) 
                       )";
            }
            else if (ComponentName == "QUAL_POST_ID")
            {
                // Both sequences start at 1000, so the first id GetQualPostID hands out is 1000.
                sql = "CREATE SEQUENCE QUAL_POST_ID START WITH 1000";
            }
            else if (ComponentName == "HITID")
            {
                sql = "CREATE SEQUENCE HITID START WITH 1000";
            }

            // now create ...
            using (OracleConnection conn = new OracleConnection())
            {
                // Executes the DDL in its own short connection. The catch only records the
                // message, so the re-check that follows decides the result.
                using (OracleCommand command = new OracleCommand())
                {
                    conn.ConnectionString = connectionString;
                    command.CommandText = sql;
                    command.CommandType = CommandType.Text;
                    command.BindByName = true;
                    command.Connection = conn;
                    // Oracle commits DDL implicitly, so no transaction is needed for the CREATE.
                    try
                    {
                        conn.Open();
                        command.ExecuteNonQuery();
                        conn.Close();
                    }
                    catch (Exception ex)
                    {
                        ErrorMessage = ex.Message;
                    }
                    // See if the database component is installed now...
                    success = CheckDatabase(ComponentName, ref err);
                    // Only a failed re-check is logged. The text logged is the CREATE's error from
                    // ErrorMessage, not err from the check.
                    if (success == false)
                    {
                        Log.Error("Unable to install component " + ComponentName + ": " + ErrorMessage, name + ": Exception");
                    }
                }
            }
            // The result reflects the object's actual presence after the attempt, not whether the
            // CREATE itself succeeded.
            return success;
        }

        /// <summary>
        /// Validate that the SQL Server database is configured correctly
        /// </summary>
        public Task<IEnumerable<QualtricsDatabaseValidationModel>> ValidateInstallSqlServer()
        {
            // The SQL Server counterpart of ValidateInstall. It checks only the connection and the
            // response table.
            string message = string.Empty;
            QualtricsDatabaseValidationModel dbmodel = new QualtricsDatabaseValidationModel();
            List<DatabaseElement> elements = new List<DatabaseElement>();
            // The platform label is fixed, because this method uses only the SQL Server connection
            // string.
            dbmodel.databasePlatform = "SqlServer";
            try
            {
                // As in the Oracle version, the connection is not opened here. A malformed string
                // throws at the constructor and goes to the catch.
                SqlConnection conn = new SqlConnection(_config.GetConnectionString(DBConn1));
                dbmodel.server = conn.DataSource;
                dbmodel.database = conn.Database;

                //check our connection...
                DatabaseElement el = new DatabaseElement();
                el.name = "Connection";
                el.objectType = "SqlServer";
                // Unlike CheckDatabase, CheckDatabaseSqlServer does not clear message when it
                // starts, so the error text from the connection check can carry over into later
                // elements.
                el.isValid = CheckDatabaseSqlServer(el.name, ref message);
                el.error = message;
                elements.Add(el);

                dbmodel.isValid = el.isValid;
                if (!el.isValid)
                {
                    // connection is not valid; add a comment.
                    dbmodel.comment = "Error: " + message + ". Verify your database connection for DBConn1 in the appsettings.json file.";
                }
            }
            catch (Exception ex)
            {
                dbmodel.comment = "Error: " + ex.Message + ".  Verify you have a valid SqlServer connection string for DBConn1 in your appsettings.json file.";
                dbmodel.isValid = false;
            }


            // Only reached when the connection check passed. Otherwise elements is never copied to
            // the model.
            if (dbmodel.isValid == true)
            {
                //Check tables...
                DatabaseElement e2 = new DatabaseElement();
                e2.name = "QUAL_LISTENER_RESPONSE";
                e2.objectType = "Table";
                // Passes whenever the column-listing query runs, because a count of 0 rows still
                // meets expected.
                e2.isValid = CheckDatabaseSqlServer(e2.name, ref message);
                e2.error = message;
                elements.Add(e2);

                // pass back the validation array
                dbmodel.elements = elements.ToArray();
                // loop
                foreach (DatabaseElement element in dbmodel.elements)
                {
                    if (element.isValid == false)
                    {
                        dbmodel.isValid = false;
                    }
                }


            } // enf if connection valid

            // The success comment is set only when every check passed.
            if (dbmodel.isValid == true)
            {
                dbmodel.comment = "Your database is configured correctly.";
            }
            List<QualtricsDatabaseValidationModel> _response = new List<QualtricsDatabaseValidationModel>
            {
                dbmodel
            };
            return Task.FromResult((IEnumerable<QualtricsDatabaseValidationModel>)_response);
        }

        /// <summary>
        /// Check that the given database component exists, return T/F
        /// </summary>
        public bool CheckDatabaseSqlServer(string ComponentName, ref string err)
        {
            // The checks match the Oracle ones, but SQL Server needs an alias (A) on a derived
            // table, and the sequence checks are not needed because identity columns generate the
            // ids.
            string connection = _config.GetConnectionString(DBConn1);
            // check that all tables, fields, etc exist
            string sql = string.Empty;
            // A name that is not handled leaves sql empty. The command then throws, err receives
            // the message, and ret stays false.
            int expected = -1;
            int val = -1;
            bool ret = false;

            if (ComponentName == "QUAL_LISTENER_RESPONSE")
            {
                sql = "SELECT COUNT(*)\r\n" +
                "                        FROM (\r\n" +
                "                            SELECT QUAL_POST_ID, QUAL_POST_BODY, LOAD_DATE, RESPONSE_ID, SURVEY_ID, \r\n" +
                "                                   COMPLETE_DATE, STATUS, BRAND_ID, TOPIC, RECIPIENT_ID, DISTRIBUTION_ID, \r\n" +
                "                                   RESPONSE_JSON, RESPONSE_JSON_DATE\r\n" +
                "                            FROM   QUAL_LISTENER_RESPONSE\r\n" +
                "                        ) A";
                expected = 0;
            }
            else if (ComponentName == "LOGUSAGE")
            {
                sql = "SELECT COUNT(*) \r\n" +
                "                        FROM (\r\n" +
                "                            select HITID, HITDATE, LOGLEVEL, APPNAME, IP, USERNAME, URL, QUERYSTRING, \r\n" +
                "                                   HOST, SCHEME, METHOD, PROTOCOL, HEADERS, MESSAGE, ERRORMESSAGE\r\n" +
                "                            from LOGUSAGE\r\n" +
                "                        ) A";
                expected = 0;
            }
            else if (ComponentName == "Connection")
            {
                // The inner SELECT always yields exactly one row, so a count of 1 confirms only
                // that a connection can be opened and a query run.
                sql = "SELECT COUNT(*) FROM ( Select @@version AS VERSION_TEXT ) A";
                expected = 1;
            }

            using (SqlConnection conn = new SqlConnection())
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    try
                    {
                        conn.ConnectionString = connection;
                        cmd.CommandText = sql;
                        cmd.CommandType = CommandType.Text;
                        cmd.Connection = conn;
                        conn.Open();
                        string retval = cmd.ExecuteScalar().ToString();
                        conn.Close();
                        int.TryParse(retval, out val);
                        // Same rule as the Oracle check: a count of at least expected counts as
                        // present, and any exception means false.
                        if (val >= expected)
                        {
                            ret = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        err = ex.Message;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Installs only the response table on SQL Server. No sequences are needed because the
        /// table's identity column supplies qual_post_id.
        /// </summary>
        public async Task InstallComponentsSqlServer()
        {
            string message = string.Empty;

            // The returned flag and message are ignored here, and failures are logged inside
            // InstallComponentSqlServer.
            InstallComponentSqlServer("QUAL_LISTENER_RESPONSE", ref message);
        }

        /// <summary>
        /// Install database component
        /// </summary>
        public bool InstallComponentSqlServer(string ComponentName, ref string ErrorMessage)
        {

            // A hard-coded method name used in the failure log entry.
            string name = "InstallComponentSqlServer";
            string connectionString = _config.GetConnectionString(DBConn1);
            string sql = string.Empty;
            string err = string.Empty;
            bool success = false;
            // first, check if database is already valid for this component...
            // leave blank, no need to log this, it's an optional piece?
            success = CheckDatabaseSqlServer(ComponentName, ref err);
            // Returns early when the table already passes its check, so calling this repeatedly
            // does not try to recreate it.
            if (success == true)
            {
                return success;
            }

            if (ComponentName == "QUAL_LISTENER_RESPONSE")
            {
                // The identity(1000,1) column supplies qual_post_id starting at 1000, and
                // SaveEventJSONSqlServer reads it back with OUTPUT INSERTED. [status] is bracketed
                // to keep the identifier unambiguous.
                sql = @"CREATE TABLE qual_listener_response (
                              qual_post_id int identity(1000,1), 
                              qual_post_body varchar(max), 
                              load_date datetime default getdate() not null, 
                              response_id varchar(25), 
                              survey_id varchar(25), 
                              complete_date datetime, 
                              [status] varchar(25), 
                              brand_id varchar(50), 
                              topic varchar(200), 
                              recipient_id varchar(25), 
                              distribution_id varchar(25), 
                              response_json varchar(max), 
                              response_json_date datetime
                        )";
            }
            else if (ComponentName == "LOGUSAGE")
            {
                // Identifiers that collide with T-SQL keywords or built-in names are written in
                // brackets. LOGUSAGE is not requested by InstallComponentsSqlServer, but it is
                // handled here if a caller passes that name.
                sql = @"CREATE TABLE LogUsage (  
                          hitid int identity(1000,1), 
                          hitdate datetime default getdate(), 
                          loglevel varchar(64), 
                          appname varchar(64) default 'n/a', 
                          [ip] varchar(50), 
                          username varchar(50), 
                          [url] varchar(256), 
                          querystring varchar(4000), 
                          host varchar(128), 
                          scheme varchar(32), 
                          method varchar(32), 
                          protocol varchar(32), 
                          headers varchar(4000), 
                          [message] varchar(max), 
                          errormessage varchar(max),
                          authtype varchar(50), 
                          authuser varchar(128), 
                          auditid varchar(128) 
                       ) ";
            }

            // now create ...
            using (SqlConnection conn = new SqlConnection())
            {
                // As in the Oracle version, the catch only records the CREATE error, and the
                // re-check below decides the result.
                using (SqlCommand command = new SqlCommand())
                {
                    conn.ConnectionString = connectionString;
                    command.CommandText = sql;
                    command.CommandType = CommandType.Text;
                    command.Connection = conn;
                    // A component name that is not handled leaves sql empty, so ExecuteNonQuery
                    // fails and ErrorMessage receives that message.
                    try
                    {
                        conn.Open();
                        command.ExecuteNonQuery();
                        conn.Close();
                    }
                    catch (Exception ex)
                    {
                        ErrorMessage = ex.Message;
                    }
                    // See if the database component is installed now...
                    success = CheckDatabaseSqlServer(ComponentName, ref err);
                    // Logs only when the table is still missing after the attempt, together with
                    // the CREATE's error text.
                    if (success == false)
                    {
                        Log.Error("Unable to install component " + ComponentName + ": " + ErrorMessage, name + ": Exception");
                    }
                }
            }
            // True only if CheckDatabaseSqlServer now finds the component.
            return success;
        }

    }
}
