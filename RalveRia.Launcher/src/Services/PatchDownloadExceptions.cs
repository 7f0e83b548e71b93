/*
 * Patch download failures derive from HttpRequestException, so existing HTTP handlers catch them.
 * Integrity failures derive from plain Exception and are not caught there.
 */
using System;
using System.Net.Http;

namespace RalveRia.Launcher.Services;

public sealed class PatchDownloadException(string message, Exception? innerException = null)
    : HttpRequestException(message, innerException);

public sealed class PatchPayloadIntegrityException(string message) : Exception(message);
