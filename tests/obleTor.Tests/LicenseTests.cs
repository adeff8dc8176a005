/*
 * Checks license activation, coupon redemption and the trial clock in LicenseService and
 * CouponService. The OBLETOR_LICENSING_URL environment variable points the services at a local
 * address, and each test clears it in a finally block. FreePort asks the OS for an unused loopback
 * port by binding a listener to port 0, reading the assigned port and releasing it;
 * LocalHttpServer and several other tests reuse it. The trial tests pass explicit times, so the
 * day count and the clock-rollback rule can be traced without waiting.
 */
using System.Net;
using System.Net.Sockets;
using LicensingServer;
using obleTor.Core;
using Xunit;

// The tests set process-wide environment variables (service addresses, XDG folders), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace obleTor.Tests;

public class LicenseTests
{
    [Fact]
    public async Task ActivationAndCouponAreRefusedByTheStandInAndStoreNothing()
    {
        int port = FreePort();
        // The server is listening on the free port before the variable is set, so both service
        // calls below reach it.
        using var server = new LicensingStandIn(port);
        Environment.SetEnvironmentVariable("OBLETOR_LICENSING_URL", $"http://127.0.0.1:{port}");
        try
        {
            // A stored key would need the Registry, which throws on this platform: reaching the
            // asserts shows that the refusal stored nothing.
            LicenseActivationResult activation = await LicenseService.ActivateAsync("ABCD-EFGH");
            Assert.False(activation.Success);
            // The server's refusal text is passed through unchanged as the result message.
            Assert.Equal(LicensingStandIn.RefusalFor("/api/license/activate"), activation.Message);

            CouponRedeemResult coupon = await CouponService.RedeemAsync("CODE", "a@b.c");
            Assert.False(coupon.Success);
            Assert.Null(coupon.Key);
            Assert.Equal(LicensingStandIn.RefusalFor("/api/coupon/redeem"), coupon.Message);
        }
        finally
        {
            Environment.SetEnvironmentVariable("OBLETOR_LICENSING_URL", null);
        }
    }

    [Fact]
    public async Task ActivationWithoutAServerFailsWithTheReason()
    {
        // Nothing listens on this freshly freed port, so the connection fails, and the result must
        // still carry a non-empty reason instead of throwing.
        Environment.SetEnvironmentVariable("OBLETOR_LICENSING_URL", $"http://127.0.0.1:{FreePort()}");
        try
        {
            LicenseActivationResult result = await LicenseService.ActivateAsync("ABCD-EFGH");
            Assert.False(result.Success);
            Assert.NotEmpty(result.Message);
        }
        finally
        {
            Environment.SetEnvironmentVariable("OBLETOR_LICENSING_URL", null);
        }
    }

    [Fact]
    public void TrialCountsDownAndEnds()
    {
        var start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        Assert.Equal(LicenseService.TrialDays, LicenseService.TrialDaysLeft(start, start));
        // 3.5 elapsed days count as 3 whole days, so a partial day is not deducted: TrialDays - 3.
        Assert.Equal(LicenseService.TrialDays - 3, LicenseService.TrialDaysLeft(start, start.AddDays(3.5)));
        // Reaching TrialDays exactly gives 0, and so does a whole year, so the count stops at 0
        // instead of going negative.
        Assert.Equal(0, LicenseService.TrialDaysLeft(start, start.AddDays(LicenseService.TrialDays)));
        Assert.Equal(0, LicenseService.TrialDaysLeft(start, start.AddYears(1)));
    }

    [Fact]
    public void ClockSetBackGivesNoDaysBack()
    {
        var start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        DateTime trusted = start.AddDays(10);
        DateTime lastSeen = start.AddDays(8);
        DateTime clockSetBack = start.AddDays(1);

        // The trusted day 10 wins over last-seen day 8 and the set-back day 1. Without a trusted
        // time the result falls back to last-seen day 8, so winding the clock back restores no
        // days.
        Assert.Equal(trusted, LicenseService.EffectiveNow(clockSetBack, lastSeen, trusted));
        Assert.Equal(lastSeen, LicenseService.EffectiveNow(clockSetBack, lastSeen, null));
        // With day 10 as the effective time, TrialDays - 10 days remain.
        Assert.Equal(LicenseService.TrialDays - 10,
            LicenseService.TrialDaysLeft(start, LicenseService.EffectiveNow(clockSetBack, lastSeen, trusted)));
    }

    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
