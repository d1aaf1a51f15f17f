/*
 * Turns the job's stack and services settings into enabled components. Each entry is matched to an
 * IStackComponent resolved from the Autofac scope by its lower-cased name. The component is then
 * enabled and recorded as a LANDEDEX_STACK_ or LANDEDEX_SERVICE_ variable in the build context's
 * EnvironmentVariables, which both methods share. A failure to resolve or enable an entry is
 * rethrown with only the inner message and stops the loop at that entry.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Landedex.BuildAgent.Models;
using Landedex.Utilities;
using Autofac;

namespace Landedex.BuildAgent.Service
{
	public class StackService : IStackService
	{
		private IBuildContextService _contextService;
		private IRemoteConsole _console;
		private IBuildState _buildState;
		private ILifetimeScope _scope;

		/// <summary>
		/// GetBuildContext is not called at construction; it runs on the first Context access, and
		/// that result is reused afterwards.
		/// </summary>
		private readonly Lazy<BuildContext> _lazyBuildContext;
		private BuildContext Context { get { return _lazyBuildContext.Value; } }

		public StackService(IBuildContextService contextService, IRemoteConsole console, IBuildState buildState, ILifetimeScope scope)
		{
			_contextService = contextService;
			_console = console;
			_buildState = buildState;
			_scope = scope;
			_lazyBuildContext = new Lazy<BuildContext>(() => _contextService.GetBuildContext());
		}

		public async Task ConfigureStack()
		{
			if (Context.JobConfiguration.Stacks != null && Context.JobConfiguration.Stacks.Count > 0)
			{
				_console.WriteLine("Configuring 'stack'", ConsoleColor.Gray, null);
				// Only the first Stacks entry is read. After substitution it may list several
				// stacks separated by ';' or ',', e.g. "node 14.2; python" yields "node 14.2" and
				// "python".
				var stackConfig = Context.JobConfiguration.Stacks[0].Value.SubstituteEnvironmentVariables(Context.EnvironmentVariables);
				foreach (var stack in stackConfig.Split(new []{';', ','}, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()))
				{
					// The first space-separated word is the stack name and the rest are its
					// arguments, so "node 14.2" gives name "node" and arguments ["14.2"].
					var arr = stack.Split(new [] {' '}, StringSplitOptions.RemoveEmptyEntries);
					// An entry of only spaces, as in "node; ;go", trims to empty and fails the
					// whole configuration here.
					if (arr.Length == 0)
						throw new ArgumentException("Invalid stack configuration: " + stackConfig);
					var stackName = arr[0];
					var stackArgs = new string[arr.Length - 1];
					if (stackArgs.Length > 0)
						Array.Copy(arr, 1, stackArgs, 0, stackArgs.Length);

					IStackComponent stackHandler = null;
					try
					{
						// Handlers are keyed by lower-case name, so "Node" and "node" resolve the
						// same component. An unknown name makes the resolve throw, which is
						// reported with the stack name.
						stackHandler = _scope.ResolveKeyed<IStackComponent>(stackName.ToLowerInvariant());
					}
					catch (Exception ex)
					{
						throw new Exception($"Cannot initialize '{stackName}' stack handler: {ex.Message}");
					}
					try
					{
						await stackHandler.Enable(stackArgs);
					}
					catch (Exception ex)
					{
						throw new Exception($"Error enabling '{stackName}' stack: {ex.Message}");
					}
					// Example: "node 14.2" sets LANDEDEX_STACK_NODE to "14.2", and a stack with no
					// arguments sets "true". A later entry with the same name overwrites the
					// value.
					Context.EnvironmentVariables["LANDEDEX_STACK_" + stackName.ToUpperInvariant()] = stackArgs.Length > 0 ? string.Join(" ", stackArgs) : "true";
				}
			}
		}

		public async Task StartServices()
		{
			if (Context.JobConfiguration.Services != null && Context.JobConfiguration.Services.Count > 0)
			{
				_console.WriteLine("Starting 'services'", ConsoleColor.Gray, null);
				foreach (var service in Context.JobConfiguration.Services)
				{
					IStackComponent stackHandler = null;
					// A service entry is a single name with no arguments, so Enable receives null
					// rather than an empty array.
					var serviceName = service.Value.SubstituteEnvironmentVariables(Context.EnvironmentVariables);
					try
					{
						stackHandler = _scope.ResolveKeyed<IStackComponent>(serviceName.ToLowerInvariant());
					}
					catch (Exception ex)
					{
						throw new Exception($"Cannot initialize '{serviceName}' service handler: {ex.Message}");
					}
					try
					{
						await stackHandler.Enable(null);
					}
					catch (Exception ex)
					{
						throw new Exception($"Error enabling '{serviceName}' service: {ex.Message}");
					}
					// Services are always marked "true", e.g. "mysql" sets LANDEDEX_SERVICE_MYSQL.
					Context.EnvironmentVariables["LANDEDEX_SERVICE_" + serviceName.ToUpperInvariant()] = "true";
				}
			}
		}
	}
}
