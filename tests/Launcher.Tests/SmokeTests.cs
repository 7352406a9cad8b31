using Xunit;

namespace Launcher.Tests
{
	public class SmokeTests
	{
		[Fact]
		public void Placeholder() => Assert.True(true);
	}
}
