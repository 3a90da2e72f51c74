using System;
using System.IO;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace ElriTra.Remote;

sealed partial class RemoteTrustException
{
    internal RemoteTrustException(string fingerprint, string details, bool changed)
        : base((changed
            ? "Der Server meldet sich mit einer anderen Identität als beim letzten Mal. "
            : "Der Server ist noch nicht bekannt. ") + details + " Fingerabdruck: " + fingerprint)
    {
        Fingerprint = fingerprint;
        Details = details;
        Changed = changed;
    }
}

sealed partial class RemoteKeyPassphraseException
{
    internal RemoteKeyPassphraseException(bool wrong, Exception? inner = null)
        : base(wrong
            ? "Die Passphrase des Schlüssels stimmt nicht. Bitte erneut eingeben."
            : "Der Schlüssel ist mit einer Passphrase geschützt. Bitte die Passphrase eingeben.", inner)
    {
        Wrong = wrong;
    }
}

static partial class RemoteClients
{
    /// <summary>
    /// Loads the private key. A key without passphrase loads whatever passphrase is given; an
    /// encrypted one needs the right one. The messages are shown to the user as they are.
    /// </summary>
    internal static PrivateKeyFile LoadKey(string? keyFile, string? passphrase)
    {
        if (string.IsNullOrEmpty(keyFile) || !File.Exists(keyFile))
            throw new FileNotFoundException($"Die Schlüsseldatei „{keyFile}“ gibt es nicht.", keyFile);
        try
        {
            // Loading without a passphrase tells an unencrypted key, an encrypted one and a file
            // that is no key apart; a wrong passphrase alone could not.
            return new PrivateKeyFile(keyFile);
        }
        catch (SshPassPhraseNullOrEmptyException ex)
        {
            if (string.IsNullOrEmpty(passphrase))
                throw new RemoteKeyPassphraseException(false, ex);
        }
        catch (Exception ex) when (ex is not IOException and not UnauthorizedAccessException)
        {
            throw new InvalidOperationException(
                $"Die Datei „{Path.GetFileName(keyFile)}“ ist kein privater SSH-Schlüssel.", ex);
        }
        try
        {
            return new PrivateKeyFile(keyFile, passphrase);
        }
        catch (Exception ex) when (ex is not IOException and not UnauthorizedAccessException)
        {
            throw new RemoteKeyPassphraseException(true, ex);
        }
    }
}
