/*
 * Checks three pieces of app plumbing. Every static string property of Lang must yield a value
 * through reflection, PasswordStrengthEvaluator must grade sample passwords by length and
 * character kinds, and FileOpenLog must store open counts under XDG_CONFIG_HOME and read them back
 * after a reload.
 */
using System.Reflection;
using obleTor.Properties;
using obleTor.Util;
using Xunit;

namespace obleTor.Tests;

public class BuildTests
{
    [Fact]
    public void EveryLangStringResolves()
    {
        // Public and non-public static flags catch every string accessor on Lang, whatever its
        // visibility. A null value marks an entry that does not resolve.
        var missing = typeof(Lang).GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
            .Where(p => p.PropertyType == typeof(string) && p.GetValue(null) == null)
            .Select(p => p.Name)
            .ToList();
        Assert.Empty(missing);
    }

    [Fact]
    public void PasswordStrengthFollowsLengthAndCharacterKinds()
    {
        // Length alone does not raise the grade. Ten lower-case letters stay weak, a digit lifts 8
        // or 12 characters to medium, and an upper-case letter at 12 characters or reaching 16
        // characters gives strong.
        Assert.Equal(PasswordStrength.Weak, PasswordStrengthEvaluator.Evaluate("Ab1!x"));
        Assert.Equal(PasswordStrength.Weak, PasswordStrengthEvaluator.Evaluate("abcdefghij"));
        Assert.Equal(PasswordStrength.Medium, PasswordStrengthEvaluator.Evaluate("abcdefg1"));
        Assert.Equal(PasswordStrength.Medium, PasswordStrengthEvaluator.Evaluate("abcdefghijk1"));
        Assert.Equal(PasswordStrength.Strong, PasswordStrengthEvaluator.Evaluate("abcdefghijK1"));
        Assert.Equal(PasswordStrength.Strong, PasswordStrengthEvaluator.Evaluate("abcdefghijklmno1"));
    }

    [Fact]
    public void FileOpenLogRecordsAndReadsBackAfterLoad()
    {
        string home = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        try
        {
            FileOpenLog.Load();
            string path = Path.Combine(home, "report.txt");
            Assert.Null(FileOpenLog.Get(path));
            FileOpenLog.Record(path);
            // The upper-cased path counts toward the same entry, so lookups ignore case. The
            // reload that follows shows the count of 2 was written to disk.
            FileOpenLog.Record(path.ToUpperInvariant());
            FileOpenLog.Load();
            Assert.Equal(2, FileOpenLog.Get(path)?.Count);
            Assert.True(File.Exists(Path.Combine(home, "obleTor", "fileopenlog.json")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        }
    }
}
