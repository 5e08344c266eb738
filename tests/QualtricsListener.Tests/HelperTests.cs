/*
 * Exercises the helper services directly, without going through HTTP, except for the claims
 * transformer, which is resolved from a Service host's container. LateProcedures is created at run
 * time as the IDBAccess implementation handed to AppUserSvc, so every procedure call returns a
 * Task that completes only after a delay. The input-rule test sets the culture to invariant before
 * it parses anything. The crypto test gives two CryptoSvc instances the same ephemeral
 * data-protection provider, so the only thing that differs between them is CryptoKey.
 */
using System.Data;
using System.Globalization;
using System.Reflection;
using System.Security.Claims;
using Dapper;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using QualtricsListener.Models;
using QualtricsListener.Services;
using QualtricsListener.Services.HelperSvc;
using Xunit;

namespace QualtricsListener.Tests
{
    public class HelperTests
    {
        /// <summary>
        /// A database whose procedures finish later, as a server's do: after a pause each sets the
        /// outputs given, or fails with the error given.
        /// </summary>
        public class LateProcedures : DispatchProxy
        {
            /// <summary>
            /// Once the delay ends, each entry is added to the call's DynamicParameters as an Int32
            /// output under its key; an empty dictionary adds nothing.
            /// </summary>
            public Dictionary<string, int> Outputs { get; } = new Dictionary<string, int>();
            /// <summary>
            /// Once this is set, every later call throws a DataException with this message instead
            /// of adding outputs; nothing here clears it again.
            /// </summary>
            public string? Error { get; set; }

            /// <summary>
            /// Every IDBAccess method, whatever its name, lands here and gets back the
            /// still-running Task from Finish. The second argument must be a DynamicParameters, or
            /// the cast throws.
            /// </summary>
            protected override object? Invoke(MethodInfo? method, object?[]? args) => Finish((DynamicParameters)args![1]!);

            private async Task Finish(DynamicParameters parameters)
            {
                // The pause keeps the Task pending when the caller receives it, so a caller that
                // reads the outputs before awaiting sees none of them.
                await Task.Delay(100);
                // The throw comes after the delay, so the failure surfaces when the Task is
                // awaited rather than when the method is called.
                if (Error != null) throw new DataException(Error);
                foreach (var output in Outputs) parameters.Add(output.Key, output.Value, DbType.Int32, ParameterDirection.Output);
            }
        }

        [Fact]
        public async Task AppUserCallsReadTheProcedureOnlyOnceItHasFinished()
        {
            IDBAccess db = DispatchProxy.Create<IDBAccess, LateProcedures>();
            // Create returns a LateProcedures that also implements IDBAccess, so the same object
            // can be cast back to configure it.
            var procedures = (LateProcedures)db;
            procedures.Outputs["p_UserID"] = 7;
            procedures.Outputs["p_LockInd"] = 1;
            var users = new AppUserSvc(db);

            // AppUserID can only be 7 if AuthorizeUser awaits the procedure before reading
            // p_UserID.
            Assert.Equal(7, (await users.AuthorizeUser("someone", 3)).AppUserID);
            Assert.Equal(1, await users.LockUserIfRequired("someone", 5));

            // From here on, every call throws; AuthorizeUser is expected to turn this message into
            // a Locked result rather than let the exception escape.
            procedures.Error = "ORA-20001: User is locked";
            Assert.True((await users.AuthorizeUser("someone", 3)).Locked);
        }

