namespace obleTor.Util;

/// <summary>Offline, zero-dependency password strength scorer.</summary>
public enum PasswordStrength
{
    Weak,
    Medium,
    Strong,
}
