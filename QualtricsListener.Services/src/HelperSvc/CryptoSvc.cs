/*
 * Serializes objects to JSON and protects them with ASP.NET Core data protection, and reverses
 * this to rebuild typed objects; both directions share one protector built at construction.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Options;
using QualtricsListener.Models;
using System.Text.Json;

namespace QualtricsListener.Services.HelperSvc
{
    public class CryptoSvc
    {
        private readonly  IDataProtector _dp; 
		private readonly AppSettings _appsettings;

        public CryptoSvc(IOptions<AppSettings> appsettings, IDataProtectionProvider idpp)
        {
            _appsettings = appsettings.Value;
            // The configured CryptoKey serves as the protector's purpose string, so text protected
            // under one purpose fails to unprotect under another.
            _dp = idpp.CreateProtector(_appsettings.CryptoKey);

        }
        public string EncryptModel(object value)
        {
            string sb=JsonSerializer.Serialize(value);
            return _dp.Protect(sb);
        }
        public T DecryptModel<T>(string cryptostring)
        {
            string sb=_dp.Unprotect(cryptostring);
            if (sb != null) { return JsonSerializer.Deserialize<T>(sb); }
            return default;
        }


    }
}
