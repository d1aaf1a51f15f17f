/*
 * Registers the SQL Database provider under "sqldatabase". Its Deploy checks that the connection
 * string names a database, then loads each selected SSDT package and publishes it with DacFx,
 * echoing DacFx messages to the console.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Dac;

namespace Landedex.Deploy.SqlDatabase
{
    public class Module : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<SqlDatabaseDeploymentProvider>().Keyed<IDeploymentProvider>("sqldatabase");
        }
    }

    /// <summary>
    /// Publishes the SSDT package (.dacpac) artifact to the database its connection string names,
    /// creating or upgrading it. Settings: connectionString, artifact.
    /// </summary>
    public class SqlDatabaseDeploymentProvider : IDeploymentProvider
    {
        public async Task Deploy(IDeploymentConsole console, DeploymentContext context, Dictionary<string, string> settings, CancellationToken cancellationToken)
        {
            var connectionString = settings.Required("SQL Database", "connectionString");
            // The database name comes from Initial Catalog because DacServices.Deploy takes it as
            // an argument apart from the connection.
            var database = new SqlConnectionStringBuilder(connectionString).InitialCatalog;
            if (string.IsNullOrEmpty(database))
            {
                throw new ArgumentException("SQL Database deployment needs the database (Initial Catalog) in the \"connectionString\" setting.");
            }

            var services = new DacServices(connectionString);
            // Subscribed once before the loop, so the messages of every package reach the console.
            services.Message += (sender, e) => console.WriteLine(e.Message.ToString());
            foreach (var artifact in context.SelectArtifacts(settings, ArtifactType.SsdtPackage))
            {
                console.WriteLine($"Publishing {artifact.FileName} to database {database}");
                using var package = DacPackage.Load(await artifact.GetFile(cancellationToken));
                // Deploy blocks, so it runs on the thread pool; true lets it upgrade a database
                // that already exists, and null uses the default options.
                await Task.Run(() => services.Deploy(package, database, true, null, cancellationToken), cancellationToken);
            }
        }
    }
}
