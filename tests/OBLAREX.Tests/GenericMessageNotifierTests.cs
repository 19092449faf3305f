using solbeto.Helper;
using Xunit;

namespace OBLAREX.Tests
{
    public class GenericMessageNotifierTests
    {
        [Fact]
        public void Answer_ReachesTheHandler()
        {
            var message = new GenericMessageNotifier();
            bool? answer = null;
            message.GenericEventHandler += result => answer = result;
            message.Answer(true);
            Assert.True(answer);
        }
    }
}
