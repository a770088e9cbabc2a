/*
 * Signals that a user could not be found; the message is always "User not found.".
 */
using System;

namespace Oblatix.ManicTime.Shared.Users;

public class UserNotFoundException() : Exception("User not found.");
