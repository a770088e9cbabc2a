using System;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// A requested item does not exist; answered as HTTP 404.
/// </summary>
public class NotFoundException(string message) : Exception(message);
