using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Autofac;

namespace Landedex.Deploy.Aws
{
    public class Module : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<S3DeploymentProvider>().Keyed<IDeploymentProvider>("s3");
        }
    }

    /// <summary>
    /// Uploads the artifacts to an S3 bucket, under "folder" when one is set. Settings: bucket,
    /// region, accessKeyId and secretAccessKey (else the SDK's own credentials), folder, artifact,
    /// and serviceUrl for another S3 service.
    /// </summary>
    public class S3DeploymentProvider : IDeploymentProvider
    {
        public async Task Deploy(IDeploymentConsole console, DeploymentContext context, Dictionary<string, string> settings, CancellationToken cancellationToken)
        {
            var bucket = settings.Required("S3", "bucket");
            var config = new AmazonS3Config { RegionEndpoint = Amazon.RegionEndpoint.GetBySystemName(settings.Optional("region", "us-east-1")) };
            if (settings.Optional("serviceUrl") != null)
            {
                config.ServiceURL = settings.Optional("serviceUrl");
                config.ForcePathStyle = true;
            }
            var accessKeyId = settings.Optional("accessKeyId");
            using var client = accessKeyId != null
                ? new AmazonS3Client(new BasicAWSCredentials(accessKeyId, settings.Required("S3", "secretAccessKey")), config)
                : new AmazonS3Client(config);

            foreach (var artifact in context.SelectArtifacts(settings))
            {
                var key = settings.InFolder(artifact.FileName);
                console.WriteLine($"Uploading {artifact.FileName} to s3://{bucket}/{key}");
                await client.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = key, FilePath = await artifact.GetFile(cancellationToken) }, cancellationToken);
            }
        }
    }
}
