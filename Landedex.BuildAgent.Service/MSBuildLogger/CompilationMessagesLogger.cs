using System;
using System.IO;
using System.Net.Http;
using System.Text;
using Microsoft.Build.Framework;

namespace Landedex.MSBuildLogger
{
    /// <summary>
    /// Reports a build's errors and warnings to the build agent's API (LANDEDEX_API_URL,
    /// api/build/compilationmessages) as the job's compilation messages. Without the variable, or
    /// when the agent does not answer, the build goes on unreported.
    /// </summary>
    public class CompilationMessagesLogger : ILogger
    {
        private HttpClient _client;
        private string _url;

        public LoggerVerbosity Verbosity { get; set; }

        public string Parameters { get; set; }

        public void Initialize(IEventSource eventSource)
        {
            var apiUrl = Environment.GetEnvironmentVariable("LANDEDEX_API_URL");
            if (string.IsNullOrEmpty(apiUrl))
            {
                return;
            }

            _url = apiUrl.TrimEnd('/') + "/api/build/compilationmessages";
            _client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            eventSource.ErrorRaised += (sender, e) => Send("Error", e.Message, e.Code, e.File, e.LineNumber, e.ColumnNumber, e.ProjectFile);
            eventSource.WarningRaised += (sender, e) => Send("Warning", e.Message, e.Code, e.File, e.LineNumber, e.ColumnNumber, e.ProjectFile);
        }

        private void Send(string category, string message, string code, string file, int line, int column, string projectFile)
        {
            // A file named relative to its project is made absolute, so the agent can show it
            // relative to the build folder.
            if (!string.IsNullOrEmpty(file) && !Path.IsPathRooted(file) && !string.IsNullOrEmpty(projectFile))
            {
                file = Path.Combine(Path.GetDirectoryName(projectFile), file);
            }

            var json = new StringBuilder("{");
            Append(json, "category", category);
            Append(json, "message", message);
            Append(json, "details", code);
            Append(json, "fileName", file);
            Append(json, "projectName", string.IsNullOrEmpty(projectFile) ? null : Path.GetFileNameWithoutExtension(projectFile));
            Append(json, "projectFileName", projectFile);
            json.Append("\"line\":").Append(line).Append(",\"column\":").Append(column).Append('}');

            try
            {
                _client.PostAsync(_url, new StringContent(json.ToString(), Encoding.UTF8, "application/json")).GetAwaiter().GetResult().Dispose();
            }
            catch (Exception)
            {
                // Reporting never fails the build.
            }
        }

        private static void Append(StringBuilder json, string name, string value)
        {
            json.Append('"').Append(name).Append("\":");
            if (value == null)
            {
                json.Append("null,");
                return;
            }

            json.Append('"');
            foreach (var c in value)
            {
                if (c == '"' || c == '\\') json.Append('\\').Append(c);
                else if (c < ' ') json.Append("\\u").Append(((int)c).ToString("x4"));
                else json.Append(c);
            }
            json.Append("\",");
        }

        public void Shutdown()
        {
            _client?.Dispose();
        }
    }
}
