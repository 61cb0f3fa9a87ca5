/*
 * xUnit tests of the condition types. SpecificRegistry reads a registry value, or its DefaultValue
 * when the value is missing, and compares it with Value. SpecificCommand runs a script with its
 * Argument and compares the output. Codeword takes the registry value before the command's output.
 */
using UnifiedTools_CS;
using Xunit;

namespace UnifiedTools.Tests
{
    public class ConditionTests
    {
        /// <summary>
        /// A full key path that starts with the hive name; the conditions below read it by that
        /// path.
        /// </summary>
        private const string Key = @"HKEY_LOCAL_MACHINE\Software\Zalrevel Medical\Condition Test";

        [Fact]
        public void ARegistryConditionReadsTheValueOrItsDefault()
        {
            using (var scope = new RegistryScope())
            {
                scope.Set(Key, "Mode", "on");

                Assert.Equal("on", new SpecificRegistry { Key = Key, ValueName = "Mode" }.GetValue());
                Assert.True(new SpecificRegistry { Key = Key, ValueName = "Mode", Value = "on" }.IsValid());
                Assert.False(new SpecificRegistry { Key = Key, ValueName = "Mode", Value = "off" }.IsValid());
                Assert.Equal("none", new SpecificRegistry { Key = Key, ValueName = "Missing", DefaultValue = "none" }.GetValue());
            }
        }

        [Fact]
        public void ACommandConditionRunsItsProgram()
        {
            using (var scope = new RegistryScope())
            {
                string folder = scope.Folder();
                string script = ToolScript.Write(folder, "answer.sh", "echo \"answer $1 $2\"");

                // GetValue returns the raw output, including the newline that echo adds.
                Assert.Equal("answer a b\n", new SpecificCommand { Command = script, Argument = "a b" }.GetValue());
                // Only the script's name is given here, with the folder passed to IsValid. The
                // expected Value has no trailing newline, yet the check is expected to pass.
                Assert.True(new SpecificCommand { Command = "answer.sh", Argument = "x y", Value = "answer x y" }.IsValid(folder));
                Assert.False(new SpecificCommand { Command = script, Argument = "x", Value = "answer y" }.IsValid());
            }
        }

        [Fact]
        public void ACodewordTakesTheRegistryFirstThenTheCommand()
        {
            using (var scope = new RegistryScope())
            {
                scope.Set(Key, "Code", "from-registry");
                var command = new SpecificCommand { Command = ToolScript.Write(scope.Folder(), "code.sh", "echo from-command") };

                Assert.Equal("from-registry", new Codeword { Registry = new SpecificRegistry { Key = Key, ValueName = "Code" }, Command = command }.GetValue());
                // Without a Registry condition, the command's output is used, with its newline
                // kept.
                Assert.Equal("from-command\n", new Codeword { Command = command }.GetValue());
            }
        }
    }
}
