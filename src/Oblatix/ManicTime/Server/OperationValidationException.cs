using System;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// An operation cannot be done with the given input; answered as HTTP 400.
/// </summary>
public class OperationValidationException(string message) : Exception(message);
