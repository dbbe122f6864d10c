using Xunit;

namespace AlarmDisk.Tests
{
    /// <summary>
    /// Register checks the key's form before it reads the registry or writes to the service, so
    /// these refusals touch neither.
    /// </summary>
    public class ActivationTests
    {
        [Fact]
        public void RegisterRefusesAnEmptyKey()
        {
            Assert.False(Activation.Register(""));
        }

        [Fact]
        public void RegisterRefusesANumberThatIsNoProductKey()
        {
            Assert.False(Activation.Register("12345678901234567890"));
        }
    }
}
