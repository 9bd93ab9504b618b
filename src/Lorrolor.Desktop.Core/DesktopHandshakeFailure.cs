/*
 * Lists the categories of failure that a desktop handshake can report.
 */
namespace Lorrolor.Desktop.Core;
public enum DesktopHandshakeFailure
{
    Network,
    Timeout,
    Redirect,
    HttpStatus,
    BodyTooLarge,
    InvalidResponse,
    IncompatibleProtocol,
    SecureConnection
}
