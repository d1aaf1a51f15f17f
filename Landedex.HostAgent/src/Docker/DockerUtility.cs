/*
 * Builds docker command lines to start a detached container with one bind mount and optional
 * environment variables, or to force-remove a container. It runs them through docker.exe with
 * ProcessEx.RunAsync and returns trimmed standard output. Paths are converted to forward slashes,
 * and each caller value except the command is wrapped by QuoteArgument. A nonzero exit code
 * becomes an exception carrying both output streams.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using Landedex.Utilities;

namespace Landedex.HostAgent.Docker
{
    public class DockerUtility
    {
        public static async Task<string> StartContainer(string imageName, string buildAgentPath, string buildAgentContainerPath,
            Dictionary<string, string> environmentVariables, string command)
        {
            // A leading dash is rejected so the image name cannot be read as a docker option.
            if (string.IsNullOrEmpty(imageName) || imageName.StartsWith("-"))
            {
                throw new ArgumentException("Invalid image name", nameof(imageName));
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("run -d ");
            sb.AppendFormat("-v {0} ", QuoteArgument(SanitizeDockerPath(buildAgentPath) + ":" + SanitizeDockerPath(buildAgentContainerPath)));
            if (environmentVariables != null)
            {
                foreach (var pair in environmentVariables)
                {
                    sb.Append(string.Format("-e {0} ", QuoteArgument(pair.Key + "=" + pair.Value)));
                }
            }
            
            sb.AppendFormat("{0} ", QuoteArgument(imageName));
            // The command is appended as is, so its spaces and quotes split into the container's
            // command and arguments.
            sb.Append(command);

            var containerId = await ExecuteDocker(sb.ToString());
            // With -d, docker prints the new container id, and Trim drops its trailing newline.
            return containerId.Trim();
        }

        public static async Task<string> DeleteContainer(string containerId)
        {
            if (string.IsNullOrEmpty(containerId) || containerId.StartsWith("-"))
            {
                throw new ArgumentException("Invalid container id", nameof(containerId));
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("rm -f {0}", QuoteArgument(containerId));

            var output = await ExecuteDocker(sb.ToString());
            return output.Trim();
        }

        /// <summary>
        /// For example, C:\build\ becomes C:/build.
        /// </summary>
        static string SanitizeDockerPath(string path)
        {
            // this makes only sense for windows paths, unix ones are left untouched
            return path.Replace('\\', '/').TrimEnd('/');
        }

        /// <summary>
        /// Wraps the value in double quotes. Backslashes stay literal unless they come before a
        /// quote: a\"b becomes "a\\\"b".
        /// </summary>
        static string QuoteArgument(string value)
        {
            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value ?? string.Empty)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (c == '"')
                {
                    // The n pending backslashes are doubled, plus one more to escape the quote.
                    sb.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    sb.Append('\\', backslashes);
                }

                sb.Append(c);
                backslashes = 0;
            }

            // Trailing backslashes are doubled so the closing quote is not escaped: x\ becomes
            // "x\\".
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        static async Task<string> ExecuteDocker(string arguments)
        {
            Trace.TraceInformation("docker {0}", arguments);

            string dockerPath = "docker.exe";

            var result = await ProcessEx.RunAsync(dockerPath, arguments);
            if (result.ExitCode != 0)
            {
                throw new Exception(string.Format("docker.exe process has exited with code {0}. StdOut: {1}, StdErr: {2}", result.ExitCode, result.StandardOutput, result.StandardError));
            }

            return result.StandardOutput;
        }
    }
}
