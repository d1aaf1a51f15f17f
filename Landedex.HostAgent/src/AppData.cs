using System.Collections.Generic;
using System.IO;
using System.Linq;
using Landedex.HostAgent.Data;
using Landedex.Models;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace Landedex.HostAgent
{
    public class AppData : IAppData
    {
        public void Initialize()
        {
            Directory.CreateDirectory(HostAgentContext.DataDirectory);
            using var db = new HostAgentContext();
            db.Database.Migrate();
        }

        public IList<BuildCloudConfigurationModel> GetClouds()
        {
            using var db = new HostAgentContext();
            return db.Clouds.OrderBy(c => c.CloudId).AsEnumerable()
                .Select(c => JsonConvert.DeserializeObject<BuildCloudConfigurationModel>(c.ConfigurationJson))
                .ToList();
        }

        public void SaveCloud(BuildCloudConfigurationModel configuration)
        {
            using var db = new HostAgentContext();
            var cloud = db.Clouds.Find(configuration.BuildCloudId);
            if (cloud == null)
            {
                cloud = new Cloud { CloudId = configuration.BuildCloudId };
                db.Clouds.Add(cloud);
            }
            cloud.ConfigurationJson = JsonConvert.SerializeObject(configuration);
            db.SaveChanges();
        }

        /// <summary>
        /// Deleting the row deletes the rows of any workers left in the cloud with it.
        /// </summary>
        public void DeleteCloud(int buildCloudId)
        {
            using var db = new HostAgentContext();
            var cloud = db.Clouds.Find(buildCloudId);
            if (cloud != null)
            {
                db.Clouds.Remove(cloud);
                db.SaveChanges();
            }
        }
    }
}
