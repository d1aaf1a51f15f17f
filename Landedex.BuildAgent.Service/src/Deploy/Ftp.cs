using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using FluentFTP;

namespace Landedex.Deploy.Ftp
{
    public class Module : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<FtpDeploymentProvider>().Keyed<IDeploymentProvider>("ftp");
        }
    }

    /// <summary>
    /// Uploads the artifacts to a folder of an FTP server, or an FTPS one with protocol "ftps".
    /// Settings: server (host or host:port), username, password, folder, protocol, artifact.
    /// </summary>
    public class FtpDeploymentProvider : IDeploymentProvider
    {
        public async Task Deploy(IDeploymentConsole console, DeploymentContext context, Dictionary<string, string> settings, CancellationToken cancellationToken)
        {
            var server = settings.Required("FTP", "server").Split(':');
            using var client = new AsyncFtpClient(server[0], settings.Optional("username", "anonymous"), settings.Optional("password", ""), server.Length > 1 ? int.Parse(server[1]) : 0);
            if ("ftps".Equals(settings.Optional("protocol"), StringComparison.OrdinalIgnoreCase))
            {
                client.Config.EncryptionMode = FtpEncryptionMode.Explicit;
                client.Config.ValidateAnyCertificate = true;
            }
            await client.Connect(cancellationToken);

            foreach (var artifact in context.SelectArtifacts(settings))
            {
                var path = "/" + settings.InFolder(artifact.FileName);
                console.WriteLine($"Uploading {artifact.FileName} to ftp://{server[0]}{path}");
                var status = await client.UploadFile(await artifact.GetFile(cancellationToken), path, FtpRemoteExists.Overwrite, true, token: cancellationToken);
                if (status == FtpStatus.Failed)
                {
                    throw new Exception($"Uploading {artifact.FileName} to the FTP server failed.");
                }
            }
            await client.Disconnect(cancellationToken);
        }
    }
}
