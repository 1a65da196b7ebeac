using System.Security.Cryptography;
using System.Text;

namespace Launcher;

// This launcher's own public key, used to check the updates it is offered.
internal static class UpdateKey
{
    public const string Public =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEKTwjLc0Omkq9a58WT3s4i22LseNssTW/EfTp//PC9xxC+O1iENNp1JyJF/jsVk3EN4c/p9snw2ku8m+zQDyTwA==";
}

// .NET Framework has no ImportSubjectPublicKeyInfo. The key is always P-256, whose
// SubjectPublicKeyInfo is a fixed header followed by the uncompressed point 04 || X || Y.
static class EcKeyImport
{
    static readonly byte[] P256Header = Convert.FromBase64String("MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE");

    public static void ImportSubjectPublicKeyInfo(this ECDsa ec, byte[] spki, out int bytesRead)
    {
        // Anything but a P-256 key throws, and SignatureOk turns that into false.
        if (spki.Length != P256Header.Length + 64 || !spki.Take(P256Header.Length).SequenceEqual(P256Header))
            throw new CryptographicException("Not a P-256 public key.");
        ec.ImportParameters(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = spki.Skip(P256Header.Length).Take(32).ToArray(), Y = spki.Skip(P256Header.Length + 32).ToArray() }
        });
        bytesRead = spki.Length;
    }
}

// The update manifest. The claim format has to agree with the API's signer, or offered
// updates fail here.
public class UpdateInfo
{
    public string Version { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    public string Notes { get; set; } = "";
    /// <summary>
    /// Required is part of the signed claim, so it cannot be flipped without failing the check.
    /// </summary>
    public bool Required { get; set; }
    public string Sig { get; set; } = "";

    // This check is what makes replacing the program over a plain network safe. It fails
    // closed: a bad claim offers nothing.
    public bool SignatureOk()
    {
        try
        {
            using var ec = ECDsa.Create();
            // Malformed base64 in the key or Sig throws, and that throw becomes false.
            ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(UpdateKey.Public), out _);
            // The fields are joined by \n in this fixed order. Sha256 is used exactly as sent, so
            // its letter case matters here, though the file hash comparison ignores case.
            var claim = $"VALNOTIA-LAUNCHER\n{Version}\n{Sha256}\n{Size}\n{(Required ? 1 : 0)}";
            return ec.VerifyData(Encoding.UTF8.GetBytes(claim), Convert.FromBase64String(Sig), HashAlgorithmName.SHA256);
        }
        catch { return false; }
    }
}
