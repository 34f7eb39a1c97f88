using Xunit;

namespace FuzeDroneLauncher.Tests;

public class LaunchArgumentTests
{
    [Fact]
    public void OnlyTheLaunchRequestIsApproved()
    {
        foreach (var approved in new[] { "--launch", "--LAUNCH", "fuze-drone://launch", "fuze-drone://launch/", "FUZE-DRONE://Launch" })
        {
            Assert.True((bool)Launcher.Call("IsApprovedLaunchArgument", approved)!, approved);
        }

        // A query, fragment, extra path, other host, other scheme, bare word or empty string is
        // refused. Only letter case and one trailing slash may vary.
        foreach (var refused in new[] { "fuze-drone://launch?x=1", "fuze-drone://launch#top", "fuze-drone://install", "fuze-drone://launch/other", "http://launch", "launch", "" })
        {
            Assert.False((bool)Launcher.Call("IsApprovedLaunchArgument", refused)!, refused);
        }
    }
}
