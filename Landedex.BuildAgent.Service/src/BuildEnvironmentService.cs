/*
 * Prepares the machine and the process environment for a build job. It changes the host name and
 * the login password, builds the environment variables, creates and deletes the build folder and
 * edits the hosts file. The build context is fetched once, lazily, and shared by all methods as
 * the store for variables, build folder, configuration and platform. Steps meant to happen once
 * per build (password reset, build folder, hosts file) record a flag in the build state and skip
 * themselves when it is set, so calling them again does no harm. SetStandardEnvironmentVariables
 * fills the built-in variables, and SetUserEnvironmentVariables then lays the job's own variables
 * over them. Both finish by copying the context's variables into the current process environment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Landedex.BuildAgent.Models;
using Landedex.Utilities;
using Landedex.BuildAgent.Shells;
using Trace = System.Diagnostics.Trace;

namespace Landedex.BuildAgent.Service
{
    public class BuildEnvironmentService : IBuildEnvironmentService
    {
        private IBuildContextService _contextService;
        private IBuildState _buildState;
        private IAgentSettings _agentSettings;
        private IShellService _shell;

        /// <summary>
        /// The context service is not called in the constructor. The first read of Context calls
        /// GetBuildContext, and every later read returns that same instance, so all methods change
        /// one shared context.
        /// </summary>
        private readonly Lazy<BuildContext> _lazyBuildContext;
        private BuildContext Context => _lazyBuildContext.Value;

        public BuildEnvironmentService(IBuildContextService contextService, IBuildState buildState, IAgentSettings agentSettings, IShellService shell)
        {
            _contextService = contextService;
            _buildState = buildState;
            _agentSettings = agentSettings;
            _shell = shell;

            _lazyBuildContext = new Lazy<BuildContext>(() => _contextService.GetBuildContext());
        }

        public async Task ChangeHostname()
        {
            // Only virtual machine modes get a new host name. Physical machines and all non-macOS
            // systems leave this method without doing anything.
            var mode = _agentSettings.GetSettings().Mode;

            if (mode == BuildAgentMode.LocalVirtualMachine || mode == BuildAgentMode.SshVirtualMachine)
            {
                if (RuntimeInfo.IsMac)
                {
                    // The name is the fixed prefix plus 8 random characters, 11 characters in all.
                    string randomHostname = "av-" + StringExtensions.GenerateRandomString(8);
                    
                    Trace.TraceInformation("Changing virtual machine host name to {0}", randomHostname);

                    using CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));

                    // One token source serves both commands, so the 30-second limit covers the two
                    // calls together, not each one. A non-zero exit throws before LocalHostName is
                    // tried.
                    using (ProcessResults result = await ProcessEx.RunAsync("sudo", "scutil --set ComputerName " + randomHostname, cts.Token))
                    {
                        if (result.ExitCode != 0)
                            throw new Exception($"Cannot change macOS ComputerName. 'scutil --set ComputerName <name>' command exited with code {result.ExitCode}.");
                    }

                    using (ProcessResults result = await ProcessEx.RunAsync("sudo", "scutil --set LocalHostName " + randomHostname, cts.Token))
                    {
                        if (result.ExitCode != 0)
                            throw new Exception($"Cannot change macOS LocalHostName. 'scutil --set LocalHostName <name>' command exited with code {result.ExitCode}.");
                    }
                }
            }
        }

        /// <summary>
        /// Gives the agent's login account a new random 15-character password once per build and
        /// records this under the AgentPasswordChanged flag. On Windows the stored auto-logon
        /// password is changed; on macOS the account and login keychain passwords are changed using
        /// the password kept in a file.
        /// </summary>
        public async Task ResetCurrentUserPassword()
        {
            if (RuntimeInfo.IsWindows)
            {
                string winlogonReg = @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows NT\CurrentVersion\Winlogon";

                // Registry.GetValue returns null when the key or value is missing. The
                // null-or-empty test then skips the reset, so machines without a stored auto-logon
                // password are left alone.
                object currentWindowsUserPassword = Microsoft.Win32.Registry.GetValue(winlogonReg, "DefaultPassword", null);
                if (!string.IsNullOrEmpty((string)currentWindowsUserPassword) && _buildState.GetValue("AgentPasswordChanged") == null)
                {
                    string agentPassword = StringExtensions.GenerateRandomPassword(15);

                    // The registry value is written before the account password is changed, so the
                    // stored logon password and the new account password match once the background
                    // task finishes.
                    Microsoft.Win32.Registry.SetValue(winlogonReg, "DefaultPassword", agentPassword);

                    // sessions might be logged in for a while with the old password, then extensive crashes and problems
                    Task.Run(
                        () =>
                        {
                            // This task is not awaited. The method goes on, and sets the flag,
                            // without waiting for SetPassword or seeing whether it failed.
                            System.DirectoryServices.AccountManagement.UserPrincipal.Current.SetPassword(agentPassword);
                            Trace.TraceInformation("Successfully changed current identity's password.");
                        });

                    _buildState.SetValue("AgentPasswordChanged", "true");
                }
            }
            else if (RuntimeInfo.IsMac)
            {
                Trace.TraceInformation("Resetting default user password.");

                // This file holds the account's current password. The script below reads it with
                // cat as the old password for both the account and the keychain change.
                string pswFilename = "/usr/local/var/landedex/build-agent/psw";

                // This block is skipped when the password was already changed in this build, as
                // well as when the file is missing; both cases fall to the warning below.
                if (File.Exists(pswFilename) && _buildState.GetValue("AgentPasswordChanged") == null)
                {
                    try
                    {
                        string newPassword = StringExtensions.GenerateRandomPassword(15);

                        // Both commands take the old password from the file and the new one in
                        // double quotes. The keychain password is changed too, so the login
                        // keychain still opens with the new account password.
                        await _shell.Run(new BuildScript()
                        {
                            Language = "sh",
                            Script = "/usr/bin/dscl -u landedex -P \"$(cat /usr/local/var/landedex/build-agent/psw)\" . -passwd /Users/landedex \"" + newPassword + "\"" +
                                     "\n/usr/bin/security set-keychain-password -o \"$(cat /usr/local/var/landedex/build-agent/psw)\" -p \"" + newPassword + "\" \"$HOME/Library/Keychains/login.keychain\""
                        }, true, true);

                        // The file is overwritten only after the shell run returns. The next reset
                        // then reads the new password as the old one.
                        File.WriteAllText(pswFilename, newPassword);

                        _buildState.SetValue("AgentPasswordChanged", "true");

                        Trace.TraceInformation("Successfully changed current user password.");
                    }
                    catch (Exception exception)
                    {
                        Trace.TraceError("Error resetting default password on macOS: {0}", exception.Message);

                        // The error is logged and then rethrown, so the caller still sees the
                        // failure and the flag stays unset.
                        throw;
                    }
                }
                else
                {
                    // This branch runs both when the file is missing and when AgentPasswordChanged
                    // is already set.
                    Trace.TraceWarning("File with default password was not found: {0}", pswFilename);
                }
            }
        }

        /// <summary>
        /// Puts the agent's application directory first on PATH, so its executables are found
        /// before others with the same name. For example, PATH "/usr/bin" with directory
        /// "/opt/agent" becomes "/opt/agent:/usr/bin" on Unix. Each call adds the directory again.
        /// </summary>
        public void UpdateEnvironmentPath()
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            path = $"{EnvironmentUtility.GetApplicationDirectory()}{Path.PathSeparator}{path}";
            Environment.SetEnvironmentVariable("PATH", path);
        }

        public void SetStandardEnvironmentVariables()
        {
            // Values are written into the context's dictionary, so any earlier value under the
            // same name is replaced.
            Context.EnvironmentVariables["LANDEDEX"] = "true";
            Context.EnvironmentVariables["CI"] = "true";

            // Booleans are lower-cased, so each platform flag is exactly "true" or "false".
            Context.EnvironmentVariables["CI_WINDOWS"] = RuntimeInfo.IsWindows.ToString().ToLowerInvariant();
            Context.EnvironmentVariables["CI_LINUX"] = RuntimeInfo.IsLinux.ToString().ToLowerInvariant();
            Context.EnvironmentVariables["CI_MACOS"] = RuntimeInfo.IsMac.ToString().ToLowerInvariant();
            Context.EnvironmentVariables["CI_FREEBSD"] = RuntimeInfo.IsFreeBsd.ToString().ToLowerInvariant();

            Context.EnvironmentVariables["LANDEDEX_ACCOUNT_NAME"] = Context.AccountName;
            Context.EnvironmentVariables["LANDEDEX_PROJECT_ID"] = Context.ProjectId.ToString();
            Context.EnvironmentVariables["LANDEDEX_PROJECT_NAME"] = Context.ProjectName;
            Context.EnvironmentVariables["LANDEDEX_PROJECT_SLUG"] = Context.ProjectSlug;
            Context.EnvironmentVariables["LANDEDEX_BUILD_ID"] = Context.BuildId.ToString();
            Context.EnvironmentVariables["LANDEDEX_BUILD_NUMBER"] = Context.BuildNumber.ToString();
            Context.EnvironmentVariables["LANDEDEX_BUILD_VERSION"] = Context.BuildVersion;
            
            Context.EnvironmentVariables["LANDEDEX_PULL_REQUEST_NUMBER"] = Context.PullRequestId;
            Context.EnvironmentVariables["LANDEDEX_PULL_REQUEST_TITLE"] = Context.PullRequestName;
            Context.EnvironmentVariables["LANDEDEX_PULL_REQUEST_HEAD_COMMIT"] = Context.PullRequestHeadCommitId;
            Context.EnvironmentVariables["LANDEDEX_PULL_REQUEST_HEAD_REPO_NAME"] = Context.PullRequestHeadRepository;
            Context.EnvironmentVariables["LANDEDEX_PULL_REQUEST_HEAD_REPO_BRANCH"] = Context.PullRequestHeadBranch;

            Context.EnvironmentVariables["LANDEDEX_JOB_ID"] = Context.JobId;
            Context.EnvironmentVariables["LANDEDEX_JOB_NAME"] = Context.JobName;

            Context.EnvironmentVariables["LANDEDEX_REPO_PROVIDER"] = Context.RepositoryProvider;
            Context.EnvironmentVariables["LANDEDEX_REPO_SCM"] = Context.RepositoryScm;
            Context.EnvironmentVariables["LANDEDEX_REPO_NAME"] = Context.RepositoryName;
            Context.EnvironmentVariables["LANDEDEX_REPO_BRANCH"] = Context.RepositoryBranch;
            // This is "true" when the context has a non-empty tag and "false" otherwise; the tag
            // name itself goes in the next variable.
            Context.EnvironmentVariables["LANDEDEX_REPO_TAG"] = (!String.IsNullOrEmpty(Context.RepositoryTag)).ToString().ToLowerInvariant();
            Context.EnvironmentVariables["LANDEDEX_REPO_TAG_NAME"] = Context.RepositoryTag;
            Context.EnvironmentVariables["LANDEDEX_REPO_COMMIT"] = Context.RepositoryCommitId;
            Context.EnvironmentVariables["LANDEDEX_REPO_COMMIT_AUTHOR"] = Context.RepositoryCommitAuthorName;
            Context.EnvironmentVariables["LANDEDEX_REPO_COMMIT_AUTHOR_EMAIL"] = Context.RepositoryCommitAuthorEmail;
            // The "o" format of a UTC time gives a round-trip ISO 8601 string ending in "Z".
            Context.EnvironmentVariables["LANDEDEX_REPO_COMMIT_TIMESTAMP"] = Context.RepositoryCommitTimestamp.UtcDateTime.ToString("o");
            Context.EnvironmentVariables["LANDEDEX_REPO_COMMIT_MESSAGE"] = Context.RepositoryCommitMessage;
            // Newlines become a literal backslash-n so the value stays on one line. A null
            // extended message becomes an empty string.
            Context.EnvironmentVariables["LANDEDEX_REPO_COMMIT_MESSAGE_EXTENDED"] = Context.RepositoryCommitMessageExtended != null ? Context.RepositoryCommitMessageExtended.Replace("\n", "\\n") : "";

            Context.EnvironmentVariables["ENABLENUGETPACKAGERESTORE"] = "true";

            if (RuntimeInfo.IsWindows)
            {
                string home = EnvironmentUtility.GetUserHomeDirectory();
                Context.EnvironmentVariables["HOME"] = home;
                // The home path is split after its first colon, e.g. C:\Users\build gives HOMEDRIVE
                // "C:" and HOMEPATH "\Users\build".
                int colon = home.IndexOf(':');
                // Paths without a colon, such as network share paths, set HOME only and leave
                // HOMEDRIVE and HOMEPATH as they were.
                if (colon != -1)
                {
                    Context.EnvironmentVariables["HOMEDRIVE"] = home.Substring(0, colon + 1);
                    Context.EnvironmentVariables["HOMEPATH"] = home.Substring(colon + 1);
                }
            }

            // add configuration and platform variables
            // apply it before build so it's up to date so better to use it
            // in beforeBuild or beforeTest scripts instead of build environment
            SecurableVariable configurationVar = Context.JobConfiguration.EnvironmentVariables.FirstOrDefault(v => v.Name.Equals("configuration", StringComparison.OrdinalIgnoreCase));
            // A job variable named configuration, matched in any letter case, seeds the
            // Configuration list only when that list is empty, so explicit configuration entries
            // take precedence.
            if (configurationVar != null && !String.IsNullOrEmpty(configurationVar.Value.Value) && Context.JobConfiguration.Configuration.Count == 0)
            {
                Context.JobConfiguration.Configuration.Add(new StringValue()
                {
                    Value = configurationVar.Value.Value
                });
            }
            SecurableVariable platformVar = Context.JobConfiguration.EnvironmentVariables.FirstOrDefault(v => v.Name.Equals("platform", StringComparison.OrdinalIgnoreCase));
            if (platformVar != null && !String.IsNullOrEmpty(platformVar.Value.Value) && Context.JobConfiguration.Platform.Count == 0)
            {
                Context.JobConfiguration.Platform.Add(new StringValue()
                {
                    Value = platformVar.Value.Value
                });
            }
            // When several configurations are listed, the first one is used for this job and
            // exported as CONFIGURATION.
            if (Context.JobConfiguration.Configuration != null && Context.JobConfiguration.Configuration.Count > 0)
            {
                Context.Configuration = Context.JobConfiguration.Configuration[0].Value;
                Context.EnvironmentVariables["CONFIGURATION"] = Context.Configuration;
            }
            if (Context.JobConfiguration.Platform != null && Context.JobConfiguration.Platform.Count > 0)
            {
                Context.Platform = Context.JobConfiguration.Platform[0].Value;
                // if platform is not AnyCPU but an actual CPU type like "x86" or "x64", make sure it will match "/platform:{Platform} 
                if (!String.IsNullOrEmpty(Context.JobConfiguration.MSBuildProjectFileName) && "Any CPU".Equals(Context.Platform, StringComparison.OrdinalIgnoreCase) && !".sln".Equals(Path.GetExtension(Context.JobConfiguration.MSBuildProjectFileName), StringComparison.OrdinalIgnoreCase) && !Context.JobConfiguration.MSBuildProjectFileName.Contains("$("))
                {
                    Context.Platform = "AnyCPU";
                }
                Context.EnvironmentVariables["PLATFORM"] = Context.Platform;
            }

            // sync environment variables with build context
            SyncEnvironmentVariablesWithContext();
        }

        /// <summary>
        /// Adds the job's own variables on top of the standard ones and may replace them, including
        /// CI or PLATFORM. The first pass substitutes against the variables set so far, in list
        /// order, and UpdateUserEnvironmentVariables then resolves references that were not yet
        /// defined.
        /// </summary>
        public void SetUserEnvironmentVariables()
        {
            // add user environment variables
            foreach (SecurableVariable variable in Context.JobConfiguration.EnvironmentVariables.Where(v => v.Value != null && v.Value.Value != null))
            {
                // Variables whose value or inner value is null are filtered out, so they never
                // create or clear an entry.
                Context.EnvironmentVariables[variable.Name] = StringExtensions.SubstituteEnvironmentVariables(variable.Value.Value, Context.EnvironmentVariables);
            }

            UpdateUserEnvironmentVariables();

            // sync environment variables with build context
            SyncEnvironmentVariablesWithContext();
        }


        /// <summary>
        /// Repeats substitution until nothing changes, with at most 10 passes. Each pass
        /// substitutes using only the values from the pass before, because results are gathered in
        /// newVariables and written back afterwards. A chain where A refers to B and B to C
        /// therefore needs one pass per level, plus a final pass that changes nothing. Values that
        /// still change after the tenth pass are left as they are.
        /// </summary>
        public void UpdateUserEnvironmentVariables()
        {
            Trace.TraceInformation("Update user environment variables");
            
            // max 10 runs
            for (int run = 0; run < 10; run++)
            {
                Trace.TraceInformation("Update user environment variables: {0} run", run + 1);

                bool hasSubstitutedValue = false;
                
                Dictionary<string, string> newVariables = new Dictionary<string, string>();

                // add user environment variables
                foreach (SecurableVariable variable in Context.JobConfiguration.EnvironmentVariables.Where(v => v.Value != null && v.Value.Value != null))
                {
                    // The value already in the context, possibly substituted, is preferred to the
                    // raw configured value, so each pass builds on the last one.
                    string variableValue = Context.EnvironmentVariables.ContainsKey(variable.Name) ? Context.EnvironmentVariables[variable.Name] : variable.Value.Value;
                    string newValue = StringExtensions.SubstituteEnvironmentVariables(variableValue, Context.EnvironmentVariables);
                    newVariables[variable.Name] = newValue;
                    // A change to any single variable makes another pass needed.
                    hasSubstitutedValue |= variableValue != newValue;
                }

                // assign new variable values to proceed next run of substituting variables values
                foreach (KeyValuePair<string, string> pair in newVariables)
                {
                    Context.EnvironmentVariables[pair.Key] = pair.Value;
                }

                // all variables have been resolved
                if (!hasSubstitutedValue)
                    break;
            }
        }

        /// <summary>
        /// Copies every context variable into the current process.
        /// Environment.SetEnvironmentVariable removes a variable when the value is null or empty,
        /// so unset fields such as a missing pull request number clear any inherited value.
        /// </summary>
        private void SyncEnvironmentVariablesWithContext()
        {
            foreach (var keyPair in Context.EnvironmentVariables)
            {
                Environment.SetEnvironmentVariable(keyPair.Key, keyPair.Value);
            }
        }

        public async Task CreateBuildFolder(BuildAgentConfiguration agentConfiguration)
        {
            Trace.TraceInformation("Create build folder");

            // A folder stored in the build state by an earlier call is reused as is. A repeated
            // call then only logs and neither creates nor re-exports anything.
            Context.BuildFolder = _buildState.GetValue("BuildFolder");
            
            if (Context.BuildFolder == null)
            {
                if (agentConfiguration.Mode == BuildAgentMode.LocalPhysicalMachine)
                {
                    // Physical machines use the configured directory directly, with no
                    // substitution, checks or creation, and the job's clone folder is ignored.
                    Context.BuildFolder = agentConfiguration.ProjectBuildsDirectory;
                }
                else
                {
                    // The job's clone folder wins; the defaults below apply only when it is blank.
                    Context.BuildFolder = Context.JobConfiguration.CloneFolder;

                    if (String.IsNullOrWhiteSpace(Context.BuildFolder))
                    {
                        // check if custom path is specified by user
                        string customBuildsFolder = agentConfiguration.ProjectBuildsDirectory;
                        if (!String.IsNullOrEmpty(customBuildsFolder))
                        {
                            Context.BuildFolder = customBuildsFolder;

                            if (RuntimeInfo.IsWindows && Context.BuildFolder.StartsWith("~/"))
                            {
                                // For example, "~/builds" becomes "%USERPROFILE%\builds", which
                                // the Windows expansion below resolves.
                                Context.BuildFolder = Context.BuildFolder.Replace("~/", "%USERPROFILE%/").Replace("/", @"\");
                            }
                        }
                        else if (RuntimeInfo.IsWindows)
                        {
                            Context.BuildFolder = Path.Combine(FileSystemUtility.GetSystemDrive(), "projects");
                        }
                        else
                        {
                            Context.BuildFolder = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "projects");
                        }
                        // The project slug is appended only to the default or configured builds
                        // directory, never to an explicit clone folder.
                        Context.BuildFolder = Path.Combine(Context.BuildFolder, Context.ProjectSlug);
                    }

                    // substitute environment variables
                    Context.BuildFolder = StringExtensions.SubstituteEnvironmentVariables(Context.BuildFolder, Context.EnvironmentVariables);

                    if (RuntimeInfo.IsWindows)
                    {
                        Context.BuildFolder = Environment.ExpandEnvironmentVariables(Context.BuildFolder);
                    }
                    else
                    {
                        var vars = new Dictionary<string, string>();
                        var allEnvVars = Environment.GetEnvironmentVariables();
                        foreach (var key in allEnvVars.Keys)
                            vars[key.ToString()] = allEnvVars[key].ToString();
                        Context.BuildFolder = StringExtensions.SubstituteEnvironmentVariables(Context.BuildFolder, vars);
                    }

                    if (!RuntimeInfo.IsWindows && Context.BuildFolder.StartsWith("~/"))
                    {
                        // Tilde expansion runs after substitution, so a variable that expands to
                        // "~/work" also becomes the HOME directory joined with "work".
                        Context.BuildFolder = Path.Combine(Environment.GetEnvironmentVariable("HOME"), Context.BuildFolder.Substring(2));
                    }

                    // check if path is absolute
                    if (FileSystemUtility.IsRelativePath(Context.BuildFolder))
                        throw new Exception("Build folder path must be absolute: " + Context.BuildFolder);

                    // handle edge cases with directory separators 
                    Context.BuildFolder = FileSystemUtility.SanitizeAbsolutePath(Context.BuildFolder);

                    // test if build directory already exists
                    if (Directory.Exists(Context.BuildFolder))
                    {
                        // An existing folder is not reused: the job id is appended with a hyphen.
                        // The new name is not checked again for existence.
                        Context.BuildFolder = String.Format("{0}-{1}", Context.BuildFolder, Context.JobId);
                    }

                    try
                    {
                        if (RuntimeInfo.IsLinux)
                        {
                            // The shell's current directory is set to the agent's directory before
                            // the command runs.
                            Context.CurrentDirectory = EnvironmentUtility.GetApplicationDirectory();
                            // Each single quote becomes '\'' so the whole path stays one quoted
                            // shell word, even with quotes or spaces in it.
                            string quotedBuildFolder = Context.BuildFolder.Replace("'", "'\\''");
                            // Paths under HOME are created with plain mkdir. Any other path is
                            // created with sudo and then handed to the current user and group, so
                            // the build can write to it without sudo.
                            string createBuildFolderCommand = $"if [[ '{quotedBuildFolder}' =~ ^$HOME ]]; then mkdir -p '{quotedBuildFolder}'; else sudo mkdir -p '{quotedBuildFolder}' && sudo chown -R $(id -u):$(id -g) '{quotedBuildFolder}'; fi";
                            await _shell.Run(new BuildScript() { Script = createBuildFolderCommand, DisplayScript = "" }, true, true);
                        }
                        else
                        {
                            Directory.CreateDirectory(Context.BuildFolder);
                        }
                    }
                    catch (Exception exception)
                    {
                        // Any creation error is wrapped with the folder path in its message, and
                        // the original is kept as the inner exception.
                        throw new Exception($"Cannot create build folder {Context.BuildFolder}: {exception.Message}", exception);
                    }
                }

                // The folder is exported and remembered only on first creation. A build that
                // reuses the stored folder does not set this variable here.
                Context.EnvironmentVariables["LANDEDEX_BUILD_FOLDER"] = Context.BuildFolder;
                _buildState.SetValue("BuildFolder", Context.BuildFolder);
            }
            else
            {
                Trace.TraceInformation("Build folder is already created: {0}", Context.BuildFolder );
            }
        }

        public void DeleteBuildFolder(bool deleteEmptyParents)
        {
            // The folder comes from the context, so this relies on CreateBuildFolder or other code
            // having set BuildFolder first.
            FileSystemUtility.DeleteDirectoryReliable(Context.BuildFolder);

            if (deleteEmptyParents)
            {
                try
                {
                    // also delete empty parent directories to avoid cluttering 
                    // of the file system when build directory depth is greater than one (eg. AccountName\ProjectSlug)
                    FileSystemUtility.DeleteEmptyDirectoryParents(Context.BuildFolder);
                }
                catch (Exception exception)
                {
                    // this is minor issue so do not treat a build as failed if we failed to delete parent directory
                    Trace.TraceError("Error deleting build folder's empty parent directories {0}: {1}", Context.BuildFolder, exception.Message);
                }
            }
        }

        public async Task UpdateHostsFile()
        {
            // Runs only when the job lists hosts entries and the HostsModified flag is unset, so
            // entries are applied once per build.
            if (Context.JobConfiguration.HostsEntries != null && Context.JobConfiguration.HostsEntries.Count > 0 && _buildState.GetValue("HostsModified") == null)
            {
                string hostsFilename = "/etc/hosts";
                string inputFile = null;

                if (RuntimeInfo.IsWindows)
                {
                    // C:\Windows\System32\drivers\etc\hosts
                    inputFile = Path.Combine(Environment.GetEnvironmentVariable("SystemRoot"), "System32", "drivers", "etc", "hosts");
                }
                else
                {
                    // On Linux and macOS a temporary copy is edited and copied back with sudo
                    // below. On Windows the system hosts file is edited in place.
                    inputFile = Path.GetTempFileName();
                    File.Copy(hostsFilename, inputFile, true);
                }

                HostsFile hostsFile = new HostsFile(inputFile);

                foreach (HostEntry hostEntry in Context.JobConfiguration.HostsEntries)
                {
                    string ip = hostEntry.IP;
                    string hostname = hostEntry.Host;

                    // New host names are added. Existing ones are updated only when their IP
                    // differs, so matching entries leave the file unchanged.
                    string existingHost = hostsFile.Get(hostname);
                    if (existingHost == null)
                    {
                        hostsFile.Add(hostname, ip);
                    }
                    else
                    {
                        if (existingHost != ip)
                        {
                            hostsFile.Update(hostname, ip);
                        }
                    }
                }

                hostsFile.Save();

                // copy /etc/hosts in Linux and macOS
                if (!RuntimeInfo.IsWindows)
                {
                    using CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

                    // The temporary copy is deleted before the exit code is checked, so it is
                    // removed even when the copy fails. The command has a 10-second limit.
                    using (ProcessResults result = await ProcessEx.RunAsync("sudo", "cp " + inputFile + " " + hostsFilename, cts.Token))
                    {
                        File.Delete(inputFile);
                        if (result.ExitCode != 0)
                            throw new Exception($"Cannot update /etc/hosts file. Sudo copy commanded exited with code {result.ExitCode}.");
                    }                    
                }

                // The flag is set only after saving and copying succeed. A thrown error leaves it
                // unset, so a later call tries again.
                _buildState.SetValue("HostsModified", "true");
            }
        }
    }
}
