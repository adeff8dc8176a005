/*
 * Links a Microsoft mail account by storing its refresh token, encrypted through
 * EmailCredentialProtector, and its address under the current user's registry key. ConnectAsync
 * runs the MicrosoftOAuthFlow sign-in and writes both values. IsConnected and SendMailAsync read
 * and decrypt the token, and Disconnect deletes both values. Each SendMailAsync call trades the
 * stored refresh token for a new access token, saves a rotated refresh token if one comes back,
 * and posts the message to Graph's sendMail endpoint. Every failure is caught and returned as
 * false, null or an error message instead of being thrown.
 */
using Microsoft.Win32;
using obleTor.Util;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace obleTor.Core
{
    public static class EmailAccountService
    {
        private const string RegRoot = @"SOFTWARE\obleTor";
        private const string RefreshTokenValue = "EmailRefreshToken";
        private const string AccountValue = "EmailAccount";

        public static bool IsConnected()
        {
            try
            {
                // CreateSubKey opens the key or creates it, so a first run finds no value instead
                // of failing. Any exception, including one from Decrypt, makes the method return
                // false.
                using (var key = Registry.CurrentUser.CreateSubKey(RegRoot))
                {
                    var encrypted = key.GetValue(RefreshTokenValue) as string;
                    var refreshToken = EmailCredentialProtector.Decrypt(encrypted);
                    return !string.IsNullOrEmpty(refreshToken);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns null if no address was stored. ConnectAsync writes the address only when it is
        /// non-empty, so relinking without one keeps the earlier address.
        /// </summary>
        public static string GetAccountDisplayName()
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RegRoot))
                    return key.GetValue(AccountValue) as string;
            }
            catch { return null; }
        }

        public static async Task<bool> ConnectAsync(CancellationToken cancellationToken = default)
        {
            var result = await MicrosoftOAuthFlow.AuthenticateEmailAsync(cancellationToken);
            // A failed sign-in, or one with no refresh token, returns before anything is written,
            // so an existing link stays as it was.
            if (!result.Success || string.IsNullOrEmpty(result.RefreshToken)) return false;

            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RegRoot))
                {
                    key.SetValue(RefreshTokenValue, EmailCredentialProtector.Encrypt(result.RefreshToken));
                    if (!string.IsNullOrEmpty(result.AccountEmail))
                        key.SetValue(AccountValue, result.AccountEmail);
                }
                // Success depends only on the token being saved; the address is optional.
                return true;
            }
            catch { return false; }
        }

        public static void Disconnect()
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RegRoot))
                {
                    // With throwOnMissingValue false, calling Disconnect when nothing is linked
                    // does nothing.
                    key.DeleteValue(RefreshTokenValue, throwOnMissingValue: false);
                    key.DeleteValue(AccountValue, throwOnMissingValue: false);
                }
            }
            catch { }
        }

        public static async Task<(bool success, string errorMessage)> SendMailAsync(string to, string subject, string body, CancellationToken cancellationToken)
        {
            string refreshToken;
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RegRoot))
                {
                    var encrypted = key.GetValue(RefreshTokenValue) as string;
                    refreshToken = EmailCredentialProtector.Decrypt(encrypted);
                }
            }
            catch { refreshToken = null; }

            // An empty or undecryptable token is treated the same as an account that was never
            // linked.
            if (string.IsNullOrEmpty(refreshToken))
                return (false, "Not connected to Outlook.");

            var refreshed = await MicrosoftOAuthFlow.RefreshEmailAccessTokenAsync(refreshToken, cancellationToken);
            if (!refreshed.Success || string.IsNullOrEmpty(refreshed.AccessToken))
                return (false, refreshed.ErrorMessage ?? "Could not refresh Outlook access.");

            // The token is saved only when the service issues a different one. If saving fails,
            // this send still goes ahead, but later calls use the older stored token.
            if (!string.IsNullOrEmpty(refreshed.RefreshToken) && refreshed.RefreshToken != refreshToken)
            {
                try
                {
                    using (var key = Registry.CurrentUser.CreateSubKey(RegRoot))
                        key.SetValue(RefreshTokenValue, EmailCredentialProtector.Encrypt(refreshed.RefreshToken));
                }
                catch { }
            }

            try
            {
                // Property names serialize exactly as written, giving the sendMail body shape.
                // contentType Text sends the body as plain text, and saveToSentItems keeps a copy
                // of the message.
                var payload = new
                {
                    message = new
                    {
                        subject = subject,
                        body = new { contentType = "Text", content = body },
                        toRecipients = new[] { new { emailAddress = new { address = to } } }
                    },
                    saveToSentItems = true
                };
                var json = JsonSerializer.Serialize(payload);

                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", refreshed.AccessToken);
                    using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                    using (var response = await client.PostAsync("https://graph.microsoft.com/v1.0/me/sendMail", content, cancellationToken))
                    {
                        if (response.IsSuccessStatusCode)
                            return (true, null);

                        var errorText = await response.Content.ReadAsStringAsync(cancellationToken);
                        // For example, a rejected token produces "Graph returned 401: " followed
                        // by the raw response body.
                        return (false, $"Graph returned {(int)response.StatusCode}: {errorText}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Network errors and cancellation are also caught here and returned as a failure
                // with the exception message.
                return (false, ex.Message);
            }
        }
    }
}