        [Fact]
        public async Task InputRulesAcceptAndRejectAsTheySay()
        {
            // The date and time rules parse under the current culture, so it is fixed here to keep
            // the expectations below stable.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Assert.True(new DateMMddyyyyModel().IsValid("01/15/2024"));
            // Null counts as valid, so the rule only constrains values that are present.
            Assert.True(new DateMMddyyyyModel().IsValid(null));
            Assert.False(new DateMMddyyyyModel().IsValid("13/45/2024"));
            Assert.True(new TimeHHmmModel().IsValid("23:59"));
            // 24:00 fails, and so does the one-digit hour 7:05, so this rule needs two-digit hours
            // from 00 to 23.
            Assert.False(new TimeHHmmModel().IsValid("24:00"));
            Assert.False(new TimeHHmmModel().IsValid("7:05"));
            Assert.True(new TimehhmmttModel().IsValid("9:30pm"));
            Assert.True(new TimehhmmttModel().IsValid("09:30 AM"));
            Assert.False(new TimehhmmttModel().IsValid("13:00 pm"));

            var input = new InputValidationSvc();
            Assert.True(await input.IsDateValid("2024-01-15", "yyyy-MM-dd"));
            Assert.False(await input.IsDateValid("15/01/2024", "yyyy-MM-dd"));
            Assert.True(await input.IsTagFree("plain text"));
            Assert.False(await input.IsTagFree("<script>"));
            string msg = "";
            // msg is only checked after the failing calls, each of which writes its reason there.
            Assert.True(await input.IsDateRangeValid("2024-01-01", "2024-01-10", 1, 30, ref msg));
            Assert.False(await input.IsDateRangeValid("2024-01-10", "2024-01-01", 1, 30, ref msg));
            Assert.Equal("Range: End > Start", msg);
            // Two days between the 1st and the 3rd is below the 5-day minimum.
            Assert.False(await input.IsDateRangeValid("2024-01-01", "2024-01-03", 5, 30, ref msg));
            Assert.Equal("Range: 5 day minimum", msg);
            // With a maximum of 400 the refusal is worded in months, and with 2000 (below) it is
            // worded in years.
            Assert.False(await input.IsDateRangeValid("2020-01-01", "2024-01-01", 1, 400, ref msg));
            Assert.Equal("Range: 13 month maximum", msg);
            Assert.False(await input.IsDateRangeValid("2000-01-01", "2024-01-01", 1, 2000, ref msg));
            Assert.Equal("Range: 5 year maximum", msg);
            Assert.False(await input.IsDateRangeValid("never", "2024-01-01", 1, 30, ref msg));
            Assert.Equal("Invalid Dates", msg);
        }

        [Fact]
        public void CryptoRoundTripsOnlyUnderItsOwnKey()
        {
            var provider = new EphemeralDataProtectionProvider();
            // Because both services share one provider, a failed decrypt can only be caused by the
            // different CryptoKey.
            var crypto = new CryptoSvc(Options.Create(new AppSettings { CryptoKey = "first" }), provider);
            var other = new CryptoSvc(Options.Create(new AppSettings { CryptoKey = "second" }), provider);

            string secret = crypto.EncryptModel(new AuditLoginModel { UserName = "someone", SuccessInd = 1 });

            Assert.Equal("someone", crypto.DecryptModel<AuditLoginModel>(secret).UserName);
            Assert.ThrowsAny<Exception>(() => other.DecryptModel<AuditLoginModel>(secret));
        }

        [Fact]
        public async Task ClaimsTransformerAuthorizesOnlyAuthenticatedIdentitiesWithClaims()
        {
            using var service = new Service();
            using var scope = service.Services.CreateScope();
            var transformer = scope.ServiceProvider.GetRequiredService<IClaimsTransformation>();

            // The authentication type "Bearer" makes this identity authenticated, and it carries
            // one claim.
            var signedIn = await transformer.TransformAsync(new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("cid", "client") }, "Bearer")));
            // A ClaimsIdentity built without an authentication type is unauthenticated and has no
            // claims, yet it still gains the Authenticated role but not the Authorized one.
            var anonymous = await transformer.TransformAsync(new ClaimsPrincipal(new ClaimsIdentity()));

            Assert.True(signedIn.IsInRole("Authenticated") && signedIn.IsInRole("Authorized"));
            Assert.True(anonymous.IsInRole("Authenticated"));
            Assert.False(anonymous.IsInRole("Authorized"));
        }
    }
}
