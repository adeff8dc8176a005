using System.Text.Json.Serialization;

namespace obleTor.Core
{
    /// <summary>Request body for redeeming a coupon code.</summary>
    public sealed class CouponRedeemRequest
    {
        [JsonPropertyName("code")]  public string Code  { get; set; } = "";
        [JsonPropertyName("email")] public string Email { get; set; } = "";
    }
}
