using System.Security.Cryptography;

namespace Utilities;

/// <summary>
/// Makes random codes such as the account activation code.
/// </summary>
public static class CodeGeneratorUtility
{
    private const string Characters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>
    /// The prefix followed by length random characters, e.g. REG7K2M9QXT4HBN.
    /// </summary>
    public static string GetCode(string prefix, int length) =>
        prefix + RandomNumberGenerator.GetString(Characters, length);
}
