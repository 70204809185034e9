/*
 * Delegate types for a PIN login that returns a LoginResponse, and a password update keyed by
 * Guid.
 */
using System;

namespace GateKeeper.DRAROTIX.Windows
{
    public delegate Common.LoginResponse LoginHandler(string pin);
    public delegate void UpdatePasswordHandler(Guid id, string pin, string password);
}
