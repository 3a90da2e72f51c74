/*
 * Names the transfer protocols: SFTP, FTPS in explicit or implicit TLS mode, and plain FTP.
 */
namespace ElriTra.Remote;

internal enum RemoteProtocol
{
    Sftp,
    FtpsExplicit,
    FtpsImplicit,
    Ftp,
}
