/*
 * Immutable data carriers: a certificate held as raw byte arrays, plus signing mechanism markers
 * for PKCS#11 v1.5 and PSS with hash, MGF and salt length.
 */
namespace Frontend
{
  public readonly struct Certificate
  {
    /// <summary>
    /// The arrays are stored by reference, so their contents stay mutable even though the struct is
    /// readonly.
    /// </summary>
    public Certificate(
      byte[] id, byte[] value, byte[] issuer, byte[] serial, byte[] subject, byte[] modulus, byte[] exponent)
    {
      Id = id;
      Value = value;
      Issuer = issuer;
      Serial = serial;
      Subject = subject;
      Modulus = modulus;
      Exponent = exponent;
    }

    public byte[] Id { get; }
    public byte[] Value { get; }
    public byte[] Issuer { get; }
    public byte[] Serial { get; }
    public byte[] Subject { get; }
    public byte[] Modulus { get; }
    public byte[] Exponent { get; }
  }

  /// <summary>
  /// An empty marker interface, so either mechanism can be passed as ISigningMechanism and told
  /// apart by its runtime type.
  /// </summary>
  public interface ISigningMechanism
  {
  }

  public readonly struct Pkcs11V15Mechanism : ISigningMechanism
  {
  }

  public readonly struct Pkcs11PssMechanism : ISigningMechanism
  {
    public Pkcs11PssMechanism(string hash, string mgf, int saltLen)
    {
      Hash = hash;
      Mgf = mgf;
      SaltLen = saltLen;
    }

    public string Hash { get; }
    public string Mgf { get; }
    public int SaltLen { get; }
  }
}
