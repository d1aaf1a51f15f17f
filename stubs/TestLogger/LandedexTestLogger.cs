/*
 * STAND-IN for the Landedex.TestLogger package, which no registry serves: a vstest logger with the
 * friendly name "Landedex" (`dotnet test --logger:Landedex`, as the build agent's TestService runs
 * it) that reports each test's result to the running build agent's API, POST
 * $LANDEDEX_API_URL/api/tests, from where the agent sends it on to the server.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Client;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Logging;

namespace Landedex.TestLogger
{
    [FriendlyName("Landedex")]
    [ExtensionUri("logger://Landedex")]
    public class LandedexTestLogger : ITestLogger
    {
        private readonly HttpClient _client = new HttpClient();
        private string _apiUrl;

        public void Initialize(TestLoggerEvents events, string testRunDirectory)
        {
            _apiUrl = Environment.GetEnvironmentVariable("LANDEDEX_API_URL");
            if (string.IsNullOrEmpty(_apiUrl))
            {
                Console.Error.WriteLine("Landedex test logger: LANDEDEX_API_URL is not set; no test is reported.");
                return;
            }
            events.TestResult += (sender, e) => Report(e.Result);
        }

        private void Report(TestResult result)
        {
            var test = new AddTestRequest
            {
                TestName = result.TestCase.FullyQualifiedName,
                TestFramework = Framework(result.TestCase.ExecutorUri),
                FileName = result.TestCase.Source,
                Outcome = result.Outcome.ToString(),
                DurationMilliseconds = (long)result.Duration.TotalMilliseconds,
                ErrorMessage = result.ErrorMessage,
                ErrorStackTrace = result.ErrorStackTrace,
                StdOut = Messages(result, TestResultMessage.StandardOutCategory),
                StdErr = Messages(result, TestResultMessage.StandardErrorCategory)
            };

            var json = new MemoryStream();
            new DataContractJsonSerializer(typeof(AddTestRequest)).WriteObject(json, test);
            try
            {
                var response = _client.PostAsync(_apiUrl.TrimEnd('/') + "/api/tests", new StringContent(Encoding.UTF8.GetString(json.ToArray()), Encoding.UTF8, "application/json")).Result;
                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Landedex test logger: cannot report {test.TestName}: {ex.GetBaseException().Message}");
            }
        }

        private static string Messages(TestResult result, string category)
        {
            var text = new StringBuilder();
            foreach (var message in result.Messages)
            {
                if (message.Category == category)
                {
                    text.Append(message.Text);
                }
            }
            return text.Length > 0 ? text.ToString() : null;
        }

        /// <summary>
        /// The framework, from the adapter that ran the test: executor://mstestadapter/v2 is MSTest.
        /// </summary>
        private static string Framework(Uri executorUri)
        {
            var host = executorUri?.Host ?? "";
            return host.Contains("mstest") ? "MSTest" : host.Contains("xunit") ? "xUnit" : host.Contains("nunit") ? "NUnit" : host;
        }

        /// <summary>
        /// The build agent's AddTestRequest, as its API reads it.
        /// </summary>
        [DataContract]
        private class AddTestRequest
        {
            [DataMember(Name = "testName")] public string TestName { get; set; }
            [DataMember(Name = "testFramework")] public string TestFramework { get; set; }
            [DataMember(Name = "fileName")] public string FileName { get; set; }
            [DataMember(Name = "outcome")] public string Outcome { get; set; }
            [DataMember(Name = "durationMilliseconds")] public long DurationMilliseconds { get; set; }
            [DataMember(Name = "errorMessage", EmitDefaultValue = false)] public string ErrorMessage { get; set; }
            [DataMember(Name = "errorStackTrace", EmitDefaultValue = false)] public string ErrorStackTrace { get; set; }
            [DataMember(Name = "stdOut", EmitDefaultValue = false)] public string StdOut { get; set; }
            [DataMember(Name = "stdErr", EmitDefaultValue = false)] public string StdErr { get; set; }
        }
    }
}
