using System.Net.Http;
using System.Text.Json;

namespace obleTor.Core;

/// <summary>Snapshot of whether the licence gate should show.</summary>
public struct LicenseGateStatus
{
    /// <summary>True = paid or active trial, no gate.</summary>
    public bool IsUsable;

    /// <summary>Days remaining in trial; 0 if expired or no trial started.</summary>
    public int TrialDaysLeft;
}

/// <summary>Result of a single activation attempt.</summary>
public struct LicenseActivationResult
{
    public bool Success;
    public string Message;
}
