using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using QualtricsListener.Models.v1;

namespace QualtricsListener.Services.v1;

/// <summary>
/// Stores survey response events and installs or checks the database objects they need.
/// </summary>
public interface IQualtricsSvc
{
    /// <summary>
    ///     Save all of the current objects passed to this system.
    /// </summary>
    public Task<IEnumerable <QualtricsModel> > SaveEventPostBody (
        ref Int32 id, QualtricsResponseModel model, bool licenseIsValid);

    /// <summary>
    ///     Validate the installed database objects.
    /// </summary>
    public Task<IEnumerable <QualtricsDatabaseValidationModel> > ValidateInstall ();

    /// <summary>
    /// SQL Server counterpart of ValidateInstall.
    /// </summary>
    public Task<IEnumerable <QualtricsDatabaseValidationModel> > ValidateInstallSqlServer ();

    /// <summary>
    ///     Build all of the database objects that we need for this repo to work.
    /// </summary>
    public Task InstallComponents ();

    /// <summary>
    /// SQL Server counterpart of InstallComponents.
    /// </summary>
    public Task InstallComponentsSqlServer ();
}
