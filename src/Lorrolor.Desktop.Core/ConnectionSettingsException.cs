/*
 * Signals a connection settings failure, and IOException handlers also catch it.
 */
namespace Lorrolor.Desktop.Core;

public sealed class ConnectionSettingsException(string message, Exception? inner = null) : IOException(message, inner);
