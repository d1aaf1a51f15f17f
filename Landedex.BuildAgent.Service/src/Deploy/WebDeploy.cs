/*
 * Registers the Web Deploy provider under "webdeploy". Its Deploy builds one msdeploy destination
 * from the settings, then runs msdeploy sync for each selected package and throws on the first
 * nonzero exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Landedex.Utilities;

namespace Landedex.Deploy.WebDeploy
{
    public class Module : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<WebDeployDeploymentProvider>().Keyed<IDeploymentProvider>("webdeploy");
        }
    }

    /// <summary>
    /// Syncs the Web Deploy package artifact to a site of a server with msdeploy. Settings: server
    /// (the Web Deploy service URL), website, username, password, removeFiles (else files the
    /// package lacks stay on the site), artifact.
    /// </summary>
    public class WebDeployDeploymentProvider : IDeploymentProvider
    {
        /// <summary>
        /// On Windows this is the default install path under Program Files; elsewhere it is the
        /// bare name.
        /// </summary>
        private static string MsDeploy => RuntimeInfo.IsWindows
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "IIS", "Microsoft Web Deploy V3", "msdeploy.exe")
            : "msdeploy";

        public async Task Deploy(IDeploymentConsole console, DeploymentContext context, Dictionary<string, string> settings, CancellationToken cancellationToken)
        {
            var server = settings.Required("Web Deploy", "server");
            var website = settings.Required("Web Deploy", "website");
            var destination = $"auto,computerName=\"{server}\",authType=Basic,includeAcls=False";
            // Credentials are added only with a username, and a missing password becomes empty, so
            // username u gives ,userName="u",password="".
            if (settings.Optional("username") != null)
            {
                destination += $",userName=\"{settings.Optional("username")}\",password=\"{settings.Optional("password", "")}\"";
            }

            foreach (var package in context.SelectArtifacts(settings, ArtifactType.WebDeployPackage))
            {
                console.WriteLine($"Deploying {package.FileName} to {website} on {server}");
                // The package's local path and the website are quoted; without removeFiles,
                // DoNotDeleteRule keeps site files the package lacks.
                var arguments = $"-verb:sync -source:package=\"{await package.GetFile(cancellationToken)}\" -dest:{destination} " +
                    $"-setParam:name=\"IIS Web Application Name\",value=\"{website}\" -allowUntrusted" + (settings.Flag("removeFiles") ? "" : " -enableRule:DoNotDeleteRule");
                using var results = await ProcessEx.RunAsync(MsDeploy, arguments, cancellationToken);
                // Output and errors are written together once msdeploy has exited, output first.
                console.Write(results.StandardOutput + results.StandardError);
                if (results.ExitCode != 0)
                {
                    // Throwing here stops the loop, so later packages are not deployed.
                    throw new Exception($"msdeploy exited with code {results.ExitCode}.");
                }
            }
        }
    }
}
