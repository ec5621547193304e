// Stand-in for NetSparkleUpdater's Ed25519Checker. Its only mode verifies downloads, and this
// stand-in downloads nothing, so it holds no key and checks nothing.
using NetSparkleUpdater.Enums;

namespace NetSparkleUpdater.SignatureVerifiers;

public class Ed25519Checker
{
    public Ed25519Checker(SecurityMode mode, string publicKey, string publicKeyFile)
    {
    }
}
