/*
 * Holds fixed account server settings as compile-time constants: an issuer string, an audience
 * string and a PEM-encoded X.509 certificate, all readable without creating any object.
 */
namespace KafkaMagic.Core.UiApi.Model;

public static class AccountServerConfig
{
    public const string Issuer = "VelrizaInc";
    public const string Audience = "KafkaMagic";
    /// <summary>
    /// A verbatim string literal, so the header, base64 body lines and footer keep their line
    /// breaks as PEM text expects. Being const, the value is copied into each assembly that uses it
    /// when that assembly is compiled.
    /// </summary>
    public const string Cert = @"-----BEGIN CERTIFICATE-----
MIIDFDCCAfygAwIBAgIQN4VtdJO94bxOh/FA343dBjANBgkqhkiG9w0BAQUFADAd
MRswGQYDVQQDDBJLYWZrYU1hZ2ljVG9rZW5EZXYwHhcNMTkxMDMxMDI0NjU0WhcN
MjkxMDMxMDI1NjU0WjAdMRswGQYDVQQDDBJLYWZrYU1hZ2ljVG9rZW5EZXYwggEi
MA0GCSqGSIb3DQEBAQUAA4IBDwAwggEKAoIBAQDI/BIKhIm+bsb08cl8ajRVLNxF
SbGQsAsIVLmr13YStwIUafKkg+UHGtIko73fi4XTLA3GjM65TBS+aJl33vDlxlsp
vpJzVFK9bPzDuRdP6wxmkXbTpdzVrY3EMhR6tYFBiTsps/TbTTUVTm8Zinqu7Ykt
7TqIu0ZoI0R/SsETIMiDWbDnKgMRsWohG2pLIYY50Vjr5HwfHEZ9LlMCDEP+9OAw
3IgGvXUi+iYP9Z9KP+6WGWKoogcQS5TfRRgSnKAUjMlpAaL60fg6tYr6Tz/EHfJv
HM4XP9SoqQnpTp1qrpAcuWYFiDpod995hQvcRWwfWCl5dBQp16y+ZCl3w+q9AgMB
AAGjUDBOMA4GA1UdDwEB/wQEAwIFoDAdBgNVHSUEFjAUBggrBgEFBQcDAgYIKwYB
BQUHAwEwHQYDVR0OBBYEFAgftwuhxG8F1D27Z/p97l2Eqx9FMA0GCSqGSIb3DQEB
BQUAA4IBAQBKyNtXc7RwL3Zew4SEk4ZeNhGCciJHORVOtynsQ/EIi5kBGg2/ROeX
s2wrgHhy+AwqnwHAO8jDCCIxgGnYgiG1o3rjvODh3Vc0njaRTR0nn3iqHVpgBMIk
leqQnCqZftpVrL7s+Lti5yn+z2PPKH9Q0BP++iSiGyMbjM0SfR6MVkaUzDul12CE
IIGXWUmUXFMGuyjrXN19yMTSwHO+LdNcRyjsFcR1LfzKVPrtjNlu/T7WA3O+xAYG
6nmcxNFSWybFvegqFlGgPMnCQxlFE43P51RoqBby9e/j1/1WTqOXVEFMI9cZw1/B
5Xs1GCi4/F1ofHHZhBFIkQ1MWnCuT4cf
-----END CERTIFICATE-----";
}
