using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Azure.Storage;
using Azure.Storage.Blobs;

namespace Landedex.Deploy.Azure
{
    public class Module : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<AzureBlobDeploymentProvider>().Keyed<IDeploymentProvider>("azureblob");
        }
    }

    /// <summary>
    /// Uploads the artifacts to a blob container, under "folder" when one is set. Settings:
    /// storageAccountName, storageAccessKey, container, folder, artifact, and endpoint for another
    /// blob service than the account's.
    /// </summary>
    public class AzureBlobDeploymentProvider : IDeploymentProvider
    {
        public async Task Deploy(IDeploymentConsole console, DeploymentContext context, Dictionary<string, string> settings, CancellationToken cancellationToken)
        {
            var account = settings.Required("Azure Blob", "storageAccountName");
            var credential = new StorageSharedKeyCredential(account, settings.Required("Azure Blob", "storageAccessKey"));
            var endpoint = new Uri(settings.Optional("endpoint", $"https://{account}.blob.core.windows.net"));
            var container = new BlobServiceClient(endpoint, credential).GetBlobContainerClient(settings.Required("Azure Blob", "container"));
            await container.CreateIfNotExistsAsync(cancellationToken: cancellationToken);

            foreach (var artifact in context.SelectArtifacts(settings))
            {
                var name = settings.InFolder(artifact.FileName);
                console.WriteLine($"Uploading {artifact.FileName} to {container.Uri}/{name}");
                await container.GetBlobClient(name).UploadAsync(await artifact.GetFile(cancellationToken), true, cancellationToken);
            }
        }
    }
}
