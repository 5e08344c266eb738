/*
 * Declares asynchronous, Dapper-style data access: list and single-item queries, saves, procedure
 * calls and ref-cursor reads, where the first four also have an AtDB form taking a connection key.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dapper;

namespace QualtricsListener.Services
{
    public interface IDBAccess
    {
        public Task<IEnumerable<T>> GetData<T, U>(string sql, U parameters);

        public Task<T> GetDataItem<T, U>(string sql, U parameters);

        public Task<IEnumerable<T>> GetDataAtDB<T, U>(string sql, U parameters, string dbconnkey);

        public Task<T> GetDataItemAtDB<T, U>(string sql, U parameters, string dbconnkey);

        public Task SaveData<T>(string sql, T parameters);

        public Task SaveDataAtDB<T>(string sql, T parameters, string dbconnkey);

        public Task ExecuteProcedure<T>(string sql, T parameters);

        public Task ExecuteProcedureAtDB<T>(string sql, T parameters, string dbconnkey);

        public Task<T> GetRefCursorItem<T, U> (string sql, U parameters);

        public Task<IEnumerable<T>> GetRefCursor<T, U>(string sql, U parameters);

        /// <summary>
        /// Multi-mapping read: each result row is split into T1 to T4 at the columns named in
        /// spliton, and map combines them into the returned T1.
        /// </summary>
        public Task<IEnumerable<T1>> GetRefCursor<T1, T2, T3, T4, U> (string sql, Func<T1, T2, T3, T4, T1> map, string spliton, U parameters);

    }
}
