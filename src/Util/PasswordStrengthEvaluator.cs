namespace obleTor.Util;

/// <summary>
/// Scores a password offline by length and by how many kinds of characters it mixes (lower case,
/// upper case, digits, others): under 8 characters is always weak; 12 or more with three kinds, or
/// 16 or more with two, is strong; 8 or more with two kinds is medium.
/// </summary>
public static class PasswordStrengthEvaluator
{
    public static PasswordStrength Evaluate(string password)
    {
        if (string.IsNullOrEmpty(password) || password.Length < 8) return PasswordStrength.Weak;

        int kinds = (password.Any(char.IsLower) ? 1 : 0)
                  + (password.Any(char.IsUpper) ? 1 : 0)
                  + (password.Any(char.IsDigit) ? 1 : 0)
                  + (password.Any(c => !char.IsLetterOrDigit(c)) ? 1 : 0);

        if ((password.Length >= 12 && kinds >= 3) || (password.Length >= 16 && kinds >= 2))
            return PasswordStrength.Strong;
        return kinds >= 2 ? PasswordStrength.Medium : PasswordStrength.Weak;
    }
}
