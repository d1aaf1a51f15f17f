/*
 * Tests the string extensions: $(NAME) substitution from a dictionary, {name} placeholders,
 * matching against a regex or a plain string, hashing and camel casing.
 */
using System;
using System.Collections.Generic;
using Landedex.Utilities;
using Xunit;

namespace Landedex.Tests.Common
{
    public class StringRulesTests
    {
        [Fact]
        public void EnvironmentVariableReferencesAreReplacedAndUnknownOnesKept()
        {
            var variables = new Dictionary<string, string> { { "CONFIGURATION", "Release" }, { "EMPTY", null } };

            // A null value is substituted as empty text, and an unknown reference stays as it was
            // written.
            Assert.Equal("bin/Release/x/$(MISSING)", "bin/$(CONFIGURATION)/x$(EMPTY)/$(MISSING)".SubstituteEnvironmentVariables(variables));
            // The dictionary uses the default comparer, yet lowercase $(configuration) still finds
            // CONFIGURATION, so the extension itself must ignore case.
            Assert.Equal("Release", StringExtensions.SubstituteEnvironmentVariables("$(configuration)", variables));
        }

        [Fact]
        public void VersionBuildAndBranchPlaceholdersAreReplacedIgnoringCase()
        {
            var substitutes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "version", "1.2.3" }, { "build", "45" }, { "branch", "main" }
            };

            // Here case is ignored through the dictionary's comparer; {other} has no entry and
            // stays.
            Assert.Equal("1.2.3.45-main {other}", "{Version}.{build}-{BRANCH} {other}".Substitute(substitutes));
        }

        [Fact]
        public void SlashedPatternIsRegexAndOtherPatternIsWholeString()
        {
            // A pattern between slashes is a regex. Otherwise the cases show a whole-string
            // comparison that ignores case, so "main-old" does not match "main".
            Assert.True("release/2.0".IsMatchRegexOrString("/^release\\/\\d/"));
            Assert.True("Main".IsMatchRegexOrString("main"));
            Assert.False("main-old".IsMatchRegexOrString("main"));
            Assert.False("feature/x".IsMatchRegexOrString("/^release/"));
        }

        [Fact]
        public void HashesHaveOneLengthAndCamelizeLowersFirstLetter()
        {
            // Hashes are expected to have a fixed length, 40 characters, and different inputs give
            // different hashes.
            Assert.Equal(40, "node_modules".ComputeHash().Length);
            Assert.NotEqual("a".ComputeHash(), "b".ComputeHash());
            Assert.Equal("warning", StringExtensions.Camelize("Warning"));
        }
    }
}
