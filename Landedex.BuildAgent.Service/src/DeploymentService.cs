/*
 * Runs the deploy phase of a build job according to the job's deploy mode, either calling
 * deployment providers or running the user's deploy scripts. Both methods share one build context,
 * fetched lazily on first access of Context and then cached. RunDeployment calls
 * GetDeploymentTasks. That method filters the configured deployments by branch and
 * environment-variable conditions and packages each remaining one with its settings, build
 * metadata and artifacts. Each task's provider is then resolved from the Autofac scope by its
 * lowercased name. A DeployRun flag in build state marks a completed provider run so that later
 * calls skip it.
 */
using Autofac;
using Landedex.BuildAgent.Models;
using Landedex.Deploy;
using Landedex.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Landedex.BuildAgent.Service
{
  public class DeploymentService : IDeploymentService
  {
    private ILifetimeScope _scope;
    private IBuildContextService _contextService;
    private IRemoteConsole _console;
    private IBuildState _buildState;
    private IShellService _shell;
    private IDeploymentConsole _deploymentConsole;

    /// <summary>
    /// Constructing the service does not call GetBuildContext; the first read of Context does, and
    /// that value is reused for the instance's lifetime.
    /// </summary>
    private readonly Lazy<BuildContext> _lazyBuildContext;
    private BuildContext Context
    {
      get { return _lazyBuildContext.Value; }
    }

    public DeploymentService(ILifetimeScope scope, IBuildContextService contextService, IRemoteConsole console, IBuildState buildState, IShellService shell, IDeploymentConsole deploymentConsole)
    {
      _scope = scope;
      _contextService = contextService;
      _console = console;
      _buildState = buildState;
      _shell = shell;
      _deploymentConsole = deploymentConsole;

      _lazyBuildContext = new Lazy<BuildContext>(
        () => _contextService.GetBuildContext());
    }

    public async Task RunDeployment()
    {
      Trace.TraceInformation("Deploy started");

      // A non-empty PullRequestId marks a pull request build, which deploys only when
      // EnableDeploymentInPullRequests is set.
      var isPullRequest = !string.IsNullOrEmpty(Context.PullRequestId);
      if (Context.JobConfiguration.DeployMode == "none" || (isPullRequest && !Context.EnableDeploymentInPullRequests))
        return;

      // DeployRun is set only after every provider call has returned, so an exception from a
      // provider leaves it unset.
      if (Context.JobConfiguration.DeployMode == "providers" && _buildState.GetValue("DeployRun") == null)
      {
        var deployments = GetDeploymentTasks();
        // With no tasks left after filtering, neither the before_deploy nor the after_deploy
        // scripts run, and DeployRun stays unset.
        if (deployments.Count > 0)
        {
          await _shell.Run(Context.JobConfiguration.BeforeDeployScripts, "before_deploy", false, false);
          foreach (var deployment in deployments)
          {
            _console.WriteLine($"Deploying artifacts using {deployment.ProviderName} provider", ConsoleColor.Cyan);
            // The lookup key is the provider name lowercased with the invariant culture, e.g.
            // "Azure" becomes "azure"; Autofac's ResolveKeyed throws when no component is
            // registered under that key.
            var provider = _scope.ResolveKeyed<IDeploymentProvider>(deployment.ProviderName.ToLowerInvariant());

            // Deploys run one at a time in configuration order, each awaited before the next, with
            // no cancellation possible through this call.
            await provider.Deploy(_deploymentConsole, deployment.DeploymentContext, deployment.ProviderSettings, CancellationToken.None);
          }
          _buildState.SetValue("DeployRun", "true");
          await _shell.Run(Context.JobConfiguration.AfterDeployScripts, "after_deploy", false, false);
        }
      }
      else if (Context.JobConfiguration.DeployMode == "script")
      {
        // Script mode runs the three script groups in this fixed order and sets no state flag, so
        // it runs again on every call.
        await _shell.Run(Context.JobConfiguration.BeforeDeployScripts, "before_deploy", false, false);
        await _shell.Run(Context.JobConfiguration.DeployScripts, "deploy_script", false, false);
        await _shell.Run(Context.JobConfiguration.AfterDeployScripts, "after_deploy", false, false);
      }
    }

    /// <summary>
    /// Returns one task per configured deployment that passes its filters, in configuration order;
    /// a skipped deployment gets a yellow console notice instead.
    /// </summary>
    public IList<DeploymentTask> GetDeploymentTasks()
    {
      Trace.TraceInformation("GetDeploymentTasks");

      var results = new List<DeploymentTask>();

      foreach (var deployment in Context.JobConfiguration.Deployments)
      {
        DeploymentContext deploymentContext;
        Dictionary<string, string> providerSettings;

        // A null or empty branch list means no branch restriction; otherwise one matching pattern
        // is enough.
        if (deployment.OnBranch != null && deployment.OnBranch.Count > 0)
        {
          var branchMatching = false;

          foreach (var branch in deployment.OnBranch)
          {
            // Each pattern has environment variables substituted before matching; a null current
            // branch matches nothing, so the deployment is skipped.
            branchMatching = Context.RepositoryBranch != null
              && Context.RepositoryBranch.IsMatchRegexOrString(branch.Value.SubstituteEnvironmentVariables(Context.EnvironmentVariables));

            if (branchMatching) break;
          }

          if (!branchMatching)
          {
            // For patterns "main" and "dev" on branch feature this prints: "X" deployment for
            // branches "main", "dev" has been skipped because current branch is "feature".
            _console.WriteLine(
              string.Format(
                "\"{0}\" deployment for branch{1} {2} has been skipped because current branch is \"{3}\"",
                deployment.Provider,
                deployment.OnBranch.Count > 1 ? "es" : "",
                string.Join(", ", deployment.OnBranch.Select(b => $"\"{b.Value.SubstituteEnvironmentVariables(Context.EnvironmentVariables)}\"").ToArray()),
                Context.RepositoryBranch),
              ConsoleColor.Yellow);
            continue;
          }
        }

        // Every environment filter must pass, and the loop stops at the first one that fails.
        if (deployment.OnEnvironmentVariables != null && deployment.OnEnvironmentVariables.Count > 0)
        {
          var environmentVariableMatching = false;
          string environmentVariableValueHint = null;

          foreach (var environmentVariableFilter in deployment.OnEnvironmentVariables)
          {
            // A filter passes when the variable exists and its value matches the filter value
            // after substitution.
            if (Context.EnvironmentVariables.ContainsKey(environmentVariableFilter.Name) &&
              Context.EnvironmentVariables[environmentVariableFilter.Name].IsMatchRegexOrString(environmentVariableFilter.Value.Value.SubstituteEnvironmentVariables(Context.EnvironmentVariables)))
            {
              environmentVariableMatching = true;
            }
            else if (string.IsNullOrEmpty(environmentVariableFilter.Value.Value) && !Context.EnvironmentVariables.ContainsKey(environmentVariableFilter.Name))
            {
              // An empty or null filter value also passes when the variable is absent from the
              // build environment.
              environmentVariableMatching = true;
            }
            else
            {
              environmentVariableMatching = false;
              // The hint pairs the actual value (empty when the variable is missing) with the
              // expected substituted value for the skip message.
              environmentVariableValueHint = $"\"{environmentVariableFilter.Name}\" is \"{(Context.EnvironmentVariables.ContainsKey(environmentVariableFilter.Name) ? Context.EnvironmentVariables[environmentVariableFilter.Name] : "")}\", should be \"{environmentVariableFilter.Value.Value.SubstituteEnvironmentVariables(Context.EnvironmentVariables)}\"";
              break;
            }
          }

          if (!environmentVariableMatching)
          {
            _console.WriteLine(
              string.Format(
                "\"{0}\" deployment has been skipped as environment variable has not matched ({1})",
                deployment.Provider,
                environmentVariableValueHint),
              ConsoleColor.Yellow);
            continue;
          }
        }

        deploymentContext = new DeploymentContext();
        // Keys compare case-insensitively, so two settings whose names differ only in case make
        // Add throw ArgumentException.
        providerSettings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Settings with empty names are dropped, and a null value stays null without going through
        // substitution.
        foreach (var setting in deployment.ProviderSettings.Where(s => !string.IsNullOrEmpty(s.Name)))
        {
          string val = setting.Value.Value != null
            ? setting.Value.Value.SubstituteEnvironmentVariables(Context.EnvironmentVariables)
            : null;
          providerSettings.Add(setting.Name, val);
        }
        // Each task gets its own DeploymentContext filled field by field from the build context;
        // BuildJobId and JobId both take Context.JobId.
        deploymentContext.AccountName = Context.AccountName;
        deploymentContext.ProjectId = Context.ProjectId;
        deploymentContext.ProjectName = Context.ProjectName;
        deploymentContext.ProjectSlug = Context.ProjectSlug;
        deploymentContext.BuildId = Context.BuildId;
        deploymentContext.BuildNumber = Context.BuildNumber;
        deploymentContext.BuildVersion = Context.BuildVersion;
        deploymentContext.BuildJobId = Context.JobId;
        deploymentContext.JobId = Context.JobId;
        deploymentContext.RepositoryName = Context.RepositoryName;
        deploymentContext.RepositoryBranch = Context.RepositoryBranch;
        deploymentContext.RepositoryTag = Context.RepositoryTag;
        deploymentContext.RepositoryCommitId = Context.RepositoryCommitId;
        deploymentContext.RepositoryCommitAuthorName = Context.RepositoryCommitAuthorName;
        deploymentContext.RepositoryCommitAuthorEmail = Context.RepositoryCommitAuthorEmail;
        deploymentContext.RepositoryCommitTimestamp = Context.RepositoryCommitTimestamp;
        deploymentContext.RepositoryCommitMessage = Context.RepositoryCommitMessage;
        deploymentContext.RepositoryCommitMessageExtended = Context.RepositoryCommitMessageExtended;

        // All build environment variables are copied, and indexer assignment overwrites a repeated
        // key instead of throwing.
        foreach (var v in Context.EnvironmentVariables)
        {
          deploymentContext.EnvironmentVariables[v.Key] = v.Value;
        }

        // Every build artifact goes to every task, with the artifact's Path copied into LocalPath.
        foreach (var artifact in Context.Artifacts)
        {
          deploymentContext.Artifacts.Add(
            new DeployableArtifact
            {
              FileName = artifact.FileName,
              Name = artifact.Name,
              Type = artifact.Type,
              LocalPath = artifact.Path,
              Size = artifact.Size,
              Url = artifact.Url
            });
        }

        results.Add(new DeploymentTask
          {
            ProviderName = deployment.Provider,
            ProviderSettings = providerSettings,
            DeploymentContext = deploymentContext
          });
      }

      return results;
    }
  }
}
