/*
 * Adds or replaces package sources in the current user's NuGet configuration so builds can restore
 * from the account and project feeds served under LandedexUrl. The method loads the file, or
 * starts an empty configuration element when there is none. It then ensures the packageSources and
 * packageSourceCredentials sections exist, rewrites the entries for each enabled feed and saves. A
 * ConfiguredNuGetSources flag in build state makes later calls return without touching the file.
 */
using System;
using Landedex.BuildAgent.Models;
using System.IO;
using Landedex.Utilities;
using System.Linq;
using System.Xml.Linq;

namespace Landedex.BuildAgent.Service
{
  public class NuGetService : INuGetService
  {
    /// <summary>
    /// Each name serves as the add key under packageSources and as the element name under
    /// packageSourceCredentials, which ties a credential block to its source.
    /// </summary>
    private const string LANDEDEX_ACCOUNT_FEED_NAME = "LandedexAccountFeed";
    private const string LANDEDEX_PROJECT_FEED_NAME = "LandedexProjectFeed";
    
    private IBuildContextService _contextService;
    private IRemoteConsole _console;
    private IBuildState _buildState;

    private readonly Lazy<BuildContext> _lazyBuildContext;
    private BuildContext Context
    {
      get { return _lazyBuildContext.Value; }
    }

    public NuGetService(IBuildContextService contextService, IRemoteConsole console, IBuildState buildState)
    {
      _contextService = contextService;
      _console = console;
      _buildState = buildState;

      _lazyBuildContext = new Lazy<BuildContext>(
        () => _contextService.GetBuildContext());
    }

    public void ConfigureNuGetSources()
    {
      // && binds tighter than ||, so the method returns when both options are off or when the flag
      // records an earlier run.
      if (!Context.JobConfiguration.ConfigureNuGetAccountSource && !Context.JobConfiguration.ConfigureNuGetProjectSource
        || _buildState.GetValue("ConfiguredNuGetSources") != null)
        return;
      
      var username = "nuget";
      // Each credential block written uses the username nuget and the worker id as its password.
      var password = Context.WorkerId;

      XDocument nugetConfig = null;
      string nugetConfigPath = null;

      // Windows uses NuGet.config under APPDATA; other systems use ~/.nuget/NuGet/NuGet.Config.
      if (RuntimeInfo.IsWindows)
      {
        nugetConfigPath = Path.Combine(Environment.GetEnvironmentVariable("APPDATA"), "NuGet", "NuGet.config");
      }
      else
      {
        nugetConfigPath = Path.Combine(EnvironmentUtility.GetUserHomeDirectory(), ".nuget", "NuGet", "NuGet.Config");
      }

      var nugetConfigDir = Path.GetDirectoryName(nugetConfigPath);
      // Creating the directory first lets Save succeed where no NuGet folder exists yet.
      if (!Directory.Exists(nugetConfigDir))
        Directory.CreateDirectory(nugetConfigDir);

      if (File.Exists(nugetConfigPath))
      {
        nugetConfig = XDocument.Load(nugetConfigPath);
      }
      else
      {
        nugetConfig = new XDocument(new XElement("configuration"));
      }

      var configurationElem = nugetConfig.Document.Element("configuration");

      // Missing sections are added to the existing root, and any other sources and settings
      // already in the file are kept.
      var packageSourcesElem = configurationElem.Element("packageSources");
      if (packageSourcesElem == null)
      {
        packageSourcesElem = new XElement("packageSources");
        configurationElem.Add(packageSourcesElem);
      }

      var packageSourcesCredentialsElem = configurationElem.Element("packageSourceCredentials");
      if (packageSourcesCredentialsElem == null)
      {
        packageSourcesCredentialsElem = new XElement("packageSourceCredentials");
        configurationElem.Add(packageSourcesCredentialsElem);
      }

      // NuGet refuses an http source that is not marked as allowed.
      var allowHttp = Context.LandedexUrl.StartsWith("http:", StringComparison.OrdinalIgnoreCase) ? new XAttribute("allowInsecureConnections", "true") : null;

      // The account feed is written only when enabled and an id is known, e.g. feed id abc gives
      // {LandedexUrl}/nuget/abc.
      if (Context.JobConfiguration.ConfigureNuGetAccountSource && Context.NuGetAccountFeedId != null)
      {
        // Removing any entry with the same key before adding keeps one entry per feed across runs;
        // SingleOrDefault throws if the file already holds two.
        var existingSourceEntry = packageSourcesElem.Elements("add")
          .Where(e => e.Attribute("key").Value == LANDEDEX_ACCOUNT_FEED_NAME)
          .SingleOrDefault();
        if (existingSourceEntry != null)
        {
          existingSourceEntry.Remove();
        }
        // XElement ignores null content, so allowInsecureConnections is added only when
        // LandedexUrl starts with http:.
        packageSourcesElem.Add(new XElement("add",
          new XAttribute("key", LANDEDEX_ACCOUNT_FEED_NAME),
          new XAttribute("value", $"{Context.LandedexUrl}/nuget/{Context.NuGetAccountFeedId}"), allowHttp));

        var existingCredsEntry = packageSourcesCredentialsElem.Element(LANDEDEX_ACCOUNT_FEED_NAME);
        if (existingCredsEntry != null)
        {
          existingCredsEntry.Remove();
        }
        packageSourcesCredentialsElem.Add(new XElement(LANDEDEX_ACCOUNT_FEED_NAME,
          new XElement("add", new XAttribute("key", "Username"), new XAttribute("value", username)),
          new XElement("add", new XAttribute("key", "ClearTextPassword"), new XAttribute("value", password))));
      }

      if (Context.JobConfiguration.ConfigureNuGetProjectSource && Context.NuGetProjectFeedId != null)
      {
        var existingSourceEntry = packageSourcesElem.Elements("add")
          .Where(e => e.Attribute("key").Value == LANDEDEX_PROJECT_FEED_NAME)
          .SingleOrDefault();
        if (existingSourceEntry != null)
        {
          existingSourceEntry.Remove();
        }
        packageSourcesElem.Add(new XElement("add",
          new XAttribute("key", LANDEDEX_PROJECT_FEED_NAME),
          new XAttribute("value", $"{Context.LandedexUrl}/nuget/{Context.NuGetProjectFeedId}"), allowHttp));

        // Project feed credentials are written only for private repositories; for a public one,
        // any existing credentials block for this feed is left as it is.
        if (Context.IsPrivateRepository)
        {
          var existingCredsEntry = packageSourcesCredentialsElem.Element(LANDEDEX_PROJECT_FEED_NAME);
          if (existingCredsEntry != null)
          {
            existingCredsEntry.Remove();
          }
          packageSourcesCredentialsElem.Add(new XElement(LANDEDEX_PROJECT_FEED_NAME,
            new XElement("add", new XAttribute("key", "Username"), new XAttribute("value", username)),
            new XElement("add", new XAttribute("key", "ClearTextPassword"), new XAttribute("value", password))));
        }
      }

      nugetConfig.Save(nugetConfigPath);

      // The flag is set only after a successful save, so an exception before this point lets a
      // later call try again.
      _buildState.SetValue("ConfiguredNuGetSources", "true");
    }
  }
}
