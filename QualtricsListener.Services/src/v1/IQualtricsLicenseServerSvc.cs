using System.Collections.Generic;
using System.Threading.Tasks;
using QualtricsListener.Models.v1;

namespace QualtricsListener.Services.v1;

/// <summary>
///     Connections to the license service.
/// </summary>
public interface IQualtricsLicenseServerSvc
{
    /// <summary>
    ///     Gets the license information for the given license key and IP.
    /// </summary>
    public Task<IEnumerable <QualtricsLicenseModel> > GetLicenseInfo (string licenseKey, string IP);

}
