// Stand-in for NetSparkleUpdater.SignatureVerifiers.Ed25519Checker: Ed25519 signatures (base64) checked with BouncyCastle.
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace NetSparkleUpdater.SignatureVerifiers;

/// <summary>Checks Ed25519 signatures against a public key given in base64 (or read from <paramref name="publicKeyFile"/> when none is given).</summary>
public sealed class Ed25519Checker : ISignatureVerifier
{
    private readonly Ed25519PublicKeyParameters? _key;

    public Ed25519Checker(SecurityMode mode, string? publicKey = null, string? publicKeyFile = null)
    {
        SecurityMode = mode;
        var text = !string.IsNullOrWhiteSpace(publicKey) ? publicKey
            : publicKeyFile is not null && File.Exists(publicKeyFile) ? File.ReadAllText(publicKeyFile) : null;
        try
        {
            _key = text is null ? null : new Ed25519PublicKeyParameters(Convert.FromBase64String(text.Trim()), 0);
        }
        catch (Exception e) when (e is FormatException or ArgumentException)
        {
            _key = null;
        }
    }

    public SecurityMode SecurityMode { get; set; }

    public bool HasValidKeyInformation() => _key is not null;

    public ValidationResult VerifySignature(string? signature, byte[] dataToVerify)
    {
        if (_key is null || string.IsNullOrWhiteSpace(signature))
        {
            return SecurityMode == SecurityMode.Unsafe ? ValidationResult.Unchecked : ValidationResult.Invalid;
        }

        try
        {
            var signer = new Ed25519Signer();
            signer.Init(false, _key);
            signer.BlockUpdate(dataToVerify, 0, dataToVerify.Length);
            return signer.VerifySignature(Convert.FromBase64String(signature.Trim())) ? ValidationResult.Valid : ValidationResult.Invalid;
        }
        catch (FormatException)
        {
            return ValidationResult.Invalid;
        }
    }
}
