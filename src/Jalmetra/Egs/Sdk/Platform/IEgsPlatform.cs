/*
 * One platform's options and its achievements, auth, connect, ecom and stats interfaces, with a
 * parameterless Tick method.
 */
using Jalmetra.Egs.Sdk.Achievements;
using Jalmetra.Egs.Sdk.Auth;
using Jalmetra.Egs.Sdk.Connect;
using Jalmetra.Egs.Sdk.Ecom;
using Jalmetra.Egs.Sdk.Stats;

namespace Jalmetra.Egs.Sdk.Platform
{
    public interface IEgsPlatform
    {
        EgsSdkPlatformOptions Options { get; }

        IEgsAchievements Achievements { get; }

        IEgsAuth Auth { get; }

        IEgsConnect Connect { get; }

        IEgsEcom Ecom { get; }

        IEgsStats Stats { get; }

        void Tick();
    }
}
