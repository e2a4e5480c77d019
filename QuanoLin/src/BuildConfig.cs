using System;

internal static class BuildConfig
{
    /// <summary>Build and launcher version.</summary>
    public const string Version = "0.2.1";
    /// <summary>Bootstrap installer version.</summary>
    public const string BootstrapVersion = "0.2.1";
    /// <summary>Release channel identifying this build.</summary>
    public const string Channel = "preview";
    /// <summary>Release manifest consumed by production launchers.</summary>
    public const string ManifestUrl = "https://updates.example/releases/manifest.json";
    /// <summary>Signed launcher-update manifest consumed by installed production launchers.</summary>
    public const string LauncherManifestUrl = "https://updates.example/releases/launcher-manifest.json";
    /// <summary>Signed bootstrap-update manifest.</summary>
    public const string BootstrapManifestUrl = "https://updates.example/releases/bootstrap-manifest.json";
    /// <summary>Public RSA key used to verify the signed release manifest.</summary>
    public const string PublicKeyXml = "<RSAKeyValue><Modulus>xNEj9aNN+WzNktWWSEBBolbpO0z7d8RwkQEsqI/Zz1QEAgLjTX3cJrdytASrz3Oj+d40O5lcaV2g6X72lzuVWrLlM4qYNjmKXV1timh4wGqzZZtINyGFoTjgav8vryVdoeNDpTqaO8qli/Ozoh7HehKqcZTHhGrmjVscdMJ1Gjh5NB9cc3cNNdfiRXqc5CiwsnBXIs3HQ2xFGtR7d1bXQO+rRIOEaP/2JHFTof84SHpq2ogPnxVNIeAsHhcA6LMqpCT/gMWGrEys/jKUrdliWMf4SDdBondFcEsenGuPdrndKgVEeF/nVC6mV7Xj0O/0A+6ehyL/sB7lg2VvAQePSMjiEsaT71ehyLqrMSRXSW+EIE5CyIrmIxhvdkYxfXuezdRofIFG3jca0ne6sxqE96wzvcR8DEPJnwxFZU4ltmc4uCaCh2G2OVvRswEUbldqGwbza+zG+bVN6mcFv7Kj6DwqEV7UtwNGCe5l60Uoi4ALRAJdrsOtOPTF4kFTzXmDMp7Na0vjSYpDygJkfI0cqJZrHeVFgare4sIpIuiYbG2L3xvy7ukdpzdOYF2pCICd+HhmDfqyw38EhqesvR/Xyn/aoyItfpCzuQof6yrs35QnsKhJMTXxSpJtXDByV7lgoQBV2a3Xd0RMiarDVL++pD84ElOXt/pKiTzWuBMhiI0=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    public const string LauncherSha256 = "f34e7229f2685d27d818b3f2195d22939cc2bbd09544509577fc742ce983859a";

#if DEV
    public static readonly bool Development = true;
#else
    public static readonly bool Development = false;
#endif
}
