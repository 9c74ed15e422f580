/*
 * Severity levels for log entries, from least to most severe.
 */
namespace DRALATO.Passkey.Helpers;

public enum LogLevel { Debug, Info, Warning, Error }
