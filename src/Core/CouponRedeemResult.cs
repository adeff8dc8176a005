using System.Net.Http;
using System.Text.Json;

namespace obleTor.Core;

/// <summary>Result structure returned by coupon redemption attempts.</summary>
public struct CouponRedeemResult
{
    public bool Success;
    public string Message;
    public string Key;
}
