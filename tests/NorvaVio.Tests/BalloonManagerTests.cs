/*
 * Checks how BalloonManager orders balloon reasons. The current balloon is the earliest enabled
 * reason that is not yet handled. A handled reason returns only when it is enabled with force, and
 * disabling a reason never enabled changes nothing. xUnit builds a new instance of the class for
 * each test, so every test starts with an empty manager.
 */
using dalnenix.lc.utils;
using Xunit;
using Reason = dalnenix.lc.utils.BalloonManager.BalloonReason;

namespace NorvaVio.Tests
{
    public class BalloonManagerTests
    {
        private readonly BalloonManager balloons = new BalloonManager();

        [Fact]
        public void CurrentBalloon_FollowsOrderOfFirstEnabling_UntilHandled()
        {
            balloons.EnableBalloon(Reason.BR_UPGRADE_FAILURE, false);
            balloons.EnableBalloon(Reason.BR_DEVICE_STATUS, false);
            // Enabling the same reason a second time does not move it behind BR_DEVICE_STATUS, so
            // it keeps its first place.
            balloons.EnableBalloon(Reason.BR_UPGRADE_FAILURE, false);
            Assert.Equal(Reason.BR_UPGRADE_FAILURE, balloons.GetCurrentBalloon());

            balloons.DisableBalloon(Reason.BR_UPGRADE_FAILURE);
            Assert.Equal(Reason.BR_DEVICE_STATUS, balloons.GetCurrentBalloon());

            balloons.DisableBalloon(Reason.BR_DEVICE_STATUS);
            Assert.Equal(Reason.BR_NONE, balloons.GetCurrentBalloon());
        }

        [Fact]
        public void HandledReason_ComesBackOnlyWithForce_InItsFirstPlace()
        {
            balloons.EnableBalloon(Reason.BR_DEVICE_STATUS, false);
            balloons.EnableBalloon(Reason.BR_DOWNLOAD_FAILURE, false);
            balloons.DisableBalloon(Reason.BR_DEVICE_STATUS);

            // Without force a reason that was already disabled stays handled, so the download
            // failure is current.
            balloons.EnableBalloon(Reason.BR_DEVICE_STATUS, false);
            Assert.Equal(Reason.BR_DOWNLOAD_FAILURE, balloons.GetCurrentBalloon());

            balloons.EnableBalloon(Reason.BR_DEVICE_STATUS, true);
            Assert.Equal(Reason.BR_DEVICE_STATUS, balloons.GetCurrentBalloon());
        }

        [Fact]
        public void DisablingUnknownReason_ChangesNothing()
        {
            balloons.DisableBalloon(Reason.BR_DEVICE_STATUS);
            balloons.EnableBalloon(Reason.BR_DEVICE_STATUS, false);
            Assert.Equal(Reason.BR_DEVICE_STATUS, balloons.GetCurrentBalloon());
        }
    }
}
