/*
 * A thin Dapper layer over Oracle. Each method reads a connection string from configuration, opens
 * a new OracleConnection for that single call inside a using block, and runs a query, a statement
 * or a stored procedure with the caller's parameter object. Methods without a key use the
 * configuration name held in DBConn1. The AtDB variants take the connection-string key from the
 * caller. Query methods set Dapper's static underscore-matching flag before mapping, and
 * single-item methods return the first row or the type's default.
 */
using Dapper;
using Microsoft.Extensions.Configuration;
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace QualtricsListener.Services
{
    public class DBAccess : IDBAccess
    {
        #region Args

        private readonly IConfiguration _config;

        #endregion

        /// <summary>
        /// This holds the connection-string key, not the connection string itself.
        /// GetConnectionString looks it up under the ConnectionStrings section, so changing this
        /// property redirects every later call that uses it.
        /// </summary>
        public string DBConn1 { get; set; } = "DBConn1";

        public DBAccess(IConfiguration config)
        {
            _config = config;
        }


        public async Task<IEnumerable<T>> GetData<T, U>(string sql, U parameters)
        {
            string connectionString;
            connectionString = _config.GetConnectionString(DBConn1);

            // The query is awaited inside the using block so the connection is not disposed while
            // the query is still running. Returning the task without awaiting it would dispose the
            // connection too early.
            using (IDbConnection db = new OracleConnection(connectionString))
            {
                // This flag is static, so it affects every Dapper mapping in the process. With it
                // set, a column such as USER_ID fills a property named UserId.
                DefaultTypeMap.MatchNamesWithUnderscores = true; //Maps db column names with underscores to model
                return await db.QueryAsync<T>(sql, parameters);
            }
        }

        public async Task<T> GetDataItem<T, U>(string sql, U parameters)
        {
            string connectionString;
            connectionString = _config.GetConnectionString(DBConn1);

            using (IDbConnection db = new OracleConnection(connectionString))
            {
                DefaultTypeMap.MatchNamesWithUnderscores = true; //Maps db column names with underscores to model
                // QueryAsync buffers all rows before FirstOrDefault takes the first. With no rows,
                // the result is null for reference types and 0 for numeric types.
                return (await db.QueryAsync<T>(sql, parameters)).FirstOrDefault();
            }
        }

        //Note:  Temporary to address issue with a read-only DB
        public async Task<IEnumerable<T>> GetDataAtDB<T, U>(string sql, U parameters, string dbconnkey)
        {
            string connectionString;
            connectionString = _config.GetConnectionString(dbconnkey);

            using (IDbConnection db = new OracleConnection(connectionString))
            {
                DefaultTypeMap.MatchNamesWithUnderscores = true; //Maps db column names with underscores to model
                return await db.QueryAsync<T>(sql, parameters);
            }
        }

        //Note:  Temporary to address issue with a read-only DB
        public async Task<T> GetDataItemAtDB<T, U>(string sql, U parameters, string dbconnkey)
        {
            string connectionString;
            connectionString = _config.GetConnectionString(dbconnkey);

            using (IDbConnection db = new OracleConnection(connectionString))
            {
                DefaultTypeMap.MatchNamesWithUnderscores = true; //Maps db column names with underscores to model
                return (await db.QueryAsync<T>(sql, parameters)).FirstOrDefault();
            }
        }

        /// <summary>
        /// ExecuteAsync returns an affected-row count, which is discarded here, so callers cannot
        /// tell whether any row changed.
        /// </summary>
        public async Task SaveData<T>(string sql, T parameters)
        {
            string connectionString;
            connectionString = _config.GetConnectionString(DBConn1);

            using (IDbConnection db = new OracleConnection(connectionString))
            {
                await db.ExecuteAsync(sql, parameters);
            }
        }

        //Note:  Temporary to address issue with a read-only DB
        public async Task SaveDataAtDB<T>(string sql, T parameters, string dbconnkey)
        {
            string connectionString;
            connectionString = _config.GetConnectionString(dbconnkey);

            using (IDbConnection db = new OracleConnection(connectionString))
            {
                await db.ExecuteAsync(sql, parameters);
            }
        }

        public async Task ExecuteProcedure<T>(string sql, T parameters)
        {
            string connectionString;
            connectionString = _config.GetConnectionString(DBConn1);

            using (IDbConnection db = new OracleConnection(connectionString))
            {
                // With CommandType.StoredProcedure, sql is the procedure name. Output parameters
                // in a DynamicParameters object are filled once this await completes, and
                // AppUserSvc reads them after that.
                await db.ExecuteAsync(sql, parameters, null, null, CommandType.StoredProcedure);
            }
        }

        //Note:  Temporary to address issue with a read-only DB
        public async Task ExecuteProcedureAtDB<T>(string sql, T parameters, string dbconnkey)
        {
            string connectionString;
            connectionString = _config.GetConnectionString(dbconnkey);

            using (IDbConnection db = new OracleConnection(connectionString))
            {
                await db.ExecuteAsync(sql, parameters, null, null, CommandType.StoredProcedure);
            }
        }

        public async Task<T> GetRefCursorItem<T, U>(string sql, U parameters)
        {
            string connectionString;
            connectionString = _config.GetConnectionString(DBConn1);

            using (IDbConnection db = new OracleConnection(connectionString))
            {
                DefaultTypeMap.MatchNamesWithUnderscores = true; //Maps db column names with underscores to model
                // Rows produced by the procedure are mapped like query rows, and only the first is
                // kept, or default if there is none.
                return (await db.QueryAsync<T>(sql, parameters, null, null, CommandType.StoredProcedure)).FirstOrDefault();
            }
        }

        public async Task<IEnumerable<T>> GetRefCursor<T, U>(string sql, U parameters)
        {
            string connectionString;
            connectionString = _config.GetConnectionString(DBConn1);

            using (IDbConnection db = new OracleConnection(connectionString))
            {
                DefaultTypeMap.MatchNamesWithUnderscores = true; //Maps db column names with underscores to model
                return await db.QueryAsync<T>(sql, parameters, null, null, CommandType.StoredProcedure);
            }
        }

        public async Task<IEnumerable<T1>> GetRefCursor<T1, T2, T3, T4, U>(string sql, Func<T1, T2, T3, T4, T1> map, string spliton, U parameters)
        {
            string connectionString;
            connectionString = _config.GetConnectionString(DBConn1);

            using (IDbConnection db = new OracleConnection(connectionString))
            {
                DefaultTypeMap.MatchNamesWithUnderscores = true; //Maps db column names with underscores to model
                // Each row is split into four objects at the column names listed in spliton. map
                // combines them into the T1 that is returned. Results are buffered, which is the
                // true argument.
                return await db.QueryAsync<T1, T2, T3, T4, T1>(sql, map, parameters, null, true, spliton, null, CommandType.StoredProcedure);
            }
        }
    }
}
