using System;
using System.Data;
using Microsoft.SqlServer.Management.Smo;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Logging;

namespace Oblatix.ManicTime.ServerWizard.ServerWizard.SqlSetup.CreateNew
{
    /// <summary>
    /// Lists the SQL Server instances on the network in the background. The result is an
    /// EnumerableRowCollection of DataRow, or null where they can't be listed.
    /// </summary>
    public class SqlDataPreloader : AbstractDataPreloader
    {
        public override void StartLoading()
        {
            StartLoadingData(() =>
            {
                try
                {
                    return SmoApplication.EnumAvailableSqlServers(false).AsEnumerable();
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                    return null;
                }
            });
        }
    }
}
