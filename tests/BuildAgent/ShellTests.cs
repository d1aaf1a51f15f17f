/*
 * Tests the shell sessions and the secrets filter for output. Each shell test gives one Context
 * and one Writer to a single long-lived shell, runs commands one after another and checks the
 * Writer's growing text, so later checks depend on what earlier commands changed. The Bash session
 * is expected to keep functions and exported variables between calls and to take the context's
 * variables and directory on each call. It must also write its final directory back to the context
 * and turn a failing status or an exit into an exception. The filter test feeds text in pieces to
 * check masking across call boundaries.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Landedex.BuildAgent.Shells;
using Landedex.BuildAgent.Utilities;
using Xunit;

namespace Landedex.Tests.BuildAgent
{
    public class ShellTests
    {
        /// <summary>
        /// The IShellContext that the shell reads before a command; the Bash test also expects the
        /// shell to write the directory back into it afterwards.
        /// </summary>
        private class Context : IShellContext
        {
            public IDictionary<string, string> EnvironmentVariables { get; } = new Dictionary<string, string>();
            public string CurrentDirectory { get; set; }
        }

        private class Writer : IShellWriter
        {
            public StringBuilder Text { get; } = new StringBuilder();
            /// <summary>
            /// The lock keeps appends from interleaving if the shell writes from more than one
            /// thread, since both standard output and standard error end up here.
            /// </summary>
            public void Write(string value) { lock (Text) Text.Append(value); }
        }

        [Fact]
        public async Task BashSessionKeepsStateAndFollowsTheContext()
        {
            var context = new Context { CurrentDirectory = Path.GetTempPath() };
            var writer = new Writer();
            var bash = new BashShell(context, writer);
            var folder = Directory.CreateTempSubdirectory("shell-").FullName;
            try
            {
                context.EnvironmentVariables["FROM_CONTEXT"] = "one";
                // The doubled braces escape the interpolated string, so bash receives the function
                // body f() { echo func; }. The cd must come back as context.CurrentDirectory.
                await bash.Execute($"export FROM_SCRIPT=kept; f() {{ echo func; }}; cd '{folder}'", false);
                Assert.Equal(folder, context.CurrentDirectory);

                context.EnvironmentVariables["FROM_CONTEXT"] = "two";
                context.EnvironmentVariables["ADDED"] = "new";
                // The expected text "two new kept <folder name>\nfunc\n" shows two things. A
                // changed context variable and an added one reach the session, and the exported
                // variable, the function and the directory from the first call are still there.
                await bash.Execute("echo \"$FROM_CONTEXT $ADDED $FROM_SCRIPT $(basename $PWD)\"; f", false);
                Assert.Contains($"two new kept {Path.GetFileName(folder)}\nfunc\n", writer.Text.ToString());

                context.EnvironmentVariables.Remove("ADDED");
                context.CurrentDirectory = Path.GetTempPath();
                // These two calls differ only in the second argument. With true the text must not
                // contain [unset]. With false it must, followed by the temp directory set just
                // above, with its trailing slash removed.
                await bash.Execute("echo \"[${ADDED:-unset}] $PWD\"", true);
                Assert.DoesNotContain("[unset]", writer.Text.ToString());
                await bash.Execute("echo \"[${ADDED:-unset}] $PWD\"", false);
                Assert.Contains($"[unset] {Path.GetTempPath().TrimEnd('/')}", writer.Text.ToString());

                // The expected order out-1, err-1, out-2, err-2 requires both streams to reach the
                // Writer in the order they were written.
                await bash.Execute("for i in 1 2; do echo out-$i; echo err-$i >&2; done", false);
                Assert.Contains("out-1\nerr-1\nout-2\nerr-2\n", writer.Text.ToString());

                // A nonzero status from the last command ends in ExecuteCommandException carrying
                // that status, here 7 from the subshell, even after some output was written.
                var failed = await Assert.ThrowsAsync<ExecuteCommandException>(() => bash.Execute("echo partial; (exit 7)", false));
                Assert.Equal(7, failed.ExitCode);

                // exit ends the shell itself and is reported as ShellExitException. The next
                // Execute still works and still sees FROM_CONTEXT, so a new session with the
                // context applied again is expected.
                var exited = await Assert.ThrowsAsync<ShellExitException>(() => bash.Execute("exit 3", false));
                Assert.Equal(3, exited.ExitCode);
                await bash.Execute("echo \"restarted $FROM_CONTEXT\"", false);
                Assert.Contains("restarted two", writer.Text.ToString());
            }
            finally
            {
                // Ends the shell process even when an assertion above has failed.
                bash.Stop();
            }
        }

        [Fact]
        public async Task PowerShellSessionKeepsVariablesAndFailsOnErrorsAndExitCodes()
        {
            var context = new Context { CurrentDirectory = Path.GetTempPath() };
            var writer = new Writer();
            var pwsh = new PowerShellCore(context, writer);
            try
            {
                context.EnvironmentVariables["FROM_CONTEXT"] = "ctx";
                await pwsh.Execute("$kept = 'kept'; Import-Module '/no/such/module.dll' -ErrorAction SilentlyContinue", true);
                await pwsh.Execute("Write-Host \"$kept $env:FROM_CONTEXT\"", false);
                Assert.Contains("kept ctx", writer.Text.ToString());

                Assert.Equal(1, (await Assert.ThrowsAsync<ExecuteCommandException>(() => pwsh.Execute("throw 'broken'", false))).ExitCode);
                Assert.Equal(5, (await Assert.ThrowsAsync<ExecuteCommandException>(() => pwsh.Execute("bash -c 'exit 5'", false))).ExitCode);
                Assert.Equal(2, (await Assert.ThrowsAsync<ShellExitException>(() => pwsh.Execute("exit 2", false))).ExitCode);
            }
            finally
            {
                pwsh.Stop();
            }
        }

        [Fact]
        public void SecretsAreMaskedAlsoWhenSplitAcrossWrites()
        {
            // The list includes an empty secret, and the expected result shows it causes no extra
            // masking.
            var filter = new SecretsFilter(new List<string> { "hunter2", "" });

            // "hunter2" is split over the first two calls, so the filter has to hold back "hun"
            // until the next piece decides it. "hunte" followed by "r" never completes the secret
            // and comes out unchanged.
            var text = filter.Filter("password: hun") + filter.Filter("ter2 and hunte") + filter.Filter("r and more") + filter.Filter("");

            Assert.Equal("password: [secure] and hunter and more", text);
            // With no secrets, the text passes through as given.
            Assert.Equal("plain", new SecretsFilter(new List<string>()).Filter("plain"));
        }
    }
}
