using GateKeeper.Common;

namespace GateKeeper.Service.OSX
{
    // Delegate for iOSTouchGateway Login Communication
    public delegate LoginResponse LoginHandler(string pin);
}
