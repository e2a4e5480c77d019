/// <summary>
/// Compile-time settings for the launcher: its own version and the bootstrap version, the release
/// channel, three manifest locations, the RSA public key used to check signatures, an expected
/// launcher hash and a development switch.
/// </summary>
internal static class BuildConfig {
    public const string Version = "0.2.1";
    public const string BootstrapVersion = "0.2.1";
    public const string Channel = "preview";
#if DEV
    public const string ManifestUrl = "http://127.0.0.1:47810/releases/manifest.json";
    public const string LauncherManifestUrl = "http://127.0.0.1:47810/releases/launcher-manifest.json";
    public const string BootstrapManifestUrl = "http://127.0.0.1:47810/releases/bootstrap-manifest.json";
    /// <summary>
    /// The public half of the development key in stubs/, which signs the stand-in server's releases.
    /// </summary>
    public const string PublicKeyXml = "<RSAKeyValue><Modulus>hEziveiyzwGHvO9fHDDlH3svCnljJewxIJ1KEVzJwpADj+ttzpxQrtXNlq2eUDmOmo3GM2U44coR9HanIk2mtkdog+5UmlaCrIK1pMyMAWQPM2ncW8ZYYx44WblDJb5TFmLeMSOsFWm51SKNLaOYPh/u2nI8xtOhQDCHbEzbmw3iIdn1cJNa5zHK7h2lyN50MGFbiL5nXeew6eAP8/u3JQpl81npGHPxwEfPCmowuzFa2Nxw/9BogQdn/QYu5RX+cgZZxzMXlQ+DMdn1jjIezVMao8zukS+vrQWyRK65Rl5MU2Epllf/SvfkQxOH9QM8sp+x+dVSmt7/EzeCc3rPHkq1Sm+XMR5L+Jh5qX7LvAKatKdPahumeY/oX7CoCW1MaO4XqYbSQYvxpygzoUYmYe6iUPQEwknZgG7J3nfnkBoAY7HrAoPptBpN6GSv4qBjLnR0s+l7YaHo85oO48EJW+k2SSn7RW9PRAkYh+e+dwwcR1T3jG41+M4/3I0s5PNL</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
#else
    public const string ManifestUrl = "https://updates.example/releases/manifest.json";
    public const string LauncherManifestUrl = "https://updates.example/releases/launcher-manifest.json";
    public const string BootstrapManifestUrl = "https://updates.example/releases/bootstrap-manifest.json";
    /// <summary>
    /// Only the modulus and exponent are present, so this key can verify signatures but cannot
    /// create them.
    /// </summary>
    public const string PublicKeyXml = "<RSAKeyValue><Modulus>xNEj9aNN+WzNktWWSEBBolbpO0z7d8RwkQEsqI/Zz1QEAgLjTX3cJrdytASrz3Oj+d40O5lcaV2g6X72lzuVWrLlM4qYNjmKXV1timh4wGqzZZtINyGFoTjgav8vryVdoeNDpTqaO8qli/Ozoh7HehKqcZTHhGrmjVscdMJ1Gjh5NB9cc3cNNdfiRXqc5CiwsnBXIs3HQ2xFGtR7d1bXQO+rRIOEaP/2JHFTof84SHpq2ogPnxVNIeAsHhcA6LMqpCT/gMWGrEys/jKUrdliWMf4SDdBondFcEsenGuPdrndKgVEeF/nVC6mV7Xj0O/0A+6ehyL/sB7lg2VvAQePSMjiEsaT71ehyLqrMSRXSW+EIE5CyIrmIxhvdkYxfXuezdRofIFG3jca0ne6sxqE96wzvcR8DEPJnwxFZU4ltmc4uCaCh2G2OVvRswEUbldqGwbza+zG+bVN6mcFv7Kj6DwqEV7UtwNGCe5l60Uoi4ALRAJdrsOtOPTF4kFTzXmDMp7Na0vjSYpDygJkfI0cqJZrHeVFgare4sIpIuiYbG2L3xvy7ukdpzdOYF2pCICd+HhmDfqyw38EhqesvR/Xyn/aoyItfpCzuQof6yrs35QnsKhJMTXxSpJtXDByV7lgoQBV2a3Xd0RMiarDVL++pD84ElOXt/pKiTzWuBMhiI0=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
#endif
    public const string LauncherSha256 = "";
    /// <summary>
    /// Declared static readonly rather than const, so callers read it at run time instead of
    /// inlining it.
    /// </summary>
#if DEV
    public static readonly bool Development = true;
#else
    public static readonly bool Development = false;
#endif
}
