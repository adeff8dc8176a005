/*
 * Posts a coupon code and email as JSON to the licensing server's redeem endpoint and maps the
 * reply into a CouponRedeemResult. Every exception becomes an unsuccessful result carrying its
 * message, so callers never see a throw.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace obleTor.Core;

public static class CouponService
{
    private static string RedeemUrl => LicenseService.LicensingBaseUrl + "/api/coupon/redeem";

    public static async Task<CouponRedeemResult> RedeemAsync(string code, string email)
    {
        try
        {
            var json = JsonSerializer.Serialize(new CouponRedeemRequest { Code = code, Email = email });

            using var http = new HttpClient();
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await http.PostAsync(RedeemUrl, content);
            var body = await response.Content.ReadAsStringAsync();

            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            // The HTTP status code is never checked: success comes only from the body's "success"
            // field, and a missing field reads as false.
            var success = root.TryGetProperty("success", out var s) && s.GetBoolean();
            var message = root.TryGetProperty("message", out var m)
                ? m.GetString() ?? ""
                : "";
            // A key that is absent or not a JSON string, such as null, yields a null Key.
            var key = root.TryGetProperty("key", out var k) && k.ValueKind == JsonValueKind.String
                ? k.GetString()
                : null;

            return new CouponRedeemResult { Success = success, Message = message, Key = key };
        }
        catch (Exception ex)
        {
            return new CouponRedeemResult { Success = false, Message = ex.Message, Key = null };
        }
    }
}
