using System.Collections.Generic;
using Landedex.Models;

namespace Landedex.HostAgent
{
    /// <summary>
    /// The host agent's stored data: the database itself and the clouds kept in it.
    /// </summary>
    public interface IAppData
    {
        /// <summary>
        /// Creates DataDir and brings the database up to the latest migration.
        /// </summary>
        void Initialize();

        IList<BuildCloudConfigurationModel> GetClouds();

        void SaveCloud(BuildCloudConfigurationModel configuration);

        void DeleteCloud(int buildCloudId);
    }
}
