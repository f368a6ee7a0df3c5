/*
 * Checks MqttCrypto: text encrypted with a key comes back "E1:"-prefixed and decrypts to the
 * original with the same key. Unprefixed text passes through Decrypt unchanged, and a different
 * key makes Decrypt throw. The short key string at 467 parses to null.
 */
namespace ParkingCapture.Tests;

public class MqttCryptoTests
{
    [Fact]
    public void RoundTrip_PlaintextPassThrough_AndWrongKeyRejected()
    {
        // Bytes 1 to 32 make a 32-byte key.
        var key = MqttCrypto.ParseKey(Convert.ToBase64String(Enumerable.Range(1, 32).Select(i => (byte)i).ToArray()));
        var other = MqttCrypto.ParseKey(Convert.ToBase64String(new byte[32]));
        var sealedText = MqttCrypto.Encrypt(key, "{\"action\":\"pause\"}");
        Assert.StartsWith("E1:", sealedText);
        Assert.Equal("{\"action\":\"pause\"}", MqttCrypto.Decrypt(key, sealedText));
        Assert.Equal("plain", MqttCrypto.Decrypt(key, "plain"));
        Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => MqttCrypto.Decrypt(other, sealedText));
        Assert.Null(MqttCrypto.ParseKey("c2hvcnQ="));
    }
}
