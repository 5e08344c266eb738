/*
 * Declares a single synchronous check reporting whether the license holds.
 */
using System.Runtime.Versioning;
using QualtricsListener.Models.v1;
using Serilog;

namespace QualtricsListener.Services.v1;

public interface IQualtricsLicenseSvc
{
    bool isLicenseValid ();
}
