/*
 * Checks that ActionCommand passes Execute's parameter to its action and that CanExecute follows
 * the optional predicate.
 */
using Xunit;

namespace ConverterFWTool.Tests
{
    public class ActionCommandTests
    {
        [Fact]
        public void ExecuteRunsTheActionWithItsParameter()
        {
            object received = null;
            ActionCommand command = new ActionCommand(o => received = o);

            command.Execute("COM3");

            Assert.Equal("COM3", received);
            // Built without a predicate, the command accepts any parameter, null included.
            Assert.True(command.CanExecute(null));
        }

        [Fact]
        public void CanExecuteFollowsThePredicate()
        {
            ActionCommand command = new ActionCommand(o => { }, o => "COM3".Equals(o));

            Assert.True(command.CanExecute("COM3"));
            Assert.False(command.CanExecute(""));
        }
    }
}
